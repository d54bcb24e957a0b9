/*
 * End-to-end tests run the built updater as a separate Mono process against a throwaway HTTP
 * server and the temp folders from UpdateExTests. They then check the files, console output and
 * exit code it leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using static AutoUpdate.Tests.UpdateExTests;

namespace AutoUpdate.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts AutoUpdate.exe from the test output folder, with folder as the working directory
        /// and Temp pointed at temp. MONO_IOMAP=all lets Windows-style paths resolve on Unix, and
        /// the test fails if the run takes longer than 60 seconds.
        /// </summary>
        private static Process Run(string folder, string temp)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.exe") + "\"");
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["Temp"] = temp;
            Process process = Process.Start(startInfo);
            Assert.True(process.WaitForExit(60000));
            return process;
        }

        [Fact]
        public void UpdatesAndRestartsProgram()
        {
            // The server offers data.txt at version 2 against local version 1, so exactly one file
            // is downloaded. app.exe is a shell script that leaves a "started" marker when the
            // updater launches it.
            string temp = NewFolder();
            string srv = NewFolder();
            File.WriteAllText(Path.Combine(srv, "data.txt"), "new");
            File.WriteAllText(Path.Combine(srv, "UpdateList.xml"), List("", "data.txt", "2"));
            string app = NewFolder();
            File.WriteAllText(Path.Combine(app, "data.txt"), "old");
            File.WriteAllText(Path.Combine(app, "UpdateList.xml"), List(Serve(srv), "data.txt", "1"));
            File.WriteAllText(Path.Combine(app, "app.exe"), "#!/bin/sh\ntouch started\n");
            Process.Start("chmod", "+x \"" + Path.Combine(app, "app.exe") + "\"").WaitForExit();

            Assert.Equal(0, Run(app, temp).ExitCode);

            // After success, both the file and the whole local UpdateList.xml match the server's,
            // and the temp folder is left empty.
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "data.txt")));
            Assert.Equal(File.ReadAllText(Path.Combine(srv, "UpdateList.xml")), File.ReadAllText(Path.Combine(app, "UpdateList.xml")));
            Assert.Empty(Directory.GetFileSystemEntries(temp));
            // The relaunched program runs on its own, so the marker is polled for up to 10 seconds
            // (100 × 100 ms).
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(app, "started")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(Path.Combine(app, "started")));
        }

        [Fact]
        public void KeepsProgramWhenDownloadFails()
        {
            // missing.dll is listed but absent, so the server answers 404 for it while data.txt
            // still downloads.
            string srv = NewFolder();
            File.WriteAllText(Path.Combine(srv, "data.txt"), "new");
            File.WriteAllText(Path.Combine(srv, "UpdateList.xml"), List("", "data.txt", "2", "missing.dll", "1"));
            string app = NewFolder();
            File.WriteAllText(Path.Combine(app, "data.txt"), "old");
            File.WriteAllText(Path.Combine(app, "UpdateList.xml"), List(Serve(srv), "data.txt", "1"));

            Process process = Run(app, NewFolder());

            Assert.Contains("Could not download the update files", process.StandardOutput.ReadToEnd());
            // No file is installed when any download fails, so data.txt keeps its old content.
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "data.txt")));
        }

        [Fact]
        public void EndsWithoutLocalList()
        {
            // An empty working folder takes the -1 path, which prints its message and still exits
            // with code 0.
            Process process = Run(NewFolder(), NewFolder());
            Assert.Contains("No UpdateList.xml", process.StandardOutput.ReadToEnd());
            Assert.Equal(0, process.ExitCode);
        }
    }
}
