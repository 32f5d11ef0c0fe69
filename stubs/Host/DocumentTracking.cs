// Stand-in for the host's document tracking API: what the document retrievers implement and use.
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>The host finds every configurator of a plug-in and lets it register its services.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        NoCache,
        ByProcessId,
        CacheForAllApplicationInstances,
        CaptureSourceFileDate
    }

    /// <summary>CallOrder orders the retrievers the host asks; the first document found wins.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public int CallOrder { get; set; }
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    /// <summary>
    /// A document remembered for an application: it matches the same process and window title,
    /// and with CaptureSourceFileDate it stays up to date while the document file is unchanged.
    /// </summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo application;
        private readonly DocumentCacheOption option;
        private readonly DateTime sourceFileDate;

        public DocumentInfo Document { get; }

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            this.application = application;
            this.option = option;
            Document = document;
            sourceFileDate = GetSourceFileDate();
        }

        public bool IsUpToDate()
        {
            return option != DocumentCacheOption.CaptureSourceFileDate || GetSourceFileDate() == sourceFileDate;
        }

        public virtual bool IsMatch(ApplicationInfo other)
        {
            return other.ProcessName == application.ProcessName && other.WindowTitle == application.WindowTitle
                && other.ProcessId == application.ProcessId;
        }

        private DateTime GetSourceFileDate()
        {
            return File.Exists(Document?.DocumentName) ? File.GetLastWriteTimeUtc(Document.DocumentName) : DateTime.MinValue;
        }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>A retriever for one program: it gives a document only for that program's windows.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
