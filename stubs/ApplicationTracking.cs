// Stand-in for the host program's application-tracking types that the plug-in serves.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }

    public enum ApplicationStatus
    {
        Normal,
        Private
    }
}
