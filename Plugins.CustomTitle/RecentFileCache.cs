/*
 * Keeps one detected document together with its window's handle, and counts failed jump-list
 * lookups. A document is returned only while it is valid for the same window; an invalid one is
 * dropped and the count reset.
 */
#nullable enable
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    private CachedDocument? _docCache;

    internal class CachedDocument : DocumentCache
    {
        public nint WindowHandle { get; set; }

        public CachedDocument(ApplicationInfo app, DocumentInfo doc, DocumentCacheOption option) : base(
            app,
            doc,
            option
        )
        {
            WindowHandle = app.WindowHandle;
        }

        /// <summary>
        /// IsUpToDate, the handle comparison and IsMatch are evaluated in that order and
        /// short-circuit.
        /// </summary>
        public bool IsCacheValidFor(ApplicationInfo app)
        {
            return IsUpToDate() && app.WindowHandle.Equals(WindowHandle) && base.IsMatch(app);
        }
    }

    public int _retryCount;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        _docCache = new CachedDocument(
            applicationInfo,
            documentInfo,
            DocumentCacheOption.CaptureSourceFileDate
        );
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
    {
        if (_docCache is null)
        {
            return null;
        }
        
        if (_docCache.IsCacheValidFor(applicationInfo))
        {
            return _docCache.Document;
        }
        
        _docCache = null;
        _retryCount = 0;

        return null;
    }

    /// <summary>
    /// A counting call also drops the cached document. The seventh counting call after a reset is
    /// the first to return true.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            _docCache = null;
            _retryCount += 1;
        }

        return _retryCount > 6;
    }
}
