using System;
using System.CodeDom.Compiler;
using System.Data;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelnoNo.Tests
{
    /// <summary>
    /// The server's commands (hub "Notification") as the running agent carries them out.
    /// </summary>
    [Collection("App")]
    public class CommandTests
    {
        /// <summary>
        /// The one fixture of the "App" collection, handed to each test class in it.
        /// </summary>
        private readonly AppFixture F;

        public CommandTests(AppFixture foFixture)
        {
            F = foFixture;
        }

        /// <summary>
        /// Reads a bool user setting by property name through reflection. If UserSettings has no
        /// such property, GetProperty returns null and this throws.
        /// </summary>
        private static bool Setting(string fsName)
        {
            return (bool)typeof(UserSettings).GetProperty(fsName).GetValue(CommonVariables.moNPUSettings.userSettings);
        }

        /// <summary>
        /// The same setting as written to the settings JSON file. A file that cannot be parsed yet,
        /// or a missing key, gives null, so the poll just tries again.
        /// </summary>
        private static bool? Saved(string fsName)
        {
            try
            {
                return (bool?)JObject.Parse(AppFixture.ReadShared(CommonVariables.msSettingJSONPath))["userSettings"][fsName];
            }
            catch (Exception)
            {
                // Read while being written
                return null;
            }
        }

        /// <summary>
        /// Waits until memory and the file both hold the value, so the next command is not sent
        /// while the save is still under way.
        /// </summary>
        private void SendAndWait(string fsCommand, string fsSetting, bool fbExpected)
        {
            F.Send("Notification", fsCommand);
            AppFixture.WaitFor(() => Setting(fsSetting) == fbExpected && Saved(fsSetting) == fbExpected, fsCommand + " saved as " + fbExpected);
        }

        [Theory]
        [InlineData("DebugMode", "EnableDebugMode")]
        [InlineData("DownloadMissingOnSearch", "DownloadMissingOnSearch")]
        [InlineData("UpdatePrinter", "UpdatePrinter")]
        public void ToggleCommandFlipsTheSettingAndSavesIt(string fsCommand, string fsSetting)
        {
            bool lbBefore = Setting(fsSetting);
            // If the setting was false, the first send must turn it true and the second false
            // again, which leaves it as other tests found it.
            SendAndWait(fsCommand, fsSetting, !lbBefore);
            SendAndWait(fsCommand, fsSetting, lbBefore);
        }

        [Fact]
        public void DisableLogAndEnableLogSwitchTheActivityLog()
        {
            string lsActivityLog = F.AppPath("Log/Activity_" + F.Today + ".txt");
            SendAndWait("DisableLog", "EnableLog", false);
            // Written only after the disable is confirmed in memory and on disk, so the setting
            // alone keeps this line out of the log.
            CommonFunction.Activity_Log("while disabled");
            SendAndWait("EnableLog", "EnableLog", true);
            CommonFunction.Activity_Log("while enabled");

            string lsLog = AppFixture.ReadShared(lsActivityLog);
            Assert.DoesNotContain("while disabled", lsLog);
            Assert.Contains("while enabled", lsLog);
        }

        private JObject SubmittedLog(string fsCommand)
        {
            // Counted before the send, so submitLog calls of earlier tests are skipped and Single
            // below demands exactly one new upload.
            int liFrom = F.Calls().Count;
            F.Send("Notification", fsCommand);
            AppFixture.WaitFor(() => F.Received("POST /api/npu/submitLog", liFrom).Any(), "submitLog");
            JObject loLog = F.Received("POST /api/npu/submitLog", liFrom).Single();
            Assert.Equal("demo", (string)loLog["username"]);
            Assert.Equal(CommonVariables.msMachineName, (string)loLog["machineName"]);
            return loLog;
        }

        [Fact]
        public void SubmitLogUploadsAZipOfTheLogs()
        {
            // A marker goes into today's SignalR log first. Finding it in the uploaded zip shows
            // the current log was included.
            CommonFunction.SignalR_Log("before SubmitLog");
            JObject loLog = SubmittedLog("SubmitLog");

            using (ZipFile loZip = ZipFile.Read(Path.Combine(F.Root, "submitted-logs", (string)loLog["file"])))
            using (StreamReader loReader = new StreamReader(loZip["SignalR_" + F.Today + ".txt"].OpenReader()))
            {
                Assert.Contains("before SubmitLog", loReader.ReadToEnd());
            }
        }

        [Fact]
        public void SpeedTestUploadsItsSpeedLine()
        {
            JObject loLog = SubmittedLog("SpeedTest");

            // The body is the command name, a newline, then the speed line for a 1048576-byte
            // transfer. Time and rate vary, so only the start and the ending are checked.
            Assert.StartsWith("Speed Test" + Environment.NewLine + "Speed test: 1048576 bytes in ", (string)loLog["messageBody"]);
            Assert.EndsWith(" KB/s", (string)loLog["messageBody"]);
        }

        [Fact]
        public void ClearNPULogDeletesTheLogFiles()
        {
            // Both files are dated far in the past, so neither is a log written today. One is in
            // Log and one in Log/CommLog, and both must go.
            string lsOldLog = F.AppPath("Log/Error_20000101.txt");
            string lsCommLog = F.AppPath("Log/CommLog/01012000_D.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(lsCommLog));
            File.WriteAllText(lsOldLog, "old");
            File.WriteAllText(lsCommLog, "old");

            F.Send("Notification", "clearNPULog");

            AppFixture.WaitFor(() => !File.Exists(lsOldLog) && !File.Exists(lsCommLog), "the log files deleted");
        }

        [Fact]
        public void SearchRefillsTheQueueAndFetchesMissingFiles()
        {
            // A job of this user stored by the server but sent to another machine, so only the
            // search brings it here
            F.PublishZip("41/JOB4101.zip", "JOB4101.prn", "job 4101");
            PrnGenerationMessage loJob = F.Job(4101, 41, "JOB4101.zip");
            loJob.MachineName = "OTHER-PC";
            F.Send("PrintLogResponse", loJob);

            F.Send("Notification", "Search");

            // Reads statuses sent through the hub, not the Web API. 17 is the status the wait
            // names Job Delivered.
            AppFixture.WaitFor(() => F.Statuses(4101, "UpdateJobStatus").Contains(17), "Job Delivered");
            // ItemID 41 gives the subfolder: 41\JOB4101.zip in the row, and PRNFiles/<today>/41 on
            // disk.
            Assert.Equal(@"41\JOB4101.zip", (string)F.Row(4101)["PrintFile"]);
            Assert.True(File.Exists(F.AppPath("PRNFiles/" + F.Today + "/41/JOB4101.zip")));
        }

        [Fact]
        public void RebootIsAllowedOnlyWithNoJobInProgress()
        {
            DataTable loTable = MasterForm.moPrintJobQueue.moDataTable;
            // Empties the queue on the UI thread, keeping a copy that the finally block imports
            // back.
            DataTable loSaved = F.Ui(() =>
            {
                DataTable loCopy = loTable.Copy();
                loTable.Rows.Clear();
                return loCopy;
            });
            try
            {
                Assert.True(CommonFunction.IsNPUCanBeRebooted());
                F.Ui(() =>
                {
                    DataRow loRow = loTable.NewRow();
                    loRow["PUMLogID"] = 4201;
                    // A single row with inStatus 2 is enough to refuse a reboot.
                    loRow["inStatus"] = 2;
                    loTable.Rows.Add(loRow);
                });
                Assert.False(CommonFunction.IsNPUCanBeRebooted());
            }
            finally
            {
                F.Ui(() =>
                {
                    loTable.Rows.Clear();
                    foreach (DataRow loRow in loSaved.Rows)
                        loTable.ImportRow(loRow);
                });
            }
        }

        [Fact]
        public void UpdateNPUDownloadsAndStartsTheNewerVersion()
        {
            // The server offers 9.0.0.0 as files/prnfiles/update/MelnoNoSetup.exe: here a small
            // program that leaves a marker file
            string lsMarker = Path.Combine(F.Root, "setup-ran.txt");
            Directory.CreateDirectory(Path.Combine(F.Files, "update"));
            // Compiles a one-line program at test time and saves it where the server offers the
            // update.
            CompilerResults loResults = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(F.Files, "update", "MelnoNoSetup.exe") },
                "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + lsMarker + "\", \"ran\"); } }");
            Assert.Empty(loResults.Errors);

            F.Send("Notification", "UpdateNPU");

            // The marker appears only once the agent has downloaded and started the setup. The
            // copy it ran stays in Temp.
            AppFixture.WaitFor(() => File.Exists(lsMarker), "the setup started");
            Assert.True(File.Exists(F.AppPath("Temp/MelnoNoSetup.exe")));
        }
    }
}
