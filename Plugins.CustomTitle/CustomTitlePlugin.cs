/*
 * Moves a local rules file from the application data directory to the path the title retriever
 * reports, creates a file holding the default text there when none exists, and keeps the jump-list
 * retriever's enabled flag in step with the global settings. The constructor runs these steps in
 * that order, then subscribes to later settings changes. Dispose ends that subscription and
 * disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver m_customTitleRetreiver;
    private readonly JumpListRecentFileRetriever m_jumpListRecentFileRetriever;
    private readonly IDisposable m_subscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        m_customTitleRetreiver = customTitleRetreiver;
        m_jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        IGlobalAppSettingsSnapshot settingsSnapshot = appSettings.GetSnapshot();

        // The two-argument call must run first; otherwise the one-argument call would create the
        // default file at the new path before the old file could be moved there.
        MoveAndBackupSettings(Path.Combine(settingsSnapshot.DataDir(), Constants.LocalRulesFileName),
                                     m_customTitleRetreiver.GetLocalRulesFilePath());
        MoveAndBackupSettings(m_customTitleRetreiver.GetLocalRulesFilePath());
        // Sets the flag from the snapshot already read, before the subscription is made.
        OnGlobalAppSettingsChanged(settingsSnapshot);

        m_subscription = appSettings.SafeSubscribe(OnGlobalAppSettingsChanged);
    }

    private void OnGlobalAppSettingsChanged(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // A missing setting (null) counts as disabled.
        bool isEnabled = appSettingsSnapshot.Get<bool?>(ConfigConstants.JUMP_LIST_RECENT_FILES_ENABLED) ?? false;
        m_jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
    }

    private void MoveAndBackupSettings(string oldConfigFilePath, string newConfigFilePath)
    {
        try
        {
            if (File.Exists(oldConfigFilePath) == false)
            {
                return;
            }

            // An old file holding only the default text carries no rules, so it is deleted rather
            // than moved.
            if (File.ReadAllText(oldConfigFilePath) == Resource.DefaultMessage)
            {
                File.Delete(oldConfigFilePath);
                return;
            }

            // A new file with custom content wins and the old file stays where it is. A new file
            // holding only the default text is deleted, because File.Move throws when the target
            // exists.
            if (File.Exists(newConfigFilePath))
            {
                if (File.ReadAllText(newConfigFilePath) != Resource.DefaultMessage)
                {
                    return;
                }

                File.Delete(newConfigFilePath);
            }
            else
            {
                CreateParentDirectory(newConfigFilePath);
            }

            File.Move(oldConfigFilePath, newConfigFilePath);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so plugin construction still completes.
            ApplicationLog.WriteError(ex);
        }
    }

    private void MoveAndBackupSettings(string configFilePath)
    {
        try
        {
            // Writes only when the file is absent, so existing rules are never overwritten.
            if (File.Exists(configFilePath))
            {
                return;
            }

            CreateParentDirectory(configFilePath);
            File.WriteAllText(configFilePath, Resource.DefaultMessage);

            ApplicationLog.WriteInfo("{0} has been backuped to config folder", configFilePath);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void CreateParentDirectory(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName returns null for a root path, in which case there is nothing to create.
        if (dir != null && Directory.Exists(dir) == false)
        {
            Directory.CreateDirectory(dir);
        }
    }

    public void Dispose()
    {
        m_subscription.Dispose();
        m_customTitleRetreiver.Dispose();
    }
}
