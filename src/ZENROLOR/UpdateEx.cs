/*
 * Updates the program from a server: InitCheckUpdate loads the local UpdateList.xml, downloads the
 * server's copy from the URL it names into a folder under Temp, and lists in m_htUpdateFile every
 * file that is missing locally or has a higher version. DownUpdateFile fetches those files into
 * the Temp folder, reporting progress through the callback and setting m_AutoResetEvent when done.
 * CheckMainProcess stops the running entry-point program, CopyAllFiles copies the Temp folder over
 * the current directory and deletes it, and RunCurrent restarts the entry point. InitCheckUpdate
 * must run first, as it sets the paths, URL and local XML the others use.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZENROLOR
{
    public class UpdateEx
    {
        [DllImport("Kernel32",EntryPoint="CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);
        private XmlFiles m_XMLLocalFile;
        private string m_strLocalXmlFile;		//本地一步下载更新时使用
        private string m_strServerXmlFile;

        /// <summary>
        /// Ends with a backslash, so list names are appended directly; the server list and every
        /// downloaded file land here, and CopyAllFiles removes the whole folder.
        /// </summary>
        public string m_strTempPath;			//UpdateList.xml 下载到的本地Temp路径
        private string m_strTempPathFile;

        private string m_strUpdateUrl;
        /// <summary>
        /// Maps the keys 0 to n-1 to a three-slot string array whose [0] is the file name and [1]
        /// the server version; DownUpdateFile relies on the keys being consecutive from 0.
        /// </summary>
        public Hashtable m_htUpdateFile = new Hashtable();
        /// <summary>
        /// Set only by CheckMainProcess, when it killed at least one matching process.
        /// </summary>
        private bool m_bIsRun;
        /// <summary>
        /// Result of the last check: a count of files to fetch, or -1 when a list file was missing.
        /// </summary>
        public int m_nAvailableUpdate;
        /// <summary>
        /// Only ever set to true here, so it stays true once any file fails.
        /// </summary>
        public bool m_bDownFailed;              //有文件未能下载完整
        /// <summary>
        /// Filled from the EntryPoint node by CheckMainProcess, which must run before RunCurrent.
        /// </summary>
        private string m_strMainAppExe;         //如果启动程序未定义, 则默认用主程序

        /// <summary>
        /// nIndex is the file's key in m_htUpdateFile; strPercent is a whole percent with a
        /// trailing sign, such as "25%".
        /// </summary>
        public delegate void ShowProcess(int nIndex, string strPercent);
        private ShowProcess m_Process;

        /// <summary>
        /// Starts unsignalled and is set once DownUpdateFile has tried every file, whether or not
        /// some failed.
        /// </summary>
        public AutoResetEvent m_AutoResetEvent = new AutoResetEvent(false);

        public UpdateEx()
        {
            // Taken from the process's current directory, which GetDirectory reads again later.
            m_strLocalXmlFile = GetDirectory() + "\\UpdateList.xml";
        }

        public void RegCallBack(ShowProcess showPro)
        {
            m_Process = showPro;
        }

        /// <summary>
        /// Returns -1 when either list file is missing, otherwise the number of server entries
        /// absent from the local list or carrying a greater version, after rebuilding
        /// m_htUpdateFile from scratch.
        /// </summary>
        private int CheckForUpdate(string serverXmlFile, string localXmlFile)
        {
            m_htUpdateFile = new Hashtable();

            if (!File.Exists(localXmlFile) || !File.Exists(serverXmlFile))
            {
                return -1;
            }
            XmlFiles serverUpdateFile = new XmlFiles(serverXmlFile);
            XmlFiles localUpdateFile = new XmlFiles(localXmlFile);

            XmlNodeList serverNodes = serverUpdateFile.GetNodeList("AutoUpdater/Files");
            XmlNodeList localNodes = localUpdateFile.GetNodeList("AutoUpdater/Files");

            int n = 0;
            for (int i = 0; i < serverNodes.Count; i++)
            {
                string[] strFiles = new string[3];
                // Every child of the Files node must carry Name and Ver attributes; a missing one
                // throws here.
                string serverFileName = serverNodes.Item(i).Attributes["Name"].Value.Trim();
                string serverFileVer = serverNodes.Item(i).Attributes["Ver"].Value.Trim();
                // The local list is flattened to name, version, name, version, so each name's
                // version sits at the next index.
                ArrayList alLocalArrayList = new ArrayList();
                for (int j = 0; j < localNodes.Count; j++)
                {
                    string localFileName = localNodes.Item(j).Attributes["Name"].Value.Trim();
                    string localFileVer = localNodes.Item(j).Attributes["Ver"].Value.Trim();

                    alLocalArrayList.Add(localFileName);
                    alLocalArrayList.Add(localFileVer);
                }

                // Exact, case-sensitive match; on a hit nPos points at the name, so nPos + 1 holds
                // its version.
                int nPos = alLocalArrayList.IndexOf(serverFileName);
				//检查文件名是否存在
                if (nPos == -1)	
                {
                    strFiles[0] = serverFileName;
                    strFiles[1] = serverFileVer;
                    m_htUpdateFile.Add(n, strFiles);
                    ++n;
                }
				//检查文件版本号是否变更
                else if (nPos > -1)
                {
                    Version serverVer, localVer;
                    string localFileVer = alLocalArrayList[nPos + 1].ToString();
                    // When both versions parse as Version the test is numeric, so 1.10 beats 1.9;
                    // otherwise a string comparison decides, where "v1.10" sorts before "v1.9" and
                    // is not newer. A lower server version is never listed.
                    if (Version.TryParse(serverFileVer, out serverVer) && Version.TryParse(localFileVer, out localVer) ? serverVer > localVer : serverFileVer.CompareTo(localFileVer) > 0)
                    {
                        strFiles[0] = serverFileName;
                        strFiles[1] = serverFileVer;
                        m_htUpdateFile.Add(n, strFiles);
                        ++n;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Any error is swallowed, so a failed download shows up only as a missing list file.
        /// </summary>
        private void DownAutoUpdateFile(string downpath)
        {
            if (!Directory.Exists(downpath))
            {
                Directory.CreateDirectory(downpath);
            }
            string fullPath = downpath + "/UpdateList.xml";
            // Deleting the old copy first means a failed download leaves no list and
            // InitCheckUpdate returns -3; File.Delete does nothing when the file is absent.
            File.Delete(fullPath);
            try
            {
                //判断网络上是否有UpdateList.xml这个文件
                WebRequest wrq = WebRequest.Create(m_strServerXmlFile);
                // This request only probes the URL; an error response throws into the outer catch
                // and nothing is downloaded.
                WebResponse wrp = wrq.GetResponse();
                // Only a zero length skips the download; an unknown length (-1) still downloads.
                if (wrp.ContentLength != 0)
                {
                    try
                    {
                        WebClient wc = new WebClient();
                        wc.DownloadFile(m_strServerXmlFile, fullPath);
                    }
                    catch
                    {
                        return;
                    }
                }
                wrp.Close();
            }
            catch
            {

            }
        }

        public string GetDirectory()
        {
            // Always ends with a backslash, which callers rely on when appending names.
            return Environment.CurrentDirectory+"\\";
        }

        public void CheckMainProcess()
        {
            // The EntryPoint text is compared case-insensitively with each process name plus
            // ".exe", so it must be a bare file name such as App.exe, not a path.
            m_strMainAppExe = m_XMLLocalFile.GetNodeValue("//EntryPoint");
            Process[] myprocesses;
            myprocesses = Process.GetProcesses();
            foreach (Process myprocess in myprocesses)
            {
                if (myprocess.ProcessName.ToLower() + ".exe" == m_strMainAppExe.ToLower())
                {
                    for (int nThreadTag = 0; nThreadTag < myprocess.Threads.Count; ++nThreadTag)
                    {
                        if (myprocess.Threads[nThreadTag] != null)
                        {
                            myprocess.Threads[nThreadTag].Dispose();
                        }
                    }
                    // Every matching process is killed, not just the first.
                    myprocess.Kill();
                    m_bIsRun = true;
                }
            }
        }
		/**
		*	检测更新
		*	
		*	controller.initStatus
		*	-1无. XMLLocalFile文件
		*	-2无. Application 节点，或 Temp文件夹不存在
		*	-3无. m_strTempPathFile文件
		*	0有更新	
		*	1已是最新版本
		*/
        public int InitCheckUpdate()
        {
            try
            {
                // A missing or malformed local list throws here and gives -1.
                m_XMLLocalFile = new XmlFiles(m_strLocalXmlFile);
            }
            catch (Exception)
            {
                return -1;
            }

            // Used as a prefix with no separator added, so it must end with a slash: a value
            // ending in app/ gives app/UpdateList.xml.
            m_strUpdateUrl = m_XMLLocalFile.GetNodeValue("//Url");
            m_strServerXmlFile = m_strUpdateUrl + "UpdateList.xml";

			//系统临时目录\ _applicationId_y_x_m_\\.  applicationId为update文件中的AppKey
            try
            {
                // A missing Application node or applicationId attribute throws and gives -2, as
                // does failing to create the folder; with id 42 the folder is Temp\_42_y_x_m_\.
                m_strTempPath = Environment.GetEnvironmentVariable("Temp") + "\\_" + m_XMLLocalFile.FindNode("//Application").Attributes["applicationId"].Value + "_y_x_m_\\"; //临时
                DownAutoUpdateFile(m_strTempPath); //UpdateList临时文件
            }
            catch (Exception)
            {
                return -2;
            }
            #region 升级
            m_strTempPathFile = m_strTempPath + "UpdateList.xml";
            // Covers every failed download of the server list, since DownAutoUpdateFile swallows
            // its errors.
            if (!File.Exists(m_strTempPathFile))
            {
                return -3;
            }
            // The downloaded server list goes first, as CheckForUpdate expects.
            m_nAvailableUpdate = CheckForUpdate(m_strTempPathFile,m_strLocalXmlFile); //检查更新并记录需下载的文件
            if (m_nAvailableUpdate > 0)
            {
                return 0;
            }
            #endregion

            // A count of 0 lands here, meaning up to date.
            return 1;
        }

        public void DownUpdateFile()
        {
            for (int j = 0; j < m_htUpdateFile.Count; j++)
            {
                string fileName = ((string[])m_htUpdateFile[j])[0];
                // Names resolving outside the Temp folder, such as ..\x.dll, are skipped without
                // marking a failure.
                if (!IsInsideFolder(m_strTempPath + fileName, m_strTempPath))
                {
                    continue;
                }
                string downurl = m_strUpdateUrl + fileName;

                long size = 0;

                //--获得文件长度
                try
                {
                    WebRequest wrq = WebRequest.Create(downurl);
                    WebResponse wrp = wrq.GetResponse();
                    size = wrp.ContentLength;
                    Stream myst = wrp.GetResponseStream();

                    StreamReader readstr = new StreamReader(myst);
                    // With ContentLength -1 the whole body is buffered first, so the buffer size
                    // and the progress base come from the bytes actually received.
                    if (size < 0)   //长度未知(chunked)时先读到内存
                    {
                        MemoryStream content = new MemoryStream();
                        myst.CopyTo(content);
                        size = content.Length;
                        content.Position = 0;
                        myst = content;
                    }
                    // A zero-length file skips the loop and is written empty.
                    byte[] mybyte = new byte[size];

                    int allsize = mybyte.Length;
                    int startsize = 0;

                    while (size > 0)
                    {
                        // allsize is the space left in the buffer, so each Read fills from
                        // startsize onward without overrunning it.
                        int downsize = myst.Read(mybyte, startsize, allsize);
                        if (downsize == 0)
                            break;
                        startsize += downsize;
                        allsize -= downsize;


                        float flsize = startsize / 1024.0f;
                        float filesize = mybyte.Length / 1024.0f;
                        // Example: 512 KB read of a 2048 KB file gives 0.25 times 100, reported as
                        // "25%".
                        int percent = Convert.ToInt32((flsize / filesize) * 100);
                        if (m_Process != null)
                        {
                            string strPer = percent.ToString() + "%";
                            m_Process(j,  strPer);   //回调方法
                        }
                    }
                    // A stream that ends early makes the file count as failed instead of being
                    // written short.
                    if (allsize > 0)    //连接提前断开
                    {
                        throw new EndOfStreamException();
                    }
                    //-------------------------------------
                    string write_path = m_strTempPath + fileName;
                    // Creates each missing parent folder, so names with subfolders such as
                    // bin\a.dll can be written.
                    CreateDirectory(write_path);
                    FileStream streamWriter = new FileStream(write_path, FileMode.Create, FileAccess.Write);
                    streamWriter.Write(mybyte, 0, mybyte.Length);

                    myst.Close();
                    readstr.Close();
                    streamWriter.Close();
                }
                catch (Exception)
                {
                    // The loop moves on to the next entry; callers learn of the failure only
                    // through m_bDownFailed.
                    m_bDownFailed = true;
                }
            }
            m_AutoResetEvent.Set();
        }

        /// <summary>
        /// Both paths are made absolute first, so ".." segments apply before the prefix test; the
        /// added separator stops a sibling such as _42_y_x_m_2 matching _42_y_x_m_. Any path error
        /// gives false.
        /// </summary>
        private bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="path">路径</param>
        private void CreateDirectory(string path)
        {
            // Splits on backslashes only and creates each prefix folder in turn, leaving out the
            // last segment as the file name; it does nothing when the file already exists.
            if (!File.Exists(path))
            {
                string[] dirPath = path.Split('\\');
                string strDir = string.Empty;
                for (int i = 0; i < dirPath.Length - 1; i++)
                {
                    strDir += dirPath[i].Trim() + @"\";
                    if (!Directory.Exists(strDir))
                    {
                        Directory.CreateDirectory(strDir);
                    }
                }
            }
        }

        /// <summary>
        /// 复制文件夹内所有文件到指定文件夹
        /// </summary>
        /// <param name="sourcePath">原始路径</param>
        /// <param name="objPath">目标路径</param>
        private void CopyFile(string sourcePath, string objPath)
        {
            // Recursive: files are copied with overwrite, then each subfolder goes into a
            // same-named folder under objPath.
            if (!Directory.Exists(objPath))
            {
                Directory.CreateDirectory(objPath);
            }
            //复制文件
            string[] sourceFiles = Directory.GetFiles(sourcePath);
            foreach (string file in sourceFiles)
            {
                File.Copy(file, objPath + "\\" + Path.GetFileName(file), true);
            }

            //递归复制文件夹
            string[] sourceDirectories = Directory.GetDirectories(sourcePath);
            foreach (string directory in sourceDirectories)
            {
                CopyFile(directory, objPath + "\\" + Path.GetFileName(directory));
            }
        }

        /// <summary>
        /// 移动最新下载文件到主文件中
        /// </summary>
        public void CopyAllFiles()
        {
            // This also copies the downloaded UpdateList.xml over the local one, so the next check
            // compares against the new versions.
            CopyFile(m_strTempPath, GetDirectory());
            // The server list goes with the folder, so InitCheckUpdate must run again before
            // another DownUpdateFile.
            Directory.Delete(m_strTempPath, true);  //移动完后，清空UpdateTemp
        }

        public void RunCurrent()
        {
            // Relies on CheckMainProcess having read m_strMainAppExe from EntryPoint.
            Process.Start(m_strMainAppExe);
        }
    }

    /// <summary>
    /// Loads the file in the constructor, so a missing or malformed file throws there; clearing
    /// XmlResolver before Load stops external resources being resolved.
    /// </summary>
    public class XmlFiles : XmlDocument
    {
        private string _xmlFileName;

        public XmlFiles(string xmlFile)
        {
            _xmlFileName = xmlFile;

            XmlResolver = null;
            Load(xmlFile);
        }

        public XmlNode FindNode(string xPath)
        {
            return SelectSingleNode(xPath);
        }

        public string GetNodeValue(string xPath)
        {

            // A match is required: with no matching node the null result is dereferenced and
            // throws.
            return SelectSingleNode(xPath).InnerText;
        }
        public XmlNodeList GetNodeList(string xPath)
        {
            // Returns every child of the first match, including any comment or text nodes.
            return SelectSingleNode(xPath).ChildNodes;
        }

    }
}
