/*
 * Each test gives the watcher its own services folder through SCM_SERVICES_DIR, optionally holding
 * a copy of the collector stub. It then starts a Server with the watch settings and looks for log
 * text written after the server started. Whether a pid file for the collector appears shows
 * whether the watcher started it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BrameVo.Tests
{
    /// <summary>
    /// The watcher, every second, against the Service Control Manager stand-in: a folder of its
    /// own that SCM_SERVICES_DIR names.
    /// </summary>
    public class WatcherTests
    {
        const string Collector = "IxdeVanCollectorService";

        static string ServicesDir(bool withCollector)
        {
            // A fresh GUID-named folder per call keeps one test's pid file from being seen by
            // another.
            string dir = Directory.CreateDirectory(Path.Combine(TestHome.Dir, "services-" + Guid.NewGuid().ToString("N"))).FullName;
            if (withCollector)
            {
                File.Copy(Path.Combine(TestHome.Checkout, "stubs", "services", Collector), Path.Combine(dir, Collector));
            }
            // This is set before the Server is constructed, so it is already in place when the
            // server starts.
            Environment.SetEnvironmentVariable("SCM_SERVICES_DIR", dir);
            return dir;
        }

        static bool Logged(int from, string text)
        {
            // Only log text past offset from is searched, so lines left by earlier tests cannot
            // satisfy the check. The check is handed to TestHome.Within with 8 as its limit.
            return TestHome.Within(8, () => TestHome.ReadLog().Substring(from).Contains(text));
        }

        [Fact]
        public void WatcherStartsTheStoppedCollector()
        {
            string pidFile = Path.Combine(ServicesDir(true), Collector + ".pid");
            // The log length is taken before the server starts, so Logged ignores older text.
            int from = TestHome.ReadLog().Length;
            using (new Server("assist_lorrilia_watch_enable=1", "assist_lorrilia_watch_intv=1"))
            {
                Assert.True(Logged(from, "Lorrilia Service Start Complete."));
                // The pid written to the file must belong to a live process. It is killed so the
                // collector does not outlive the test.
                using (var collector = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))))
                {
                    Assert.False(collector.HasExited);
                    collector.Kill();
                }
            }
        }

        [Fact]
        public void WatcherLeavesTheCollectorStoppedWhenDisabled()
        {
            string pidFile = Path.Combine(ServicesDir(true), Collector + ".pid");
            int from = TestHome.ReadLog().Length;
            using (new Server("assist_lorrilia_watch_enable=0", "assist_lorrilia_watch_intv=1"))
            {
                Assert.True(Logged(from, "Lorrilia watcher disabled"));
                // With watching disabled, nothing has started the collector, so no pid file
                // exists.
                Assert.False(File.Exists(pidFile));
            }
        }

        [Fact]
        public void WatcherLogsAFailureWhenTheServiceIsMissing()
        {
            // No collector copy is placed in the folder, so the watcher has no service to start
            // and must log a failure.
            ServicesDir(false);
            int from = TestHome.ReadLog().Length;
            using (new Server("assist_lorrilia_watch_enable=1", "assist_lorrilia_watch_intv=1"))
            {
                Assert.True(Logged(from, "WatchProc failed"));
            }
        }
    }
}
