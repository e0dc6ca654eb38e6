/*
 * Reports a process as Private when its cached extension message flags it, otherwise Normal, never
 * null, and ignores the window handle.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            return (DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId))
                ? ApplicationStatus.Private
                : ApplicationStatus.Normal;
        }
    }
}
