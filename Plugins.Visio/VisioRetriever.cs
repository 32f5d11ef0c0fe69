/*
 * Reports the active document of a running COM application. CheckForProcess accepts an application
 * only when its process name matches a looked-up string. GetDocumentInfo attaches to the running
 * COM object, reads Documents.ActiveDocument through a dynamic reflection wrapper, and builds a
 * DocumentInfo from it.
 */
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheForAllApplicationInstances)]
public class VisioRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 0x8001010A;

    private readonly Dictionary<string, DocumentInfo> filePath2DocumentInfoDictionary = new();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
	// The comparison ignores case using invariant culture.
	return string.Equals(application.ProcessName, StringResources.LookupString(35899), StringComparison.InvariantCultureIgnoreCase);
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
	DocumentInfo? document = null;
	dynamic? visioApp = null;
	try
	{
	    visioApp = MarshalEx.GetActiveObject(StringResources.LookupString(35877));

	    var documents = ReflectionDynamicWrapperExtension.AsDynamic(visioApp).Documents;
	    var activeDocument = ReflectionDynamicWrapperExtension.AsDynamic(documents).ActiveDocument;

	    // A null or empty active document yields null instead of a DocumentInfo.
	    if (string.IsNullOrEmpty(activeDocument))
		return default;

	    // The group name drops folder and extension, so C:\plans\floor.vsdx becomes "floor".
	    document = new DocumentInfo
	    {
		DocumentName = activeDocument,
		DocumentType = StringResources.LookupString(35948),
		DocumentGroupName = System.IO.Path.GetFileNameWithoutExtension(activeDocument)
	    };
	}
	finally
	{
	    // Release happens only if GetActiveObject returned an object. With no catch block,
	    // exceptions still reach the caller after the release.
	    if (visioApp is not null)
		Marshal.ReleaseComObject(visioApp);
	}

	return document;
    }
}
