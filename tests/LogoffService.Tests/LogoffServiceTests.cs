/*
 * Tests run the logoff-recording service as a child process against a fake session list, feed it
 * session events and compare the record lines it leaves. Each run gets a new temporary folder that
 * holds sessions.txt and serves as the working directory; the file's path reaches the process
 * through WTS_SESSIONS. Most tests drive ScmHost through standard input via RunService. The last
 * test drives mono-service with Unix signals instead. Records checks and strips each line's
 * timestamp, so expectations hold only event, user and session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LogoffService.Tests
{
    public class LogoffServiceTests
    {
        /// <summary>
        /// Each line is "&lt;id&gt; &lt;station&gt; [user]"; by the expectations below, only
        /// session 1 (console, alice) and session 2 (bob) have users, and session 3 has none.
        /// </summary>
        private const string Sessions = "0 Services\n1 Console alice\n2 RDP-Tcp#0 bob\n3 RDP-Tcp#1\n";

        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        private static string NewFolder(string sessions)
        {
            // A fresh folder per run keeps records of separate runs from mixing.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "sessions.txt"), sessions);
            return folder;
        }

        private static Process Start(string folder, string program, string arguments)
        {
            // Standard input is redirected so the test can write notifications, which requires
            // UseShellExecute to be false.
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            info.EnvironmentVariables["WTS_SESSIONS"] = Path.Combine(folder, "sessions.txt");
            return Process.Start(info);
        }

        /// <summary>
        /// Every line of every record file in time order, each checked for its date and time and
        /// given without them.
        /// </summary>
        private static string[] Records(string folder)
        {
            // On Linux a Windows path is not rooted, so this combines to an entry literally named
            // C:\LogoffLog inside the folder.
            string log = Path.Combine(folder, @"C:\LogoffLog");
            if (!Directory.Exists(log))
            {
                // No folder means nothing was recorded, which the polling loop in the last test
                // relies on.
                return new string[0];
            }
            string[] lines = Directory.GetFiles(log).OrderBy(f => f).SelectMany(File.ReadAllLines).ToArray();
            Assert.All(lines, l => Assert.Matches(@",\d{4}/\d\d/\d\d \d\d:\d\d:\d\d$", l));
            // The stripped suffix ",yyyy/MM/dd HH:mm:ss" is 1 + 10 + 1 + 8 = 20 characters.
            return lines.Select(l => l.Substring(0, l.Length - 20)).ToArray();
        }

        /// <summary>
        /// Runs the service under the stand-in for the service control manager, passes it the
        /// notifications the given time apart, stops it and returns its records.
        /// </summary>
        private static string[] RunService(string sessions, int millisecondsApart, params string[] notifications)
        {
            string folder = NewFolder(sessions);
            using (Process host = Start(folder, "mono", Path.Combine(Output, "ScmHost.exe") + " " + Path.Combine(Output, "LogoffService.exe")))
            {
                foreach (string notification in notifications.Concat(new[] { "stop" }))
                {
                    // Sleeping before each line, "stop" included, puts 1100 ms between events so
                    // each falls in its own second; 0 sends them together.
                    Thread.Sleep(millisecondsApart);
                    host.StandardInput.WriteLine(notification);
                }
                Assert.True(host.WaitForExit(30000), "the service did not stop");
            }
            return Records(folder);
        }

        [Fact]
        public void StartRecordIsWrittenForTheUserAtTheConsole()
        {
            Assert.Equal(new[] { "start,alice,1" }, RunService(Sessions, 1100));
            // A console session without a user, or no console session at all, gives no start
            // record.
            Assert.Empty(RunService("0 Services\n1 Console\n2 RDP-Tcp#0 bob\n", 0));
            Assert.Empty(RunService("0 Services\n2 RDP-Tcp#0 bob\n", 0));
        }

        [Fact]
        public void LogonRecordIsWrittenForASessionWithAUser()
        {
            Assert.Equal(new[] { "start,alice,1", "logon,bob,2" }, RunService(Sessions, 1100, "SessionLogon 2", "SessionLogon 3"));
        }

        [Fact]
        public void LogoffRecordIsWrittenOnlyForASessionSeenAtStartOrLogon()
        {
            // Logoff of unknown session 9 and lock or unlock events add nothing.
            string[] records = RunService(Sessions, 1100, "SessionLogon 2", "SessionLogoff 2", "SessionLogoff 1", "SessionLogoff 9", "SessionLock 2", "SessionUnlock 2");
            Assert.Equal(new[] { "start,alice,1", "logon,bob,2", "logoff,bob,2", "logoff,alice,1" }, records);
        }

        [Fact]
        public void RecordsInTheSameSecondAllStay()
        {
            // Three events at once: at least two of them share a second.
            Assert.Equal(new[] { "start,alice,1", "logon,bob,2", "logoff,bob,2" }, RunService(Sessions, 0, "SessionLogon 2", "SessionLogoff 2"));
        }

        [Fact]
        public void PauseContinueAndStopFromMonoServiceWriteNoRecord()
        {
            string folder = NewFolder(Sessions);
            string lockFile = Path.Combine(folder, "lock");
            using (Process host = Start(folder, "mono-service", "--no-daemon -l:" + lockFile + " -d:" + folder + " " + Path.Combine(Output, "LogoffService.exe")))
            {
                // Waits up to 100 × 100 ms for the start record, so the service is running before
                // it is signalled.
                for (int wait = 0; Records(folder).Length == 0 && wait < 100; wait++)
                {
                    Thread.Sleep(100);
                }
                string pid = File.ReadAllText(lockFile).Trim();
                // By mono-service's convention these signals pause, continue and stop the service.
                foreach (string signal in new[] { "-USR1", "-USR2", "-TERM" })
                {
                    Thread.Sleep(1100);
                    Process.Start("kill", signal + " " + pid).WaitForExit();
                }
                Assert.True(host.WaitForExit(30000), "the service did not stop");
            }
            Assert.Equal(new[] { "start,alice,1" }, Records(folder));
        }
    }
}
