/*
 * Checks RestartExplorer.exe by running it under Mono and counting the processes named explorer
 * before and after each run. Run puts the StandIns folder first on PATH, so any explorer the
 * program starts comes from there. WaitForExplorers polls the process list rather than reading it
 * once. Tests that need an explorer the program did not start launch one themselves and keep it in
 * own. Dispose kills every explorer left, waits for own, and asserts that none remain, so the next
 * test begins with zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs RestartExplorer.exe under Mono as a user does, with the Explorer stand-in's folder
    /// (stubs/explorer/bin, built by the README's install command) on PATH.
    /// </summary>
    public class RestartExplorerTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder (for example
        /// tests/bin/Debug/&lt;framework&gt;) is the repository root.
        /// </summary>
        private static readonly string StandIns = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/explorer/bin"));
        /// <summary>
        /// Null unless a test started an explorer itself; Dispose waits on it so that it is reaped
        /// before the count.
        /// </summary>
        private Process own;

        public void Dispose()
        {
            foreach (var explorer in Process.GetProcessesByName("explorer"))
            {
                try
                {
                    // A process that has already exited throws here; it is skipped because only
                    // the final count matters.
                    explorer.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }

            own?.WaitForExit(20000);
            WaitForExplorers(0);
        }

        private static void Run(string args)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RestartExplorer.exe")}\" {args}") { UseShellExecute = false };
            // The folder goes before the inherited PATH, joined with ':', so it is searched first.
            start.EnvironmentVariables["PATH"] = StandIns + ":" + Environment.GetEnvironmentVariable("PATH");
            Process.Start(start).WaitForExit();
        }

        /// <summary>A killed process stays listed until it is reaped, so this waits a while for the count.</summary>
        private static void WaitForExplorers(int count)
        {
            // Polls every 100 ms for up to 20 s. If the count is still wrong, the assert below
            // reports the actual number.
            for (var waited = 0; waited < 20000 && Process.GetProcessesByName("explorer").Length != count; waited += 100)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(count, Process.GetProcessesByName("explorer").Length);
        }

        [Fact]
        public void StartStartsOneExplorerOnlyWhenNoneRuns()
        {
            Run("start");
            Assert.Single(Process.GetProcessesByName("explorer"));
            // The first run has exited before this one, so a second start must see the running
            // explorer and leave the count at one.
            Run("start");
            Assert.Single(Process.GetProcessesByName("explorer"));
        }

        [Fact]
        public void CloseEndsEveryExplorer()
        {
            Run("start");
            own = Process.Start(Path.Combine(StandIns, "explorer.exe"));
            // One explorer was started by the program and one directly, which makes two.
            WaitForExplorers(2);
            Run("CLOSE");
            Assert.True(own.WaitForExit(20000));
            WaitForExplorers(0);
        }

        /// <summary>Another user's explorer, listed first, can't be ended by this user, whose own still is.</summary>
        [Fact]
        public void CloseGoesOnPastAnotherUsersExplorer()
        {
            var dir = Path.Combine(Path.GetTempPath(), "RestartExplorerTests");
            var nobody = "setpriv --reuid=nobody --regid=nogroup --clear-groups ";
            // Copies both programs into a temp folder. From there it starts one explorer as the
            // current user, named explorer.exe through exec -a, and one as nobody, both in the
            // background.
            Process.Start("bash", $"-c \"mkdir -p {dir}; cp {StandIns}/explorer.exe {Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RestartExplorer.exe")} {dir}; exec -a explorer.exe {dir}/explorer.exe & {nobody}{dir}/explorer.exe &\"").WaitForExit();
            WaitForExplorers(2);
            // RestartExplorer runs as nobody, so it can end only nobody's explorer. It must not
            // stop at the explorer it may not kill.
            Process.Start("bash", $"-c \"{nobody}mono {dir}/RestartExplorer.exe close\"").WaitForExit();
            WaitForExplorers(1);
        }

        [Fact]
        public void OtherArgumentsChangeNothing()
        {
            // Neither an empty argument nor restart may start an explorer.
            Run("");
            Run("restart");
            WaitForExplorers(0);
            own = Process.Start(Path.Combine(StandIns, "explorer.exe"));
            Run("close start");
            Run("stop");
            // Still running after half a second means close start and stop did not close it.
            Assert.False(own.WaitForExit(500));
            Assert.Single(Process.GetProcessesByName("explorer"));
        }
    }
}
