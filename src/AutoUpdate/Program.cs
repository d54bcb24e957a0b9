/*
 * Runs a one-shot console updater: it compares the local update list with the server's, downloads
 * newer files on a worker thread while printing progress, then closes the running main program,
 * copies the files into place and starts it again. A check result of 0, or any code not handled
 * below, goes on to the download.
 */
using System;
using System.Threading;
using ZENROLOR;

namespace AutoUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            UpdateEx updateEx = new UpdateEx();
            switch (updateEx.InitCheckUpdate())
            {
                case -1:
                    Console.WriteLine("No UpdateList.xml in the current folder");
                    return;
                case -2:
                    Console.WriteLine("No Application node in UpdateList.xml, or no Temp folder");
                    return;
                case -3:
                    Console.WriteLine("Could not download the server's UpdateList.xml");
                    return;
                case 1:
                    Console.WriteLine("Already the latest version");
                    return;
            }

            // Each entry of m_htUpdateFile is an array whose first two slots hold the file name
            // and version, indexed from 0 to Count-1.
            for (int i = 0; i < updateEx.m_htUpdateFile.Count; i++)
            {
                string[] strFiles = (string[])updateEx.m_htUpdateFile[i];
                Console.WriteLine(strFiles[0] + " " + strFiles[1]);
            }
            updateEx.RegCallBack(delegate(int nIndex, string strPercent)
            {
                Console.WriteLine(((string[])updateEx.m_htUpdateFile[nIndex])[0] + " " + strPercent);
            });
            // The main thread blocks on m_AutoResetEvent until the worker signals that the
            // download has ended, whether it succeeded or not.
            new Thread(updateEx.DownUpdateFile).Start();
            updateEx.m_AutoResetEvent.WaitOne();
            // This is checked before any installed file is touched, so a failed download leaves
            // the current program as it was.
            if (updateEx.m_bDownFailed)
            {
                Console.WriteLine("Could not download the update files");
                return;
            }

            updateEx.CheckMainProcess();    //结束正在运行的主程序
            updateEx.CopyAllFiles();
            updateEx.RunCurrent();
        }
    }
}
