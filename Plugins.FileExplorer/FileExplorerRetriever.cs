using System;
using System.IO;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// The folder shown in the explorer window the user works in, read through the Shell's COM
    /// object. Windows of one explorer process show different folders, so nothing is cached.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCache)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            dynamic shell = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true));
                foreach (var window in shell.Windows())
                {
                    if ((nint)(long)window.HWND != application.WindowHandle)
                        continue;

                    string folder = window.Document.Folder.Self.Path;
                    return new DocumentInfo { DocumentName = folder, DocumentGroupName = Path.GetDirectoryName(folder) };
                }

                return null;
            }
            finally
            {
                if (shell != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }
    }
}
