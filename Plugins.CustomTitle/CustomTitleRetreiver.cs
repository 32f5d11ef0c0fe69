/*
 * Turns a window's process name and title into a document entry, using line-based rules loaded
 * from a local rules file and a common rules file. GetDocument runs under one lock. It loads the
 * rules on first use, checks a recent-file cache, then tries each rule whose process name matches,
 * in order, and returns the first that yields a non-empty activity. The activity and category come
 * either from a regex replacement or from the first non-empty capture group. Resolving the local
 * file path for the first time starts a watcher on that file, and its change event clears the
 * loaded rules so the next call rereads both files.
 */
using System.IO;
using System.Text;
using System;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(CallOrder = 11, DocumentCacheOption = DocumentCacheOption.NoCache)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {

        #region Class Definition

        /// <summary>
        /// One parsed rules-file line; a pattern or replacement column that is absent or blank is
        /// stored as null.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// GetDocument, Dispose and RulesFileChanged all take this lock, so clearing the rules or
        /// removing the watcher never overlaps a lookup.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

        private readonly RecentFileCache recentFileCache = new RecentFileCache();
        private CustomTitleFileWatcher _watcher;
        private string _localRulesFile;
        private string _commonRulesFile;
        /// <summary>
        /// Null means the rules are not loaded yet. RulesFileChanged sets it back to null to force
        /// a reload.
        /// </summary>
        private TitleRule[] _rules;
        private string LocalRulesFile
        {
            get
            {
                // The path is stored before SetupRulesFileWatcher runs, so the LocalRulesFile read
                // inside that method returns the stored path instead of starting another watcher.
                if (_localRulesFile == null)
                {
                    _localRulesFile = GetLocalRulesFilePath();
                    SetupRulesFileWatcher();
                }
                return _localRulesFile;
            }
        }

        private string CommonRulesFile
        {
            get
            {
                return _commonRulesFile ??= GetCommonRulesFilePath();
            }
        }

        private TitleRule[] Rules
        {
            get
            {
                // Local rules come first, so they are tried before common ones. TitleRule keeps
                // reference equality, so Union keeps every rule from both files.
                return _rules ??= ReadFile(LocalRulesFile).Union(ReadFile(CommonRulesFile)).ToArray();
            }
        }

        #endregion

        #region Properties

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, Constants.RulesFileName);
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, Constants.LocalRulesFileName);
        }

        #endregion

        #region Methods

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_lock)
            {
                if (Rules == null)
                {
                    return null;
                }

                // A cache hit is returned before any rule regex is run.
                DocumentInfo cacheInfo = recentFileCache.GetOrClearFromCache(application);

                if (cacheInfo != null)
                {
                    return cacheInfo;
                }

                // Rules are tried in load order. A rule whose replacement pattern does not match
                // is skipped by continue, and a rule that leaves the activity empty falls through
                // to the next rule.
                foreach (var rule in Rules.Where(x => string.Equals(application.ProcessName, x.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    string activity = "", category = "";

                    // With a replacement, the activity is the whole title with each match replaced
                    // and any unmatched text kept. For example, pattern "^(.*) - Editor$" with
                    // replacement "$1" turns "a.txt - Editor" into "a.txt".
                    if (rule.TitleReplacement != null)
                    {
                        if (!TryGetResult(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out var result))
                        {
                            continue;
                        }

                        activity = result;
                    }
                    else
                    {
                        // Without a replacement, the activity is the first capture group, counting
                        // from group 1, whose trimmed text is non-empty. Groups.Count includes
                        // group 0, and a match with fewer groups than ActivityMinGroupCount leaves
                        // the activity empty.
                        var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        if (match.Success && match.Groups.Count >= Constants.ActivityMinGroupCount)
                        {
                            for (var i = 1; i < match.Groups.Count; i++)
                            {
                                activity = match.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(activity))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // The category is derived the same way from DocumentPattern. When there is no
                    // DocumentPattern, the category equals the activity, and any
                    // DocumentReplacement is ignored.
                    if (rule.DocumentPattern != null)
                    {
                        if (rule.DocumentReplacement != null)
                        {
                            if (!TryGetResult(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out var result))
                            {
                                continue;
                            }

                            category = result;
                        }
                        else
                        {
                            var match = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                            if (match.Success && match.Groups.Count >= Constants.CategoryMinGroupCount)
                            {
                                for (var i = 1; i < match.Groups.Count; i++)
                                {
                                    category = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(category))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        category = activity;
                    }

                    if (!string.IsNullOrEmpty(activity))
                    {
                        // The document name is the recent file path found for the activity,
                        // falling back to the category. The entry is cached only once the
                        // retriever reports a retry, and then only if a file was found or the
                        // cache's retry check allows it. Otherwise it is returned uncached so the
                        // next call asks again.
                        if (_jumpListRecentFileRetriever.IsEnabled)
                        {
                            // ProcessId must have a value here; the null-forgiving operator does
                            // not guard it.
                            var (fileName, retriedAlready) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(activity, application.ProcessId!.Value);

                            cacheInfo = new DocumentInfo { DocumentGroupName = activity, DocumentName = fileName ?? category, DocumentType = Constants.CustomRuleDocumentType };

                            if (retriedAlready)
                            {
                                if (fileName == null && !recentFileCache.CheckJumpListFileRetryExceeded(true))
                                {
                                    // Do not cache document, retry later
                                }
                                else
                                {
                                    recentFileCache.Cache(application, cacheInfo);
                                }
                            }
                        }
                        else
                        {
                            // Without jump-list lookup, the result is cached at once.
                            cacheInfo = new DocumentInfo { DocumentGroupName = activity, DocumentName = category, DocumentType = Constants.CustomRuleDocumentType };
                            recentFileCache.Cache(application, cacheInfo);
                        }

                        return cacheInfo;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Reports through the match evaluator whether the pattern matched at all, so a match that
        /// changes nothing still counts as success. On no match it returns false and result holds
        /// the input unchanged.
        /// </summary>
        private bool TryGetResult(string input, string pattern, string replacement, out string result)
        {
            int index = 0;
            result = Regex.Replace(input, pattern, p =>
            {
                index++;
                return p.Result(replacement);
            });
            return index != 0;
        }

        /// <summary>
        /// Removes the file watcher
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                RemoveRulesFileWatcher();
            }
        }

        /// <summary>
        /// Creates the file watcher
        /// </summary>
        private void SetupRulesFileWatcher()
        {
            try
            {
                // The previous watcher is removed first so only one stays subscribed. Failures are
                // logged and swallowed, so the rules still load but will not reload when the file
                // changes.
                RemoveRulesFileWatcher();
                _watcher = new CustomTitleFileWatcher(LocalRulesFile);
                _watcher.Changed += RulesFileChanged;
                _watcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Removes the file watcher
        /// </summary>
        private void RemoveRulesFileWatcher()
        {
            // Does nothing when there is no watcher, so Dispose and setup can both call it.
            if (_watcher != null)
            {
                _watcher.Changed -= RulesFileChanged;
                _watcher.Stop();
                _watcher = null;
            }
        }

        /// <summary>
        /// Resets the collection of rules
        /// </summary>
        private void RulesFileChanged(object? sender, EventArgs e)
        {
            lock (_lock)
            {
                // Only the local file is watched, but clearing this rereads both files on the next
                // lookup. _localRulesFile stays set, so the watcher is not recreated.
                _rules = null;
            }
        }

        /// <summary>
        /// Reads and parses a rules file
        /// </summary>
        private static TitleRule[] ReadFile(string file)
        {
            try
            {
                string result = "";

                IOHelper.PerformIOActionWithRetry(delegate
                {
                    // A missing file leaves result empty, giving zero rules from that file.
                    if (File.Exists(file))
                    {
                        result = File.ReadAllText(file, Encoding.UTF8);
                    }
                });

                // The text is split on Environment.NewLine. Comment lines are dropped, as are
                // lines whose first delimiter is missing or at position 0. Every kept line
                // therefore has a process name and at least a second field, so fields[1] exists.
                return result
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !x.StartsWith(Constants.CommentChar) && x.IndexOfAny(Constants.Delimiter) > 0)
                    .Select(x =>
                    {
                        var fields = x.Split(Constants.Delimiter, StringSplitOptions.None);

                        // Optional columns that are missing or blank become null through GetPart.
                        string activityReplacement = GetPart(fields, Constants.ActivityReplaceFieldIndex);
                        string categoryReplacement = GetPart(fields, Constants.CategoryReplaceFieldIndex);
                        string categoryExtraction = GetPart(fields, Constants.CategoryExtractFieldIndex);

                        return new TitleRule
                        {
                            ProcessName = fields[0].Trim(),
                            TitlePattern = fields[1].Trim(),
                            TitleReplacement = activityReplacement,
                            DocumentPattern = categoryExtraction,
                            DocumentReplacement = categoryReplacement
                        };

                    }).ToArray();

            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // An error while reading or parsing yields no rules from this file only; the other
                // file's rules still load.
                return Array.Empty<TitleRule>();
            }
        }

        /// <summary>
        /// Returns the trimmed field, or null when the index is past the end or the text is blank.
        /// For example, fields ["p","t"] with index 2 gives null.
        /// </summary>
        internal static string GetPart(string[] fields, int index)
        {
            if (fields.Length <= index)
            {
                return null;
            }

            var str = fields[index]?.Trim();
            if (str != null && !string.IsNullOrEmpty(str))
            {
                return str;
            }

            return null;
        }

        #endregion
    }
}
