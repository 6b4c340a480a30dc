// Stand-in for the Windows Service Control Manager (System.ServiceProcess.ServiceController), which
// Linux lacks and Mono does not implement. It holds only what Program.cs uses. A service counts as
// Running while /run/<ServiceName>.pid names a live process on this machine, else as Stopped; it
// answers for this machine whatever machine name it is given. The build compiles it off Windows only.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        public ServiceController()
        {
        }

        public ServiceController(string name, string machineName)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        public string DisplayName
        {
            get { return ServiceName; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string pidFile = "/run/" + ServiceName + ".pid";
                int pid;
                // A missing service reads as Stopped here, unlike Windows, where Status throws
                // InvalidOperationException.
                bool running = File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) && Directory.Exists("/proc/" + pid);
                return running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }
    }
}
