/*
 * Sets up a plugin that customizes window titles, keeping the jump list file retriever switched on
 * or off from global settings and placing the local rules file. The constructor applies the
 * current settings snapshot, subscribes to later changes, then moves an older rules file from the
 * data directory to the local rules path. If no local rules file exists afterwards, it writes an
 * empty one. Dispose ends the settings subscription and disposes the title retriever.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Plugins;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _appSettingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;

            var settingsSnapshot = appSettings.GetSnapshot();
            UpdateFromSettings(settingsSnapshot);
            // Applying the snapshot before subscribing sets the retriever state at once; the
            // subscription is kept so Dispose can end it.
            _appSettingsSubscription = appSettings.SafeSubscribe(UpdateFromSettings);

            InstallRuleFiles(settingsSnapshot);
        }

        private void UpdateFromSettings(IGlobalAppSettingsSnapshot settings)
        {
            bool? enabled = settings.Get<bool?>("Custom title:jump list app title cache eanbled");
            // A missing or null setting leaves the retriever disabled.
            _jumpListRecentFileRetriever.SetIsEnabled(enabled ?? false);
        }

        /// <summary>
        /// Outcomes: no source file does nothing; a source holding only the empty config content is
        /// deleted; a missing target receives the source; a target holding only the empty content
        /// is replaced; otherwise both files stay. Errors are logged, not thrown.
        /// </summary>
        private void MoveFileUnlessEmpty(string sourcePath, string targetPath)
        {
            try
            {
                #region Source file is empty
                if (!File.Exists(sourcePath))
                    return;

                if (File.ReadAllText(sourcePath) == Resource.EmptyConfigContent)
                {
                    File.Delete(sourcePath);
                    return;
                }
                #endregion

                #region Target file does not exist
                if (!File.Exists(targetPath))
                {
                    #region Create target directory if not exists
                    CreateDirectoryForFile(targetPath);
                    #endregion
                    File.Move(sourcePath, targetPath);
                    return;
                }
                #endregion

                #region Target file is empty
                if (File.ReadAllText(targetPath) == Resource.EmptyConfigContent)
                {
                    File.Delete(targetPath);
                    File.Move(sourcePath, targetPath);
                }
                #endregion
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void InstallRuleFiles(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            var oldCustomTitlesPath = Path.Combine(
                settingsSnapshot.DataDir(),
                "Custom titles.txt"
            );
            MoveFileUnlessEmpty(oldCustomTitlesPath, _customTitleRetreiver.GetLocalRulesFilePath());
            // Runs after the move, so a migrated file is kept and an empty one is written only
            // when none exists.
            SwitchFromSharedToLocalRules(_customTitleRetreiver.GetLocalRulesFilePath());
        }

        private void SwitchFromSharedToLocalRules(string localFile)
        {
            try
            {
                if (File.Exists(localFile))
                    return;

                CreateDirectoryForFile(localFile);
                File.WriteAllText(localFile, Resource.EmptyConfigContent);
                ApplicationLog.WriteInfo("Created new configuration file for custom title plugin: {0}", localFile);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void CreateDirectoryForFile(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, so no directory is created then.
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            _appSettingsSubscription.Dispose();
            // The jump list retriever is not disposed here.
            _customTitleRetreiver.Dispose();
        }
    }
}
