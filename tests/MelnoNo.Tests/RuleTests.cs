/*
 * Checks rules the print jobs depend on, calling each directly instead of through the hub. These
 * are WebEncriptDecript round trips, DownloadClass.ExtractFiles unzipping and refusing entries
 * outside the target folder, NPUSettings saved to and loaded from the settings JSON, and
 * FileLoggerProvider's level filter.
 */
using System.IO;
using Ionic.Zip;
using Microsoft.Extensions.Logging;
using PrintUtility;
using Xunit;

namespace MelnoNo.Tests
{
    /// <summary>
    /// Rules the jobs rest on: the download key and saved credentials, unzipping, the settings
    /// file, and the hub's log.
    /// </summary>
    [Collection("App")]
    public class RuleTests
    {
        private readonly AppFixture F;

        public RuleTests(AppFixture foFixture)
        {
            F = foFixture;
        }

        [Fact]
        public void EncryptedTextIsHeaderSafeAndDecryptsBack()
        {
            // Twenty texts shaped as pipe-separated fields, each varying two of them.
            for (int i = 0; i < 20; i++)
            {
                string lsText = "7|" + (5000 + i) + "|" + CommonVariables.msMachineName + "|" + (636000000000000000L + i * 7919);
                string lsEncrypted = WebEncriptDecript.Encrypt(lsText);
                // Neither '+' nor '=' may appear, because the value has to pass through a header
                // unchanged.
                Assert.DoesNotContain("+", lsEncrypted);
                Assert.DoesNotContain("=", lsEncrypted);
                Assert.Equal(lsText, WebEncriptDecript.Decrypt(lsEncrypted));
            }
        }

        [Fact]
        public void ExtractFilesUnzipsIntoTheFolderAndDeletesTheZip()
        {
            // The trailing backslash matters because the folder is joined to file names by plain
            // concatenation, both here and in the call below.
            string lsFolder = F.AppPath("Temp/extract-ok") + "\\";
            Directory.CreateDirectory(lsFolder);
            using (ZipFile loZip = new ZipFile())
            {
                loZip.AddEntry("LABEL.prn", "label");
                loZip.Save(lsFolder + "LABEL.zip");
            }

            Assert.True(DownloadClass.ExtractFiles("LABEL.zip", lsFolder, ".zip"));
            Assert.Equal("label", File.ReadAllText(lsFolder + "LABEL.prn"));
            Assert.False(File.Exists(lsFolder + "LABEL.zip"));
        }

        [Fact]
        public void ExtractFilesRefusesAnEntryLeavingTheFolder()
        {
            string lsFolder = F.AppPath("Temp/extract-bad/inner") + "\\";
            Directory.CreateDirectory(lsFolder);
            using (ZipFile loZip = new ZipFile())
            {
                // An entry named with ../ would land in extract-bad, one level above the target
                // folder.
                loZip.AddEntry("../escaped.prn", "outside");
                loZip.Save(lsFolder + "BAD.zip");
            }

            // The whole extraction reports failure, and nothing is written outside the folder.
            Assert.False(DownloadClass.ExtractFiles("BAD.zip", lsFolder, ".zip"));
            Assert.False(File.Exists(F.AppPath("Temp/extract-bad/escaped.prn")));
        }

        [Fact]
        public void SettingsSavedAreReadBackAndDefaultsApplyWithoutAFile()
        {
            NPUSettings loSaved = CommonVariables.moNPUSettings;
            string lsSettingsPath = CommonVariables.msSettingJSONPath;
            try
            {
                // A separate path, so the test neither reads nor overwrites the agent's own
                // settings file.
                CommonVariables.msSettingJSONPath = F.AppPath("settings-test.json");
                NPUSettings loDefaults = CommonFunction.LoadNPUSettings();
                // Loading gives defaults with logging on and proxy settings present.
                Assert.True(loDefaults.userSettings.EnableLog);
                Assert.NotNull(loDefaults.proxySettings);

                loDefaults.HiddenColumns = "Color,SO";
                loDefaults.userSettings.HoldPrintedItem = true;
                loDefaults.proxySettings.Port = "8080";
                CommonFunction.SaveNPUSettings(loDefaults);
                NPUSettings loRead = CommonFunction.LoadNPUSettings();
                Assert.Equal("Color,SO", loRead.HiddenColumns);
                Assert.True(loRead.userSettings.HoldPrintedItem);
                Assert.Equal("8080", loRead.proxySettings.Port);
            }
            finally
            {
                // Puts back the path and the shared settings so later tests see the agent's own.
                CommonVariables.msSettingJSONPath = lsSettingsPath;
                CommonVariables.moNPUSettings = loSaved;
            }
        }

        [Fact]
        public void HubLogKeepsEntriesFromTheMinimumLevelUp()
        {
            string lsFile = F.AppPath("Log/CommLog/level-test.txt");
            // With the minimum level at Information, debug entries are dropped and warnings kept.
            using (ILoggerFactory loFactory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Information).AddProvider(new FileLoggerProvider(lsFile))))
            {
                ILogger loLogger = loFactory.CreateLogger("Hub");
                loLogger.LogDebug("debug entry");
                loLogger.LogWarning("warning entry");
            }
            // The file is read only after the using block has disposed the factory and its
            // provider.
            string lsText = File.ReadAllText(lsFile);
            Assert.DoesNotContain("debug entry", lsText);
            // Entries are written as [Level] category: message.
            Assert.Contains("[Warning] Hub: warning entry", lsText);
        }
    }
}
