// Stand-in for Windows' service control manager, as the framework's System.ServiceProcess shows it, for Mono on
// Linux, whose own ServiceController throws NotImplementedException. Only what CreateDatabase calls.
// The services are the files of the folder named by the environment variable SERVICES_DIR: each file is named after
// its service and holds the shell command that starts it. Start() runs that command and keeps the id of its process
// in the file "<service>.pid"; the service is Running while that process lives.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string _file;

        private ServiceController(string file)
        {
            _file = file;
        }

        public string ServiceName
        {
            get { return Path.GetFileName(_file); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                // This stub reports only Running or Stopped, and any failure gives Stopped, where
                // .NET throws InvalidOperationException for an unknown service.
                try
                {
                    Process.GetProcessById(int.Parse(File.ReadAllText(_file + ".pid").Trim()));
                    return ServiceControllerStatus.Running;
                }
                catch (Exception)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            var services = new List<ServiceController>();
            string folder = Environment.GetEnvironmentVariable("SERVICES_DIR");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    if (!file.EndsWith(".pid"))
                    {
                        services.Add(new ServiceController(file));
                    }
                }
            }
            return services.ToArray();
        }

        public void Start()
        {
            var process = Process.Start(new ProcessStartInfo("/bin/sh", "-c 'eval exec \"$(cat \"$0\")\"' '" + _file + "'") { UseShellExecute = false });
            File.WriteAllText(_file + ".pid", process.Id.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    // This throws System.TimeoutException, not the
                    // System.ServiceProcess.TimeoutException that .NET throws.
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
