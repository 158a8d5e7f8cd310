/*
 * Downloads print-job files over HTTP, unpacks .zip or .7z archives, and reports job status.
 * DownloadAndExtract and the job-based DownloadFile overload build an encrypted per-call key and
 * pass it to the path-based DownloadFile. That method writes the response to disk either through
 * one shared chunked DownloadService or through a plain HttpWebRequest stream copy. A static
 * semaphore caps those path-based downloads at three at once. Archives go through ExtractFiles,
 * which unpacks into the same folder and deletes the archive; folder arguments are joined by plain
 * concatenation, so they must end with a backslash.
 */
using System;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Ionic.Zip;
using Downloader;
namespace MelnoNo
{
    public class DownloadClass
    {
        /// <summary>
        /// Shared by every instance: at most three path-based DownloadFile calls run their body at
        /// once, and a fourth blocks in Wait until one releases in its finally block.
        /// </summary>
        public static SemaphoreSlim moSemaphoreObject = new SemaphoreSlim(3, 3);
        /// <summary>
        /// Splits each file into eight parts fetched in parallel; it is used only when the
        /// ChunkDownload user setting is on.
        /// </summary>
        private static DownloadConfiguration downloadOpt = new DownloadConfiguration()
        {
            ChunkCount = 8, // file parts to download, the default value is 1
            ParallelDownload = true // download parts of the file as parallel or not. The default value is false
        };

        // Create new instance of DownloadService.
        // This instance can be reuse for download other files.
        private static DownloadService downloader = new DownloadService(downloadOpt);
        /// <summary>
        /// The downloader is static, so handlers added here stay attached for every later download,
        /// and each new instance adds another pair.
        /// </summary>
        public DownloadClass()
        {
            // Alert when the download just started.
            downloader.DownloadStarted += OnDownloadStarted;

            // Alert when the file download completed.
            downloader.DownloadFileCompleted += OnDownloadFileCompleted;

        }
        /// OnDownloadStarted is called whenever a download starts, after connection and initialization
        private void OnDownloadStarted(object sender, Downloader.DownloadStartedEventArgs e)
        {
            // Logs the file name and expected byte count only when debug mode is on.
            if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                CommonFunction.Activity_Log("OnDownloadStarted: " + e.FileName + " >> To Receive: [" + e.TotalBytesToReceive.ToString() + "]");
        }

        /// OnDownloadCompleted is called whenever a download finished, after cleanup
        private void OnDownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Downloads fsDownloadURL to fsFullLocalFilePathToDownload and returns true, or logs any
        /// exception and returns false, so no exception escapes. The key goes out as the "Enc"
        /// header only in the non-chunked branch, and a PUMLogID above zero prefixes the log lines.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DownloadFile(string fsFullLocalFilePathToDownload, string fsDownloadURL, string fsEncriptionKey, int PUMLogID)
        {
            // Blocks the calling thread until one of the three slots is free; the slot is returned
            // in finally whatever the outcome.
            moSemaphoreObject.Wait();
            try
            {
                // The old file must go first, because the stream branch opens the target with
                // FileMode.CreateNew, which throws if the file exists.
                if (File.Exists(fsFullLocalFilePathToDownload))
                    File.Delete(fsFullLocalFilePathToDownload);
                // Creates the whole folder chain and leaves an existing folder as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(fsFullLocalFilePathToDownload));

                if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                {
                    CommonFunction.Activity_Log((PUMLogID > 0 ? "PUMLogID[" + PUMLogID.ToString() + "] " : "") + "fsDownloadURL: " + fsDownloadURL);
                    CommonFunction.Activity_Log((PUMLogID > 0 ? "PUMLogID[" + PUMLogID.ToString() + "] " : "") + "fsFullLocalFilePathToDownload: " + fsFullLocalFilePathToDownload);
                }
                if (CommonVariables.moNPUSettings.userSettings.ChunkDownload)
                {
                    // download a file asynchronously
                    await downloader.DownloadFileTaskAsync(fsDownloadURL, fsFullLocalFilePathToDownload);
                }
                else
                {

                    #region "Request/Response/Download">>>>>

                    // Appends a fresh GUID in "N" form (32 hex digits) as the v query value, so
                    // each request URL differs from the last.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fsDownloadURL + "?v=" + Guid.NewGuid().ToString("N"));

                    var sp = req.ServicePoint;
                    // Sets the non-public HttpBehaviour property of the service point to 0 by
                    // reflection; if the runtime has no such property, prop is null and the
                    // null-conditional call skips it.
                    var prop = sp.GetType().GetProperty("HttpBehaviour", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    prop?.SetValue(sp, (byte)0, null);

                    // Timeout is in milliseconds, so 9999999 allows about 2.8 hours.
                    req.Timeout = 9999999;
                    // Sends the current Windows user's credentials when the server asks for them.
                    req.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    req.UserAgent = "anything";
                    req.Headers.Add("Enc", fsEncriptionKey);

                    Stopwatch s1 = new Stopwatch();
                    s1.Start();
                    // The call is synchronous; a non-success status throws WebException here, and
                    // the outer catch turns it into false.
                    HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                    using (Stream stream = resp.GetResponseStream())
                    {
                        using (FileStream fstream = new FileStream(fsFullLocalFilePathToDownload, FileMode.CreateNew))
                        {
                            // read and write in chunks of 16 Kilo Bytes
                            int maxCount = 16 * 1000;
                            byte[] buffer = new byte[maxCount];
                            int count;
                            // Read returns 0 only at the end of the stream, so the loop copies the
                            // whole body. Write uses count rather than the 16,000-byte buffer size
                            // because the last read is usually partial.
                            while ((count = stream.Read(buffer, 0, maxCount)) > 0)
                            {
                                fstream.Write(buffer, 0, count);
                            }
                        }
                    }
                    // Closes the response after both streams are disposed, which frees the
                    // connection.
                    resp.Close();
                    s1.Stop();
                    if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                    {
                        CommonFunction.Activity_Log((PUMLogID > 0 ? "PUMLogID[" + PUMLogID.ToString() + "] " : "") + "Time taken to download the file: " + s1.Elapsed.TotalSeconds.ToString() + " seconds");
                    }

                    #endregion <<<<<
                }
                return true;
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("DownloadClass:DownloadFile ", ex.StackTrace, ex.Message + " \r\n -FileToDownload: " + fsFullLocalFilePathToDownload + " \r\n -URL: " + fsDownloadURL, CommonFunction.ErrorCase.General);
                return false;
            }
            finally
            {
                // Any exception from Release is swallowed, so the finally block never replaces the
                // return value.
                try
                {
                    moSemaphoreObject.Release();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Downloads one job's file into fsTempFolderPath, extracts it if it is .zip or .7z, and
        /// returns the path of the resulting file. Returns string.Empty when the download fails,
        /// extraction fails or anything throws. With isDownloadMissing true, the in-progress and
        /// downloaded status updates are skipped, but the error update still runs.
        /// </summary>
        public async Task<string> DownloadAndExtract(PrnGenerationMessage foPrintJob, string fsDownloadURL, string fsTempFolderPath, bool isDownloadMissing = false)
        {
            if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "]" + "  " + "****** DownloadAndExtract ****** FORCED [" + isDownloadMissing + "] " + "****** ");
            // Starts as the job's RFID path and may be normalized or replaced below; the error
            // status message also includes it.
            string lsRFIDFolder = foPrintJob.stRFIDDataLocalPath;
            string fsFileName = Path.GetFileName(fsDownloadURL);
            string fsFileNameWithoutExtension = Path.GetFileNameWithoutExtension(fsFileName);
            // Joins user ID, PRN ID, machine name and current ticks with "|" before encrypting, so
            // the key differs per call; the RFID text downloads below reuse it.
            string lsEncriptionKey = WebEncriptDecript.Encrypt(foPrintJob.UserID.ToString() + "|" + foPrintJob.PRNID.ToString() + "|" + CommonVariables.msMachineName + "|" + DateTime.Now.Ticks.ToString());
            try
            {
                if (!isDownloadMissing)
                    CommonFunction.UpdateJobStatusAPI(foPrintJob, "Download InProgress", 16);
                // The local target is the temp folder plus the URL's file name, for example
                // C:\Temp\ plus job42.zip.
                bool isSuccess = await DownloadFile(fsTempFolderPath + fsFileName, fsDownloadURL, lsEncriptionKey, foPrintJob.PUMLogID);
                if (CommonVariables.miUserType != (int)Enums.UserType.BDUserFastPrint && !string.IsNullOrEmpty(lsRFIDFolder))
                {
                    // Trimming and then appending one backslash leaves exactly one at the end, so
                    // "D:\RFID\\" becomes "D:\RFID\".
                    lsRFIDFolder = lsRFIDFolder.Trim('\\') + "\\";
                    Directory.CreateDirectory(lsRFIDFolder);
                }
                // Used only when no RFID path exists yet: a CustomRFID subfolder of the temp
                // folder.
                if (foPrintJob.IsDownloadRFIDDataToNPU && string.IsNullOrEmpty(lsRFIDFolder))
                {
                    lsRFIDFolder = fsTempFolderPath + "CustomRFID\\";
                    Directory.CreateDirectory(lsRFIDFolder);
                }
                if (isSuccess)
                {
                    if (!isDownloadMissing)
                        CommonFunction.UpdateJobStatusAPI(foPrintJob, "File Downloaded", 1);
                    // Takes the extension from the URL and lowercases it, so ".ZIP" also matches.
                    string lsExtension = Path.GetExtension(fsDownloadURL).ToLower();
                    if (lsExtension == ".7z" || lsExtension == ".zip")
                    {
                        if (ExtractFiles(fsFileName, fsTempFolderPath, lsExtension))
                        {
                            // The first file listed in the temp folder is taken as the extracted
                            // file. An empty folder makes files[0] throw, which the catch below
                            // handles; with several files, the file system's listing order decides
                            // which one is first.
                            string[] files = Directory.GetFiles(fsTempFolderPath);
                            if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                                CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "File Extracted " + files[0]);

                            // For RFID jobs outside fast print, moves the extracted file into the
                            // RFID folder and fetches a matching .txt from the rfid path of the
                            // base URL.
                            if (CommonVariables.miUserType != (int)Enums.UserType.BDUserFastPrint && foPrintJob.IsDownloadRFIDDataToNPU && !string.IsNullOrEmpty(lsRFIDFolder))
                            {
                                // Copying with overwrite and then deleting acts as a move that
                                // replaces any file of the same name.
                                File.Copy(files[0], lsRFIDFolder + Path.GetFileName(files[0]), true);
                                File.Delete(files[0]);
                                // The text file shares the archive's base name, so job42.zip gives
                                // job42.txt.
                                string lsRFIDDataFileName = fsFileNameWithoutExtension + ".txt";
                                // Without a job RFID path, the text file goes to
                                // PRNFiles\<yyyyMMdd of submission>\ under the app data path, then
                                // to the item ID folder, or to groupprint when ItemID is not
                                // positive.
                                if (string.IsNullOrEmpty(foPrintJob.stRFIDDataLocalPath))
                                {
                                    string lsPrintFilesFolderLocation = CommonVariables.msUserAppDataPath + "PRNFiles" + "\\" + foPrintJob.SubmittedOn.ToString("yyyyMMdd") + "\\";
                                    if (foPrintJob.ItemID > 0)
                                        lsPrintFilesFolderLocation += foPrintJob.ItemID.ToString() + "\\";
                                    else
                                    {
                                        lsPrintFilesFolderLocation += "groupprint" + "\\";
                                    }
                                    if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                                        CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "[stRFIDDataLocalPath]" + lsPrintFilesFolderLocation + Path.GetFileName(files[0]));
                                    // A failed RFID download is only logged; the returned path
                                    // does not change.
                                    if (await DownloadFile(lsPrintFilesFolderLocation + lsRFIDDataFileName, CommonVariables.msBaseDownloadURL + "/rfid/" + lsRFIDDataFileName, lsEncriptionKey, foPrintJob.PUMLogID))
                                    {
                                        CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "RFID Data Downloaded " + lsPrintFilesFolderLocation + lsRFIDDataFileName);
                                    }
                                    else
                                    {
                                        CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "[RFID Data Download Failed] foPrintJob: " + JsonConvert.SerializeObject(foPrintJob));
                                    }
                                }
                                else
                                {
                                    if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                                        CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "[stRFIDDataLocalPath]" + lsRFIDFolder + Path.GetFileName(files[0]));
                                    if (await DownloadFile(lsRFIDFolder + lsRFIDDataFileName, CommonVariables.msBaseDownloadURL + "/rfid/" + lsRFIDDataFileName, lsEncriptionKey, foPrintJob.PUMLogID))
                                    {
                                        CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "RFID Data Downloaded " + lsRFIDFolder + lsRFIDDataFileName);
                                    }
                                    else
                                    {
                                        CommonFunction.Activity_Log("PUMLogID[" + foPrintJob.PUMLogID.ToString() + "] " + "[RFID Data Download Failed] foPrintJob: " + JsonConvert.SerializeObject(foPrintJob));
                                    }
                                }
                                // The returned name pairs the archive's base name with the
                                // extracted file's extension, so job42.zip that yields job42.prn
                                // returns the RFID folder plus job42.prn.
                                return lsRFIDFolder + fsFileNameWithoutExtension + Path.GetExtension(files[0]);
                            }
                            return fsTempFolderPath + fsFileNameWithoutExtension + Path.GetExtension(files[0]);
                        }
                    }
                    else
                    {
                        // Non-archive files are returned as downloaded, without extraction.
                        return fsTempFolderPath + fsFileName;
                    }
                }
            }
            catch (Exception excp)
            {
                // Any exception sends status 5 with the RFID folder in the message, then logs the
                // job as JSON.
                CommonFunction.UpdateJobStatusAPI(foPrintJob, "Permission issue " + lsRFIDFolder, 5);
                CommonFunction.CreateErrorLog("PrintPrn_cls: Error DownloadAndExtract ", excp.StackTrace, excp.Message + " \r\n -foPrintJob: " + JsonConvert.SerializeObject(foPrintJob), CommonFunction.ErrorCase.General);
            }
            // Also reached when the download failed or ExtractFiles returned false.
            return string.Empty;
        }

        /// <summary>
        /// Extracts the archive at fsTargetFolderFullPath plus fsPrnFileName_zip into that same
        /// folder, deletes it and returns true, or logs and returns false if extraction throws.
        /// Only ".7z" selects 7z.exe; any other extension is read as a zip.
        /// </summary>
        public static bool ExtractFiles(string fsPrnFileName_zip, string fsTargetFolderFullPath, string fsExtension)
        {
            try
            {
                if (fsExtension == ".7z")
                {
                    // 7z.exe is expected in the application's base folder.
                    string _7zPath = AppDomain.CurrentDomain.BaseDirectory + "7z.exe";
                    ProcessStartInfo p7z = new ProcessStartInfo();
                    p7z.WindowStyle = ProcessWindowStyle.Hidden;
                    p7z.FileName = _7zPath;
                    // Builds x "<folder><archive>" "-o<folder>", quoting both paths so spaces
                    // survive; x keeps the folder structure stored in the archive.
                    p7z.Arguments = "x " + "\"" + fsTargetFolderFullPath + fsPrnFileName_zip + "\"" + " \"-o" + fsTargetFolderFullPath + "\"";

                    using (Process x = Process.Start(p7z))
                    {
                        x.WaitForExit();
                        // A nonzero exit code throws, so the outer catch returns false and the
                        // archive is not deleted.
                        if (x.ExitCode != 0)
                            throw new IOException("7z.exe exited with code " + x.ExitCode.ToString());
                    }
                }
                else
                {

                    // Resolves the target to an absolute path ending in a separator, so the prefix
                    // check below cannot match a sibling such as C:\Temp2 against C:\Temp\.
                    string lsTargetRoot = Path.GetFullPath(string.IsNullOrEmpty(fsTargetFolderFullPath) ? "." : fsTargetFolderFullPath);
                    if (!lsTargetRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        lsTargetRoot += Path.DirectorySeparatorChar;
                    using (ZipFile zip = ZipFile.Read(fsTargetFolderFullPath + fsPrnFileName_zip))
                    {
                        foreach (ZipEntry e in zip)
                        {
                            // Normalizes each entry path so ".." segments resolve before the
                            // check. An entry that lands outside the root aborts with IOException,
                            // and entries already extracted stay on disk.
                            string lsEntryFullPath = Path.GetFullPath(Path.Combine(lsTargetRoot, e.FileName));
                            if (!lsEntryFullPath.StartsWith(lsTargetRoot, StringComparison.OrdinalIgnoreCase))
                                throw new IOException("Archive entry '" + e.FileName + "' is outside the target folder.");
                            // Files of the same name are overwritten without a prompt.
                            e.Extract(fsTargetFolderFullPath, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
                //Delete existing zip file
                try
                {
                    // A failed delete is logged, but the method still returns true.
                    File.Delete(fsTargetFolderFullPath + fsPrnFileName_zip);
                }
                catch (Exception ex)
                {
                    CommonFunction.CreateErrorLog("PrintPrn_cls: Error in Deleting Zip File ", ex.StackTrace, ex.Message + " \r\n -PRNFile: " + fsPrnFileName_zip + " \r\n -FullPath: " + fsTargetFolderFullPath, CommonFunction.ErrorCase.General);
                }
                return true;
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintPrn_cls:ExtractFiles()", ex.StackTrace, ex.Message + " \r\n -PRNFile: " + fsPrnFileName_zip + " \r\n -FullPath: " + fsTargetFolderFullPath + " \r\n -Unable to Unzip", CommonFunction.ErrorCase.General);
                return false;
            }
        }

        /// <summary>
        /// Downloads a job's PRN file into fsTargetFolderFullPath and reports the outcome through
        /// status calls instead of a return value. For the URL-with-item case, or when PrnFileName
        /// starts with "http" in any case, that name is the URL and its last segment becomes the
        /// local file name. Otherwise fsDownloadURL and PrnFileName are used as given.
        /// </summary>
        public async Task DownloadFile(PrnGenerationMessage foPrintJob, string fsTargetFolderFullPath, string fsDownloadURL)
        {

            string lsFileName = foPrintJob.PrnFileName;
            if (foPrintJob.Case == (int)NPUSocket_Service.TransactionCase.PrintPRN_URL_WITH_ITEM_ID || foPrintJob.PrnFileName.ToLower().StartsWith("http"))
            {
                fsDownloadURL = foPrintJob.PrnFileName;
                lsFileName = Path.GetFileName(foPrintJob.PrnFileName);
            }

            //Remove the existing prn file
            if (System.IO.File.Exists(fsTargetFolderFullPath + lsFileName))
            {
                File.Delete(fsTargetFolderFullPath + lsFileName);
            }

            if (!System.IO.File.Exists(fsTargetFolderFullPath + lsFileName))
            {
                try
                {

                    string lsEncriptionKey = WebEncriptDecript.Encrypt(foPrintJob.UserID.ToString() + "|" + foPrintJob.PRNID.ToString() + "|" + CommonVariables.msMachineName + "|" + DateTime.Now.Ticks.ToString());
                    // The path-based overload catches its own errors, so failure normally arrives
                    // as false; the catch below covers throws outside that call, such as from key
                    // generation.
                    bool isSuccess = await DownloadFile(fsTargetFolderFullPath + lsFileName, fsDownloadURL, lsEncriptionKey, foPrintJob.PUMLogID);
                    // Failure goes to the status API and success goes to SignalR.
                    if (!isSuccess)
                        CommonFunction.UpdateJobStatusAPI(foPrintJob, "Download Failed", (int)Enums.ManualPRNUploadStatus.DownloadFailed);
                    else
                        SignalRClient.UpdateJobStatus(foPrintJob, "Job Delivered", (int)Enums.ManualPRNUploadStatus.JobDelivered);
                }
                catch (Exception excp)
                {
                    CommonFunction.CreateErrorLog("DownloadClass:DownloadFile(3)", excp.StackTrace, excp.Message + " \r\n -PRNID: " + foPrintJob.PRNID.ToString() + " \r\n -UserID: " + foPrintJob.UserID.ToString() + " \r\n -fsDownloadURL: " + fsDownloadURL + " \r\n -Download failed", CommonFunction.ErrorCase.General);
                    CommonFunction.UpdateJobStatusAPI(foPrintJob, "Download Failed", (int)Enums.ManualPRNUploadStatus.DownloadFailed);
                    // Also marks the job's grid row as failed, keyed by PUMLogID.
                    PrintPrn_cls.UpdateJobStatusInGridView(foPrintJob.PUMLogID, (int)Enums.ManualPRNUploadStatus.DownloadFailed, "Download failed", "");
                }
                finally
                {

                }
            }
        }
    }

   
}
