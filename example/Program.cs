// Does the host program's part: loads the plug-in into a service registry and asks it, for each
// "<processName> <processId>" line on standard input, for that application's status and document.
using System;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var serviceRegistry = new ServiceRegistry();
            // The registrator is not kept; the services it sets up must already be in the registry
            // once its constructor returns.
            new PluginRegistrator(serviceRegistry);
            // Resolve indexes the registry's dictionary directly, so a service the constructor did
            // not register makes this throw KeyNotFoundException.
            var documentRetreiver = serviceRegistry.Resolve<IDocumentRetreiver>();
            var statusProvider = serviceRegistry.Resolve<IApplicationStatusProvider>();

            string line;
            // ReadLine gives null only at the end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // Removing empty entries lets "firefox.exe   42" still split into two parts, but a
                // process name containing a space gives three parts and is rejected.
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // TryParse also rejects an id outside the int range, such as 99999999999.
                if (parts.Length != 2 || !int.TryParse(parts[1], out var processId))
                {
                    Console.Error.WriteLine("usage: <processName> <processId>");
                    continue;
                }

                // No window is known from a text line, so the window handle is 0.
                var status = statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = parts[0], ProcessId = processId }, 0);
                var document = documentRetreiver.GetDocument(new ApplicationInfo { ProcessName = parts[0], ProcessId = processId });
                // A null status prints as an empty field, both in the concatenation and in Join.
                Console.WriteLine(document == null
                    ? status + "\tno document"
                    : string.Join("\t", status, document.DocumentType, document.DocumentGroupName, document.DocumentName, document.Title));
            }
        }
    }
}
