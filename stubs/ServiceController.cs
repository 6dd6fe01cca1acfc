// Stand-in for System.ServiceProcess.ServiceController off Windows, where Mono's throws
// NotImplementedException. It plays the Windows service control manager on its registry keys,
// HKLM\SYSTEM\CurrentControlSet\Services\NAME: a service is installed when its key has an
// ImagePath, and its run state, which the real manager keeps in memory, is the DWORD "Status".
// Only the members that src/Program.cs uses are here.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (var key = OpenService(false))
                    return (ServiceControllerStatus)(int)(key.GetValue("Status") ?? (int)ServiceControllerStatus.Stopped);
            }
        }

        public void Stop() { SetStatus(ServiceControllerStatus.Stopped); }

        public void Start() { SetStatus(ServiceControllerStatus.Running); }

        /// <summary>
        /// Stop and Start take effect at once here, so a status that is not the awaited one now
        /// never comes and is the timeout that Windows reports.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }

        public void Dispose() { }

        void SetStatus(ServiceControllerStatus status)
        {
            using (var key = OpenService(true))
                key.SetValue("Status", (int)status, RegistryValueKind.DWord);
        }

        RegistryKey OpenService(bool writable)
        {
            var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _name, writable);
            if (key != null && key.GetValue("ImagePath") != null) return key;
            key?.Dispose();
            throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
        }
    }
}
