/*
 * Runs the built BrameVo.exe under mono-service as its own process with its own home and port,
 * waits until its health route answers, then sends SIGTERM and checks the log for the start and
 * stop lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace BrameVo.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// As the README starts it: mono-service runs Program.Main, whose ServiceBase.Run calls
        /// OnStart; SIGTERM calls OnStop. The service gets a home of its own.
        /// </summary>
        [Fact]
        public void MonoServiceStartsTheServiceAndSigtermStopsIt()
        {
            string home = Directory.CreateDirectory(Path.Combine(TestHome.Dir, "service")).FullName;
            int port = TestHome.FreePort();
            Directory.CreateDirectory(Path.Combine(home, "etc"));
            // The port comes from assist_svc_port in the home's site file, so a free port keeps
            // this service apart from the Server fixture.
            File.WriteAllText(Path.Combine(home, "etc", "lorrilia-site.conf"), "assist_svc_port=" + port + "\n");
            string lockFile = Path.Combine(home, "service.lock");
            // --no-daemon keeps mono-service in the foreground so Process.Start tracks it, and -l
            // names the lock file whose process id the kill below reads.
            var start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0} {1}",
                lockFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrameVo.exe"))) { UseShellExecute = false };
            start.EnvironmentVariables["SA_KALLISTA_HOME"] = home;

            using (var service = Process.Start(start))
            {
                try
                {
                    Assert.True(TestHome.Within(30, () =>
                    {
                        try
                        {
                            // A WebException only means the service is not listening yet, so
                            // Within keeps retrying.
                            return Http.Send(port, "GET", "/health/alive", null).Status == HttpStatusCode.OK;
                        }
                        catch (WebException)
                        {
                            return false;
                        }
                    }));
                    Assert.Contains("Listening To : http://localhost:" + port + "/", File.ReadAllText(Path.Combine(home, "logs", "assist.log")));

                    // kill without a signal option sends SIGTERM, which must reach OnStop and log
                    // Stop called.
                    Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                    Assert.True(service.WaitForExit(20000));
                    Assert.Contains("Stop called.", File.ReadAllText(Path.Combine(home, "logs", "assist.log")));
                }
                finally
                {
                    // After a failed assertion the service would outlive the test; Kill ends it.
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                }
            }
        }
    }
}
