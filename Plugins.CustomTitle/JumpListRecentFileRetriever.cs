/*
 * Finds the most recently used file whose name matches a window title by reading Windows automatic
 * jump lists from the user's AutomaticDestinations folder. Parsed jump lists are kept in a
 * dictionary keyed by the jump-list file name without extension. A list is parsed again only when
 * its file's write time is newer than the cached one, and lists older than seven days are dropped.
 * A second, LRU cache maps each process id to the app id whose jump list last produced a match.
 * Later lookups for that process try that one list before searching all of them.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever {
  /// <summary>
  /// The cutoff is measured from midnight today, not from now, so it stays the same all day.
  /// </summary>
  private readonly TimeSpan fileMaxAge = TimeSpan.FromDays(7);
  private readonly string[] excludedFolders = { @"%userprofile%\Documents", @"%userprofile%\Desktop" };
  /// <summary>
  /// Each parsed jump list is paired with the write time its source file had when loaded.
  /// </summary>
  private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpListCache;

  /// <summary>
  /// Holds at most 11 entries, each kept up to 24 hours. A process that has dropped out of this
  /// cache gets a full search again.
  /// </summary>
  private readonly LruCache<int, string> appIdCache = new(
    maximumEntriesCount: 11,
    lifetime: TimeSpan.FromHours(24)
  );

  private readonly object initializationLock = new();

  public JumpListRecentFileRetriever() {
    jumpListCache = new Dictionary<string, AutomaticDestinationWithTimestamp>();
  }

  /// <summary>
  /// With no argument, refreshes every candidate jump list; with a cached list, re-reads only that
  /// list's source file. A file stored at 10:00 and written at 10:05 is reloaded; one still written
  /// at 10:00 keeps its cached list. Afterwards any cached list older than the cutoff is removed,
  /// whichever files were checked.
  /// </summary>
  private void ExpireJumpListCache(AutomaticDestinationWithTimestamp? value = null) {
    var filesToCheck = GetCandidateJumpListFiles(value?.AutomaticDestination.SourceFile);
    foreach (var item in filesToCheck) {
      var currentValue = jumpListCache.GetValueOrDefault(item.AppId);
      if (currentValue is not null && item.LastModified <= currentValue.Timestamp) {
        continue;
      }

      var autoDestinationList = JumpList.JumpList.LoadAutoJumplist(item.FilePath);
      jumpListCache[item.AppId] = new AutomaticDestinationWithTimestamp(
        autoDestinationList,
        item.LastModified
      );
    }

    // The keys are copied into an array first, because removing from the dictionary while
    // enumerating its Values would throw.
    var appIdsToRemove = jumpListCache.Values.Where(HasExpired).Select(o => o.AutomaticDestination.AppId.AppId)
      .ToArray();
    for (var i = 0; i < appIdsToRemove.Length; i += 1) {
      var appId = appIdsToRemove[i];
      jumpListCache.Remove(appId);
    }
  }

  /// <summary>
  /// A given path bypasses the age and exclusion filter and is returned alone with its current
  /// write time.
  /// </summary>
  private RecentFileEntry[] GetCandidateJumpListFiles(string? onlyMatchingFilePath) {
    if (onlyMatchingFilePath is not null) {
      return new[] { RecentFileEntry.FromPath(onlyMatchingFilePath, File.GetLastWriteTime(onlyMatchingFilePath)) };
    }

    return new DirectoryInfo(
      Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        @"Microsoft\Windows\Recent\AutomaticDestinations"
      )
    )
      .GetFiles("*.automaticDestinations-ms")
      .Select(file => RecentFileEntry.FromPath(file.FullName, file.LastWriteTime))
      .Where(FilterCandidateJumpListFile)
      .ToArray();
  }

  internal class RecentFileEntry {
    public string FilePath { get; }
    public string AppId { get; }
    public DateTime LastModified { get; }

    public RecentFileEntry(string filePath, string appId, DateTime lastModified) {
      FilePath = filePath;
      AppId = appId;
      LastModified = lastModified;
    }

    /// <summary>
    /// For example, C:\x\abc.automaticDestinations-ms gives the app id abc.
    /// </summary>
    public static RecentFileEntry FromPath(string fullName, DateTime write) {
      var appId = Path.GetFileNameWithoutExtension(fullName);

      return new RecentFileEntry(fullName, appId, write);
    }
  }

  public bool IsEnabled { get; private set; }

  /// <summary>
  /// Enabling registers code-page encodings once; disabling only clears the flag.
  /// </summary>
  public void SetIsEnabled(bool enabled) {
    IsEnabled = enabled;

    if (enabled) {
      EnsureInitialized();
    }
  }

  /// <summary>
  /// The most recent jump-list file of the process that matches the title: first in the process's
  /// own jump list, once its app id is known, else in all of them. RetriedAlready is true when
  /// all jump lists had to be searched.
  /// </summary>
  public (string? FileName, bool RetriedAlready) GetRecentFilePathDocument(string title, int processId) {
    // This is null when the process has no remembered app id, or when that app id's list is no
    // longer in the jump-list cache.
    var knownJumpList = GetCachedJumpList(processId);
    var (appId, recentFilePath, _) = knownJumpList is not null
      ? RetrieveMostRecentFileMatchingTitle(knownJumpList, title)
      : RetrieveMostRecentFileMatchingTitle(title);
    if (appId is not null) {
      // The app id is stored only on a match, so a failed search leaves any earlier mapping for
      // this process in place.
      appIdCache.AddOrUpdate(processId, appId);
    }

    // RetriedAlready is false only when the remembered list itself produced the match. It is true
    // after a full search, including when nothing matched, since appId is then null and differs
    // from the known one.
    return (recentFilePath, knownJumpList is null || appId != knownJumpList.AutomaticDestination.AppId.AppId);
  }

  /// <summary>
  /// Retrieves the most recent file from the jump lists that matches the given title.
  /// </summary>
  /// <param name="title">Title to match</param>
  /// <returns>
  /// Tuple of the following
  /// <list type="table">
  /// <item>
  /// <term>AppId</term>
  /// <description>The AppId of the jump list that contains the file.</description>
  /// </item>
  /// <item>
  /// <term>RecentFilePath</term>
  /// <description>The path to the most recent file from the jump list that matches the given title.</description>
  /// </item>
  /// <item>
  /// <term>LastModified</term>
  /// <description>The last modified date of the file.</description>
  /// </item>
  /// </list>
  /// </returns>
  private (string? AppId, string? RecentFilePath, DateTimeOffset? LastModified) RetrieveMostRecentFileMatchingTitle(
    string title
  ) {
    // Refresh cache
    ExpireJumpListCache();

    return RetrieveMostRecentFileMatchingTitle(title, jumpListCache.Values.ToArray());
  }

  private (string? AppId, string? RecentFilePath, DateTimeOffset? LastModified) RetrieveMostRecentFileMatchingTitle(
    AutomaticDestinationWithTimestamp item,
    string title
  ) {
    ExpireJumpListCache(item);

    var entryMatch = RetrieveMostRecentFileMatchingTitle(title, item);

    // If the remembered list has no match, all lists are refreshed and searched.
    return entryMatch.RecentFilePath is not null ? entryMatch : RetrieveMostRecentFileMatchingTitle(title);
  }

  private AutomaticDestinationWithTimestamp? GetCachedJumpList(int key) {
    var appId = appIdCache.GetValueOrDefault(key);
    if (appId is null) {
      return null;
    }

    return jumpListCache.GetValueOrDefault(appId);
  }

  private (string? AppId, string? RecentFilePath, DateTimeOffset? LastModified)
    RetrieveMostRecentFileMatchingTitle(
      string title,
      params AutomaticDestinationWithTimestamp[] items
    ) {
    // Entries are first narrowed to paths containing the title anywhere, ignoring case, then
    // sorted newest first. The stricter file-name test below takes the first that passes, so the
    // newest matching file wins.
    var entries = items.SelectMany(item => item.AutomaticDestination.DestListEntries
        .Select(entry => (Entry: entry, item.AutomaticDestination.AppId.AppId)))
      .Where(EntryPathMatchesTitle)
      .Select(entry => {
        // An entry whose path cannot be turned into a file name is dropped instead of failing the
        // whole search.
        try {
          return ((string Path, string Name, DateTimeOffset LastModified, string AppId)?)(entry.Entry.Path,
            Path.GetFileName(entry.Entry.Path), entry.Entry.LastModified, entry.AppId);
        } catch (Exception) {
          return null;
        }
      })
      .Where(obj => obj is not null)
      .OrderByDescending(entry => entry!.Value.LastModified)
      .ToArray();

    // With no match the result is null, so all three returned values are null.
    var recentEntry = entries.FirstOrDefault(value => IsMatchingPath(value!.Value.Name, title));
    var recentFilePath = recentEntry?.Path;
    var appId = recentEntry?.AppId;
    DateTimeOffset? lastModified = recentEntry?.LastModified;

    return (appId, recentFilePath, lastModified);

    bool EntryPathMatchesTitle((AutoDestList Entry, string AppId) entry) {
      return entry.Entry.Path.Contains(title, StringComparison.OrdinalIgnoreCase);
    }
  }

  private bool codePagesRegistered = false;

  /// <summary>
  /// Code-page encodings are not included by default on .NET Core. Registering the provider once,
  /// process-wide, lets Encoding.GetEncoding return them.
  /// </summary>
  private void EnsureInitialized() {
    lock (initializationLock) {
      if (codePagesRegistered) {
        return;
      }

      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

      codePagesRegistered = true;
    }
  }

  /// <summary>
  /// The file name must start with the title, ignoring case, and then either end or continue with "
  /// - " and contain no further hyphen. With title "notes", "notes" matches and "notes - old.txt"
  /// matches. "notes - a-b.txt" fails because of its second hyphen, and "notes.txt" fails because
  /// its suffix is ".txt".
  /// </summary>
  internal static bool IsMatchingPath(string? fileName, string title) {
    if (string.IsNullOrEmpty(fileName)) {
      return false;
    }

    if (fileName.StartsWith(title, StringComparison.OrdinalIgnoreCase)) {
      var suffix = fileName.Substring(title.Length);
      if (suffix.StartsWith(" - ") && suffix.LastIndexOf('-') == suffix.IndexOf('-')) {
        return true;
      }

      if (suffix == string.Empty) {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// The check uses the stored write time of the jump-list file, not the time it was loaded.
  /// </summary>
  private bool HasExpired(AutomaticDestinationWithTimestamp value) {
    return value.Timestamp < DateTime.Today.Subtract(fileMaxAge);
  }

  /// <summary>
  /// The age test runs before the exclusion test. Both apply only to the full directory scan, not
  /// to a single path refreshed on its own.
  /// </summary>
  private bool FilterCandidateJumpListFile(RecentFileEntry file) {
    if (file.LastModified <= DateTime.Today.Subtract(fileMaxAge)) {
      return false;
    }

    return excludedFolders.Contains(file.AppId) is false;
  }
}
