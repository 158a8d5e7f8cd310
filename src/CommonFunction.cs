using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MelnoNo
{
    public static class CommonFunction
    {
        public enum ErrorCase
        {
            General,
            WebAPIConnectionFailed
        }

        /// <summary>
        /// Kind of print job; the queue shows the name with spaces for the underscores.
        /// </summary>
        public enum PRNType
        {
            PRN_Label = 1,
            Care_Label = 2,
            Hang_Tag = 3,
            Handheld_Label = 7,
            PDF_Label = 8,
            Sample_Label = 9,
            PDF_Ticket = 10,
            Woven_Label = 11,
            Sticker = 12,
            PDF_Report = 66,
            PDF = 110
        }

        private static readonly object moLogLock = new object();

        private static void WriteLog(string fsLogName, string fsText)
        {
            try
            {
                lock (moLogLock)
                {
                    string lsLogFolder = CommonVariables.msUserAppDataPath + "Log\\";
                    Directory.CreateDirectory(lsLogFolder);
                    File.AppendAllText(lsLogFolder + fsLogName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + fsText + Environment.NewLine);
                }
            }
            catch
            {
                // Logging never stops the work that asked for it
            }
        }

        public static void CreateErrorLog(string fsSource, string fsDetail1, string fsDetail2, ErrorCase foErrorCase)
        {
            WriteLog("Error", "[" + foErrorCase + "] " + fsSource + Environment.NewLine + fsDetail1 + Environment.NewLine + fsDetail2);
        }

        public static void Activity_Log(string fsText)
        {
            if (CommonVariables.moNPUSettings == null || CommonVariables.moNPUSettings.userSettings.EnableLog)
                WriteLog("Activity", fsText);
        }

        public static void SignalR_Log(string fsText)
        {
            WriteLog("SignalR", fsText);
        }

        public static void SaveNPUSettings(NPUSettings foNPUSettings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CommonVariables.msSettingJSONPath));
            File.WriteAllText(CommonVariables.msSettingJSONPath, JsonConvert.SerializeObject(foNPUSettings, Formatting.Indented));
        }

        /// <summary>
        /// Reads the settings saved by SaveNPUSettings; without that file, logging is on, no
        /// proxy is set and no column is hidden.
        /// </summary>
        public static NPUSettings LoadNPUSettings()
        {
            NPUSettings loNPUSettings = File.Exists(CommonVariables.msSettingJSONPath)
                ? JsonConvert.DeserializeObject<NPUSettings>(File.ReadAllText(CommonVariables.msSettingJSONPath))
                : null;
            if (loNPUSettings == null)
                loNPUSettings = new NPUSettings();
            if (loNPUSettings.userSettings == null)
                loNPUSettings.userSettings = new UserSettings { EnableLog = true };
            if (loNPUSettings.proxySettings == null)
                loNPUSettings.proxySettings = new ProxySettings();
            // frmColumnsSetting splits it, which a null would stop
            if (loNPUSettings.HiddenColumns == null)
                loNPUSettings.HiddenColumns = string.Empty;
            return loNPUSettings;
        }

        /// <summary>
        /// Reports a job's status to the Web API, the same message SignalRClient.UpdateJobStatus
        /// sends to the hub, and waits for the answer.
        /// </summary>
        public static void UpdateJobStatusAPI(PrnGenerationMessage foPrintJob, string fsStatus, int fiStatus)
        {
            string lsJson = JsonConvert.SerializeObject(SignalRClient.NewJobPrintMessage(foPrintJob, fsStatus, fiStatus));
            Activity_Log("[" + foPrintJob.PUMLogID + "][" + fsStatus + "] API >> UpdateJobStatus: " + lsJson);
            Task.Run(() => WebAPICall.WebAPIMethod_V2("UpdateJobStatus", lsJson, foPrintJob.UserID, foPrintJob.PUMLogID)).Wait();
        }

        public static void ClearLog()
        {
            string lsLogFolder = CommonVariables.msUserAppDataPath + "Log\\";
            if (!Directory.Exists(lsLogFolder))
                return;
            foreach (string lsFile in Directory.GetFiles(lsLogFolder, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(lsFile);
                }
                catch
                {
                    // A log file still in use stays
                }
            }
        }

        /// <summary>
        /// The agent may restart only while no queued job is downloading or waiting to print.
        /// </summary>
        public static bool IsNPUCanBeRebooted()
        {
            lock (MasterForm.moPrintJobQueue.moDataTable)
            {
                return MasterForm.moPrintJobQueue.moDataTable.Select("inStatus IN (16, 1, 2)").Length == 0;
            }
        }

        /// <summary>
        /// Times the download of the server's speed test file and describes it in one line.
        /// </summary>
        public static string SpeedTest()
        {
            try
            {
                Stopwatch loStopwatch = Stopwatch.StartNew();
                byte[] loData;
                using (WebClient loWebClient = new WebClient())
                {
                    loData = loWebClient.DownloadData(CommonVariables.msBaseDownloadURL + "speedtest.bin?v=" + Guid.NewGuid().ToString("N"));
                }
                loStopwatch.Stop();
                double ldSeconds = Math.Max(loStopwatch.Elapsed.TotalSeconds, 0.001);
                return "Speed test: " + loData.Length + " bytes in " + ldSeconds.ToString("0.000") + " s, "
                    + (loData.Length / 1024.0 / ldSeconds).ToString("0.00") + " KB/s";
            }
            catch (Exception ex)
            {
                return "Speed test failed: " + ex.Message;
            }
        }

        /// <summary>
        /// True when the Web API host answers an HTTP request within five seconds.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                using (HttpClient loHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    loHttpClient.GetAsync(CommonVariables.msWebAPIURL).Wait();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void CreateDirectory(string fsPath, bool fbIsHidden)
        {
            DirectoryInfo loDirectory = Directory.CreateDirectory(fsPath);
            if (fbIsHidden)
                loDirectory.Attributes |= FileAttributes.Hidden;
        }
    }
}
