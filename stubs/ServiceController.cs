// Stand-in for the Windows Service Control Manager behind ServiceController, which Mono lacks (its
// ServiceController throws NotImplementedException). A service is an executable of its name in the
// folder that the SCM_SERVICES_DIR environment variable names; Start launches it and keeps its pid
// beside it in <name>.pid, and it is Running while that process lives. Like the framework's, it is
// a Component that callers dispose. BrameVo compiles this file on non-Windows builds only, where it
// wins over the framework's type (warning CS0436).
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : ComponentModel.Component
    {
        private readonly string name;
        private readonly string executable;

        public ServiceController(string name)
        {
            this.name = name;
            this.executable = Path.Combine(Environment.GetEnvironmentVariable("SCM_SERVICES_DIR") ?? "", name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                CheckInstalled();
                int pid;
                if (File.Exists(executable + ".pid") && int.TryParse(File.ReadAllText(executable + ".pid"), out pid))
                {
                    try
                    {
                        if (!Process.GetProcessById(pid).HasExited)
                        {
                            return ServiceControllerStatus.Running;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // no such process any more.
                    }
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            CheckInstalled();
            Process process = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false });
            File.WriteAllText(executable + ".pid", process.Id.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        private void CheckInstalled()
        {
            if (!File.Exists(executable))
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", name));
            }
        }
    }
}
