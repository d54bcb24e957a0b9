/*
 * Unit tests for UpdateEx plus shared helpers: unique temp folders, an update-list XML builder and
 * a small HTTP file server. Check points the process at a per-test app folder and temp root, then
 * runs InitCheckUpdate, and each test drives the download, copy or close step on the returned
 * object. The tests change the process-wide current directory and Temp variable, so parallel runs
 * are disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZENROLOR;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Tests
{
    public class UpdateExTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own root holding its
        /// app folder and downloads.
        /// </summary>
        private readonly string m_strRoot = NewFolder();

        internal static string NewFolder()
        {
            // A GUID in "N" format gives 32 hex digits with no hyphens, so each folder name is
            // unique.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// files holds name/version pairs, and an odd count throws at files[i + 1]. The entry point
        /// is always app.exe, and lists meant for the server pass an empty url.
        /// </summary>
        internal static string List(string url, params string[] files)
        {
            string xml = "<AutoUpdater><Url>" + url + "</Url><Application applicationId=\"App\"><EntryPoint>app.exe</EntryPoint></Application><Files>";
            for (int i = 0; i < files.Length; i += 2)
            {
                xml += "<File Name=\"" + files[i] + "\" Ver=\"" + files[i + 1] + "\" />";
            }
            return xml + "</Files></AutoUpdater>";
        }

        /// <summary>
        /// Binds port 0 so the OS picks a free port, then reads the port back and releases it for
        /// the caller.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>
        /// Serves files from folder on a background thread that never stops, so it does not keep
        /// the test process alive. The URL path is appended to folder, and missing files get a 404.
        /// </summary>
        internal static string Serve(string folder, bool bChunked = false)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string file = folder + Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        // A non-chunked .cut file is announced one byte longer than it is and the
                        // connection is then aborted, so "c" arrives with Content-Length 2 and the
                        // download is cut off. In chunked mode no length is sent, so .cut files
                        // arrive whole.
                        bool bCut = !bChunked && file.EndsWith(".cut");
                        context.Response.SendChunked = bChunked;
                        if (!bChunked)
                        {
                            context.Response.ContentLength64 = data.Length + (bCut ? 1 : 0);
                        }
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        if (bCut)
                        {
                            context.Response.Abort();
                            continue;
                        }
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        /// <summary>
        /// Passing null for localList leaves the app folder without a list, which gives the -1
        /// result.
        /// </summary>
        private UpdateEx Check(string localList, int nExpected)
        {
            string app = Directory.CreateDirectory(Path.Combine(m_strRoot, "app")).FullName;
            if (localList != null)
            {
                File.WriteAllText(Path.Combine(app, "UpdateList.xml"), localList);
            }
            Environment.CurrentDirectory = app;
            Environment.SetEnvironmentVariable("Temp", m_strRoot);
            UpdateEx updateEx = new UpdateEx();
            Assert.Equal(nExpected, updateEx.InitCheckUpdate());
            return updateEx;
        }

        [Fact]
        public void CheckListsNewAndNewerFiles()
        {
            string srv = NewFolder();
            string[] serverFiles = { "app.exe", "1.0.10", "same.dll", "1.0.0", "new.txt", "1.0.0", "old.dll", "1.0.9" };
            File.WriteAllText(Path.Combine(srv, "UpdateList.xml"), List("", serverFiles));

            // Versions are expected to compare part by part as numbers, so server app.exe 1.0.10
            // beats local 1.0.9, which a string comparison would not do. new.txt is absent
            // locally, same.dll is equal and old.dll is older than local 1.0.10, so two entries
            // are listed, each with a null third slot.
            UpdateEx updateEx = Check(List(Serve(srv), "app.exe", "1.0.9", "same.dll", "1.0.0", "old.dll", "1.0.10"), 0);
            Assert.Equal(2, updateEx.m_nAvailableUpdate);
            Assert.Equal(new[] { "app.exe", "1.0.10", null }, (string[])updateEx.m_htUpdateFile[0]);
            Assert.Equal(new[] { "new.txt", "1.0.0", null }, (string[])updateEx.m_htUpdateFile[1]);

            // A local list identical to the server's, fetched chunked, yields 1.
            Check(List(Serve(srv, true), serverFiles), 1);
        }

        [Fact]
        public void CheckFailures()
        {
            Check(null, -1);
            // This list has no Application node. The next case points at a port nobody listens on,
            // so the server list cannot be fetched.
            Check("<AutoUpdater><Url>http://127.0.0.1:1/</Url></AutoUpdater>", -2);
            Check(List("http://127.0.0.1:" + FreePort() + "/"), -3);
        }

        [Fact]
        public void DownloadFetchesListedFilesInsideTempFolder()
        {
            string srv = NewFolder();
            Directory.CreateDirectory(Path.Combine(srv, "sub"));
            File.WriteAllText(Path.Combine(srv, "a.txt"), "a");
            File.WriteAllText(Path.Combine(srv, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(srv, "evil.txt"), "evil");
            File.WriteAllText(Path.Combine(srv, "c.cut"), "c");
            File.WriteAllText(Path.Combine(srv, "UpdateList.xml"), List("", "a.txt", "1", "sub\\b.txt", "1", "..\\evil.txt", "1", "c.cut", "1"));
            UpdateEx updateEx = Check(List(Serve(srv)), 0);
            // A longer stale copy is planted to check that the download replaces it fully, with no
            // trailing bytes left over.
            File.WriteAllText(updateEx.m_strTempPath + "a.txt", "stale and longer");

            Dictionary<int, string> seen = new Dictionary<int, string>();
            updateEx.RegCallBack(delegate(int nIndex, string strPercent) { seen[nIndex] = strPercent; });
            new Thread(updateEx.DownUpdateFile).Start();

            Assert.True(updateEx.m_AutoResetEvent.WaitOne(30000));
            Assert.Equal("a", File.ReadAllText(updateEx.m_strTempPath + "a.txt"));
            Assert.Equal("b", File.ReadAllText(updateEx.m_strTempPath + "sub\\b.txt"));
            Assert.False(File.Exists(Path.Combine(m_strRoot, "evil.txt")));
            // a.txt and sub\b.txt reach 100%. ..\evil.txt gets no callback and must not be written
            // into the root. c.cut stops at 1 of 2 bytes (50%), which is what marks the download
            // as failed.
            Assert.Equal(new Dictionary<int, string> { { 0, "100%" }, { 1, "100%" }, { 3, "50%" } }, seen);
            Assert.True(updateEx.m_bDownFailed);

            // With the same list served chunked and run synchronously, c.cut arrives whole and
            // nothing counts as failed.
            updateEx = Check(List(Serve(srv, true)), 0);
            updateEx.DownUpdateFile();
            Assert.False(updateEx.m_bDownFailed);
            Assert.Equal("c", File.ReadAllText(updateEx.m_strTempPath + "c.cut"));
        }

        [Fact]
        public void InstallCopiesSubfoldersAndRemovesTempFolder()
        {
            UpdateEx updateEx = Check(null, -1);
            // With the current directory at root/app, the downloads folder is set by hand.
            // CopyAllFiles is expected to mirror its subfolders into the app folder and then
            // delete it.
            updateEx.m_strTempPath = Path.Combine(m_strRoot, "_App_y_x_m_");
            Directory.CreateDirectory(Path.Combine(updateEx.m_strTempPath, "sub"));
            File.WriteAllText(Path.Combine(updateEx.m_strTempPath, "sub", "data.txt"), "new");

            updateEx.CopyAllFiles();

            Assert.Equal("new", File.ReadAllText(Path.Combine(m_strRoot, "app", "sub", "data.txt")));
            Assert.False(Directory.Exists(updateEx.m_strTempPath));
        }

        [Fact]
        public void CloseEndsRunningEntryPoint()
        {
            // Copies /bin/sleep under a name unique to this test run and starts it as the running
            // entry point.
            string name = "au" + Process.GetCurrentProcess().Id + ".exe";
            string exe = Path.Combine(m_strRoot, name);
            File.Copy("/bin/sleep", exe);
            Process running = Process.Start(exe, "60");
            try
            {
                // No server listens, so the check ends at -3, yet the local list naming the copied
                // program is already loaded for CheckMainProcess.
                UpdateEx updateEx = Check(List("http://127.0.0.1:" + FreePort() + "/").Replace("app.exe", name), -3);
                updateEx.CheckMainProcess();
                Assert.True(running.WaitForExit(10000));
            }
            finally
            {
                // Kills the sleeping process if it is still running, so it does not outlive the
                // test.
                if (!running.HasExited)
                {
                    running.Kill();
                }
            }
        }
    }
}
