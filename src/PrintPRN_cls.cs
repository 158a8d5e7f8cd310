/*
 * Takes incoming print messages and, by their Case number, either opens a dashboard page in the
 * shared browser or downloads, caches and prints a label file. PrintPRN downloads and extracts the
 * file into a temporary folder, adds a row to the shared job table through AddRowInGridView,
 * copies the file into a dated PRNFiles folder and passes it to PrintFile. PrintFile sends the
 * file to a PDF printer or a raw copy command, then reports the result both to the web API and to
 * the grid. Grid changes are made under a lock on MasterForm.moPrintJobQueue.moDataTable and run
 * on the grid's thread through Invoke. IsJobAlreadyPrinted reads that same table so a job already
 * marked printed is not printed again. The public entry points log failures through
 * CommonFunction.CreateErrorLog instead of rethrowing them.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MelnoNo
{
    /// <summary>
    /// Has only static methods and no fields. All the state it reads or changes lives in
    /// CommonVariables, PrintJobQueue and MasterForm.moPrintJobQueue, so calls made from different
    /// threads meet on that shared job table.
    /// </summary>
    class PrintPrn_cls
    {
        #region Main Methods
        /// <summary>
        /// Print File
        /// PDF, Pre Palletting, Packing Slip and JDS
        /// </summary>
        /// <param name="foPrnGenerationMessage">PrnGenerationMessage Object</param>
      
        public static void PrintProcessedFiles(PrnGenerationMessage foPrnGenerationMessage)
        {
            // Acts only on cases 103, 105, 106 and 107; a message with any other Case value passes
            // through without effect.
            try
            {
                if (foPrnGenerationMessage.Case == 103)
                {
                    // Builds the page address by swapping the "/files/prnfiles/" segment of the
                    // base application URL for the page path and appending PRNID. If the base URL
                    // does not contain that segment, Replace changes nothing and only the id is
                    // appended.
                    string printURL = CommonVariables.msBaseApplicationURL.Replace("/files/prnfiles/", "/ecomDashboard/PrintJobDescriptionSlipWithProductList.aspx?Jobids=") + Convert.ToString(foPrnGenerationMessage.PRNID);
                    // Navigate only starts loading the page, so this method returns without
                    // waiting for it.
                    PrintJobQueue.moWebBrowser.Navigate(printURL);
                }
                else if (foPrnGenerationMessage.Case == 105)
                {
                    // Works like case 103 but opens the packing slip page with IsDirectPrint=true
                    // and passes PRNID as the slip id.
                    string printURL = CommonVariables.msBaseApplicationURL.Replace("/files/prnfiles/", "/ecomDashboard/ViewGroupPackingSlip.aspx?IsDirectPrint=true&PackingSlipHtmlID=") + Convert.ToString(foPrnGenerationMessage.PRNID);
                    PrintJobQueue.moWebBrowser.Navigate(printURL);
                }
                else if (foPrnGenerationMessage.Case == 106)
                {
                    // Duplicate guard: if the grid row's status text already contains "printed",
                    // the job is only logged.
                    if (!IsJobAlreadyPrinted(foPrnGenerationMessage.PUMLogID))
                    {
                        // The relative path is split so the retry branch can rebuild the download
                        // address. For example "dir\123\label.prn" gives
                        // ["dir","123","label.prn"]: segment 1 is the item id and segment 2 the
                        // file name.
                        string[] urlArray = foPrnGenerationMessage.PrintFilePath.Split('\\');

                        foPrnGenerationMessage.PrnFileName = Path.GetFileName(foPrnGenerationMessage.PrintFilePath);

                        // The cache folder is the directory part of the relative path placed under
                        // PRNFiles, so "dir\123\label.prn" maps to ...PRNFiles\dir\123.
                        string fsPrintFilesFolderLocation = Path.GetDirectoryName(CommonVariables.msUserAppDataPath + "PRNFiles\\" + foPrnGenerationMessage.PrintFilePath) ;
                        // PrintFilePath is cut down to the bare file name because PrintFile, for
                        // case 106, joins the folder with PrintFilePath.
                        foPrnGenerationMessage.PrintFilePath = foPrnGenerationMessage.PrnFileName;
                        string printFilePath = fsPrintFilesFolderLocation+ "\\" + foPrnGenerationMessage.PrnFileName;
                        if (!File.Exists(printFilePath))
                        {
                            // Retry file download
                            if (urlArray.Length >= 3)
                            {

                                int itemid = 0;
                                // A non-numeric segment leaves itemid at 0, so the message keeps
                                // its old ItemID. The URL below still uses the raw segment text.
                                int.TryParse(urlArray[1], out itemid);
                                if (itemid > 0) foPrnGenerationMessage.ItemID = itemid;
                                // For the example above this gives the base download URL +
                                // "123/label.zip".
                                string url = CommonVariables.msBaseDownloadURL + urlArray[1] + "/" + Path.GetFileNameWithoutExtension(urlArray[2]) + ".zip";

                                CommonFunction.Activity_Log("[" + foPrnGenerationMessage.PUMLogID.ToString() +"] Case 106: Retry Download(72) " + url);
                                // Each call gets its own temporary folder, named by a GUID in "N"
                                // format (32 hex digits with no hyphens), so parallel downloads
                                // cannot overwrite each other.
                                string suTempPath = CommonVariables.msUserAppDataPath + "Temp\\" + Guid.NewGuid().ToString("N") + "\\";
								// .Result blocks this thread until the download and extraction
								// finish. A null or empty path is treated as failure just below.
								printFilePath = CommonVariables.downloadClass.DownloadAndExtract(foPrnGenerationMessage, url, suTempPath , true).Result;
                                if (string.IsNullOrEmpty(printFilePath))
                                {
                                    // The failure is reported to the API first and then to the
                                    // grid, and nothing is printed.
                                    CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Download Failed", (int)Enums.ManualPRNUploadStatus.DownloadFailed);
                                    UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, (int)Enums.ManualPRNUploadStatus.DownloadFailed, "Download failed");
                                    return;
                                }
                                // The file is printed straight from the extraction folder; only
                                // afterwards is it copied into the cache folder, so a later
                                // reprint finds it locally.
                                PrintFile(foPrnGenerationMessage, Path.GetDirectoryName(printFilePath) + "\\");

                                Directory.CreateDirectory(fsPrintFilesFolderLocation);
                                File.Copy(printFilePath, fsPrintFilesFolderLocation + "\\" + foPrnGenerationMessage.PrnFileName);
                            }
                            else
                            {
                                // With fewer than three path segments there is nothing to rebuild
                                // a URL from. The job is only logged, and neither its status nor
                                // the grid changes.
                                CommonFunction.Activity_Log("[" + foPrnGenerationMessage.PUMLogID.ToString() + "] Case 106: Print File Not found(" + urlArray.Length.ToString() + ") " + fsPrintFilesFolderLocation + "\\" + foPrnGenerationMessage.PrnFileName);
                            }
                        }
                        else
                        {
                            // The folder is passed with a trailing backslash because PrintFile
                            // appends the file name to it directly.
                            PrintFile(foPrnGenerationMessage, fsPrintFilesFolderLocation + "\\");
                        }
                    }
                    else
                    {
                        CommonFunction.Activity_Log("[" + foPrnGenerationMessage.PUMLogID.ToString() + "] Case 106: Duplicate Print Detected " + foPrnGenerationMessage.PrintFilePath);
                    }
                }
                else if (foPrnGenerationMessage.Case == 107)
                {
                    // Case 107 uses the same duplicate guard, then runs PrintPRN on the calling
                    // thread.
                    if (!IsJobAlreadyPrinted(foPrnGenerationMessage.PUMLogID))
                    {
                        PrintPRN(foPrnGenerationMessage);
                    }
                    else
                    {
                        CommonFunction.Activity_Log("[" + foPrnGenerationMessage.PUMLogID.ToString() + "] Case 107: Duplicate Print Detected " + foPrnGenerationMessage.PrintFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the dispatch, including an exception that .Result rethrows from
                // the download, is logged here and the message is dropped.
                CommonFunction.CreateErrorLog("PrintPrn_cls:ProcessPrintReadyFile()", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
            }
        }

        /// <summary>
        /// Process Print Ready File
        /// </summary>
        /// <param name="prnGenerationMessage">PrnGenerationMessage Object</param>
        public static void ProcessPrintReadyFile(PrnGenerationMessage prnGenerationMessage)
        {
           
            // Cases 101, PrintPRN_URL_WITH_ITEM_ID and 107 go through the full download-and-print
            // path. Case 108 opens a page, case 106 prints from the cache or downloads again, and
            // any other case does nothing.
            try
            {
                if ((prnGenerationMessage.Case == 101) || (prnGenerationMessage.Case == (int)NPUSocket_Service.TransactionCase.PrintPRN_URL_WITH_ITEM_ID) || (prnGenerationMessage.Case == 107))
                {
                    // With ChunkDownload on, PrintPRN runs on the caller's thread. Otherwise it
                    // runs on a background thread, so the caller returns at once and the thread
                    // does not keep the process alive at exit. Exceptions on that thread are not
                    // seen by the catch below.
                    if (CommonVariables.moNPUSettings.userSettings.ChunkDownload)
                    {
                        PrintPRN(prnGenerationMessage);
                    }
                    else
                    {
                        System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(PrintPRN));
                        t.IsBackground = true;
                        t.Start(prnGenerationMessage);
                    }
                }
                else if (prnGenerationMessage.Case == 108)
                {
                    // For case 108, PrnFileName holds the full address to open, not a file name.
                    PrintJobQueue.moWebBrowser.Navigate(prnGenerationMessage.PrnFileName);                      
                }
                else if (prnGenerationMessage.Case == 106)
                {
                    if (!IsJobAlreadyPrinted(prnGenerationMessage.PUMLogID))
                    {
                        // Setting IsAutoPrinting makes PrintFile take its printing branch even
                        // when the AutoPrint setting is off.
                        prnGenerationMessage.IsAutoPrinting = true;

                        // Cache layout is PRNFiles\<SubmittedOn as yyyyMMdd>\ followed by the item
                        // id or "groupprint". The download URL mirrors it with a .zip name. For
                        // example ItemID 123 and "label.prn" give the folder ...\123\ and the URL
                        // base + "123/label.zip".
                        string fsPrintFilesFolderLocation = CommonVariables.msUserAppDataPath + "PRNFiles\\" + prnGenerationMessage.SubmittedOn.ToString("yyyyMMdd") + "\\";
                        // For case 106, PrintFile reads the file name from PrintFilePath, so it is
                        // set here before any PrintFile call.
                        prnGenerationMessage.PrintFilePath = prnGenerationMessage.PrnFileName;
                        string url = CommonVariables.msBaseDownloadURL;
                        if (prnGenerationMessage.ItemID > 0)
                        {
                            fsPrintFilesFolderLocation = fsPrintFilesFolderLocation + prnGenerationMessage.ItemID.ToString() + "\\";
                            url = url + prnGenerationMessage.ItemID.ToString() + "/" + Path.GetFileNameWithoutExtension(prnGenerationMessage.PrnFileName) + ".zip";
                        }
                        else
                        {
                            fsPrintFilesFolderLocation = fsPrintFilesFolderLocation + "groupprint\\";
                            url = url + "groupprint/" + Path.GetFileNameWithoutExtension(prnGenerationMessage.PrnFileName) + ".zip";
                        }
                        string printFilePath = fsPrintFilesFolderLocation + "\\" + prnGenerationMessage.PrnFileName;
                        if (!File.Exists(printFilePath))
                        {
                            // Retry file download
                            CommonFunction.Activity_Log("["+ prnGenerationMessage.PUMLogID.ToString() +"] Case 106: Retry Download(169) " + url);
                            string suTempPath = CommonVariables.msUserAppDataPath + "Temp\\" + Guid.NewGuid().ToString("N") + "\\";
							// Blocks until the download and extraction finish. The extracted file
							// is printed from the temporary folder and then cached for later
							// reprints.
							printFilePath = CommonVariables.downloadClass.DownloadAndExtract(prnGenerationMessage, url, suTempPath, true).Result;
                            PrintFile(prnGenerationMessage, Path.GetDirectoryName(printFilePath) + "\\");

                            Directory.CreateDirectory(fsPrintFilesFolderLocation);
                            File.Copy(printFilePath, fsPrintFilesFolderLocation + prnGenerationMessage.PrnFileName);
                        }
                        else
                        {
                            // The cached copy exists, so it is printed without downloading.
                            PrintFile(prnGenerationMessage, fsPrintFilesFolderLocation);
                        }
                    }
                    else
                    {
                        CommonFunction.Activity_Log("[" + prnGenerationMessage.PUMLogID.ToString() + "] Case 106: Duplicate Print Detected " + prnGenerationMessage.PrintFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // The whole message is serialized into the log so the failing job can be
                // identified.
                CommonFunction.CreateErrorLog("PrintPrn_cls:ProcessPrintReadyFile()", ex.StackTrace, ex.Message + Environment.NewLine + " prnGenerationMessage: " + JsonConvert.SerializeObject(prnGenerationMessage), CommonFunction.ErrorCase.General);
            }
        }

        /// <summary>
        /// Update Job Status in Grid
        /// </summary>
        /// <param name="fiPUMLogID">Job Log ID</param>
        /// <param name="fiStatus">Status</param>
        /// <param name="fsStatus">Status Text</param>
        /// <param name="fsPrinterName">Printer Name</param>
        public static void UpdateJobStatusInGridView(int fiPUMLogID, int fiStatus, string fsStatus , string fsPrinterName = "")
        {
            // Ids of zero or below are ignored. When HoldPrintedItem is off, statuses 15, 14, 3
            // and 4 remove the row instead of updating it. Otherwise the status code, status text
            // and LastUpdate change, and the printer changes only when a name is given.
            try
            {
                if (fiPUMLogID > 0)
                {
                    if (!CommonVariables.moNPUSettings.userSettings.HoldPrintedItem)
                    {
                        if (fiStatus == 15 || fiStatus == 14 || fiStatus == 3 || fiStatus == 4)
                        {
                            RemovePrintQueueRow(fiPUMLogID);
                            return;
                        }
                    }
                    // The lock keeps this in step with the other writers in this class. Invoke
                    // runs the change synchronously on the thread that owns dataGridView1.
                    lock (MasterForm.moPrintJobQueue.moDataTable)
                    {
                        MasterForm.moPrintJobQueue.dataGridView1.Invoke(new Action(() =>
                        {
                            // The filter is built from an integer, so no quoting is needed. If
                            // rows share an id, only the first one is updated.
                            DataRow dr = MasterForm.moPrintJobQueue.moDataTable.Select("PUMLogID = " + fiPUMLogID.ToString()).FirstOrDefault();
                            if (dr != null)
                            {
                                dr["inStatus"] = fiStatus;
                                dr["Status"] = fsStatus;
                                dr["LastUpdate"] = DateTime.Now;
                                if (!string.IsNullOrEmpty(fsPrinterName))
                                    dr["Printer"] = fsPrinterName;
                            }
                        }));
                    }
                }

            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintPRN_cls:UpdateJobStatusInGridView", ex.StackTrace, ex.Message + Environment.NewLine + " fiPUMLogID:" + fiPUMLogID.ToString() + Environment.NewLine + " fiStatus:" + fiStatus.ToString() + Environment.NewLine + " fsStatus:" + fsStatus, CommonFunction.ErrorCase.General);
            }
            
        }

        /// <summary>
        /// Remove the Row From Grid View
        /// </summary>
        /// <param name="fiPUMLogID"></param>
        public static async void RemovePrintQueueRow(int fiPUMLogID)
        {
            // Being async void, callers cannot await or observe this method. It acts only when
            // PrintJobQueue.msDate equals today's date in yyyyMMdd form; otherwise neither the row
            // nor the server is touched.
            if (fiPUMLogID > 0)
            {
                if (PrintJobQueue.msDate == DateTime.Today.ToString("yyyyMMdd"))
                {

                    try
                    {
                        // Builds a request such as { "PUMLogIDs":"123", "UserID":7}, where the ids
                        // form one quoted, comma-separated string. If no row matched, PUMLogIDs is
                        // an empty string and the server is still called.
                        StringBuilder lsJSONRequest = new StringBuilder();
                        lsJSONRequest.Append("{ \"PUMLogIDs\":\"");
                        lock (MasterForm.moPrintJobQueue.moDataTable)
                        {
                            MasterForm.moPrintJobQueue.dataGridView1.Invoke(new Action(() =>
                            {
                                DataRow dr = MasterForm.moPrintJobQueue.moDataTable.Select("PUMLogID = " + fiPUMLogID.ToString()).FirstOrDefault();

                                if (dr != null)
                                {
                                    // DataRow.Delete drops a row still in Added state outright and
                                    // marks any other row as Deleted.
                                    dr.Delete();
                                    lsJSONRequest.Append(fiPUMLogID.ToString() + ",");
                                }
                            }));
                        }
                        // Removes the trailing comma left by the append above. When no row was
                        // found the last character is a quote, so nothing is trimmed.
                        if (lsJSONRequest[lsJSONRequest.Length - 1] == ',')
                            lsJSONRequest.Length--;
                        lsJSONRequest.Append("\", \"UserID\":" + CommonVariables.miUserID.ToString());
                        lsJSONRequest.Append("}");

                        // The local row is already gone before the server call, and a failed call
                        // is only logged; the row is not put back.
                        await WebAPICall.WebAPIMethod_V2("deletejobs", lsJSONRequest.ToString(), CommonVariables.miUserID, fiPUMLogID);

                    }
                    catch (Exception ex)
                    {
                        CommonFunction.CreateErrorLog("PrintPRN_cls:RemovePrintQueueRow", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
                    }
                }

            }
        }

        #endregion

        #region Helpers Methods


        /// <summary>
        /// Is Job already printed
        /// </summary>
        /// <param name="fiPUMLogId"></param>
        /// <returns></returns>
        private static bool IsJobAlreadyPrinted(int fiPUMLogId)
        {
            // Reads the table without the lock or Invoke. The match ignores case and looks for a
            // substring, so "Printed From Web" and "Printed From Handheld" also count. A missing
            // row or an error returns false, which lets the job print.
            try
            {
                DataRow dr = MasterForm.moPrintJobQueue.moDataTable.Select("PUMLogID = " + fiPUMLogId.ToString()).FirstOrDefault();
                if (dr != null)
                {
                    if (Convert.ToString(dr["Status"]).ToLower().Contains("printed"))
                    {
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintPRN_cls:CheckJobPrintStatus", ex.StackTrace, ex.Message + " fiPUMLogId: " + fiPUMLogId.ToString(), CommonFunction.ErrorCase.General);
            }
            return false;
        }

        /// <summary>
        /// Add Row in the Grid View
        /// </summary>
        /// <param name="foPrnGenerationMessage">PrnGenerationMessage</param>
        /// <param name="fsPrintFilePath">Local Print File Path</param>
        /// <param name="fsPrintFileSize">Local FIle Size</param>
        /// <returns>Row Position in the Grid View</returns>
        private static int AddRowInGridView(PrnGenerationMessage foPrnGenerationMessage, string fsPrintFilePath,string fsPrintFileSize)
        {
            // Returns the grid index of the last row after adding, or 0 when a matching row
            // already exists or an error occurs.
            int rowCount = 0;

            try
            {

                // For RFID jobs the PrintFile column points at a .prn in the RFID folder. Trim
                // removes backslashes at both ends, so "C:\rfid\" with "tag.zip" gives
                // "C:\rfid\tag.prn".
                if (CommonVariables.miUserType != (int)Enums.UserType.BDUserFastPrint && foPrnGenerationMessage.IsDownloadRFIDDataToNPU && !string.IsNullOrEmpty(foPrnGenerationMessage.stRFIDDataLocalPath))
                {
                    fsPrintFilePath = foPrnGenerationMessage.stRFIDDataLocalPath.Trim('\\') + "\\" + Path.GetFileNameWithoutExtension(foPrnGenerationMessage.PrnFileName) + ".prn";
                }
                DateTime lsCurrentDateTime = DateTime.Now;
                string jobID = foPrnGenerationMessage.PRNID.ToString();
                // Sample jobs get an "S" prefix: ParentPRNID 99 uses the job's own PRNID, and
                // other sample labels use the parent. For example PRNID 500 with ParentPRNID 42
                // gives "S42", and with ParentPRNID 99 gives "S500".
                if (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.Sample_Label || foPrnGenerationMessage.ParentPRNID == 99)
                {
                    if (foPrnGenerationMessage.ParentPRNID == 99)
                        jobID = "S" + jobID;
                    else
                        jobID = "S" + foPrnGenerationMessage.ParentPRNID.ToString();
                }
                // A positive PUMLogID matches on its own; id 0 rows match on the same PrintFile.
                // Single quotes are doubled to fit DataTable filter syntax.
                DataRow[] rowData =null ;
                if (foPrnGenerationMessage.PUMLogID > 0)
                    rowData = MasterForm.moPrintJobQueue.moDataTable.Select("PUMLogID = " + foPrnGenerationMessage.PUMLogID.ToString());
                else
                    rowData = MasterForm.moPrintJobQueue.moDataTable.Select("PUMLogID = 0 AND PrintFile = '" + (fsPrintFilePath ?? string.Empty).Replace("'", "''") + "'");

                // An existing row is left unchanged, so a repeated message does not add a second
                // row.
                if (rowData.Count() == 0)
                {
                  
                    lock (MasterForm.moPrintJobQueue.moDataTable)
                    {
                        MasterForm.moPrintJobQueue.dataGridView1.Invoke(new Action(() =>
                        {
                           
                                // Rows.Add is positional, so these values must keep the table's
                                // column order. Jobs with an id start as "Download in Progress"
                                // (16). Id 0 jobs are added only when HoldPrintedItem is on, and
                                // then go straight in as "Printed" (3). An undefined PRNType makes
                                // Enum.GetName return null, and the resulting error is logged,
                                // returning 0.
                                if (foPrnGenerationMessage.PUMLogID > 0)
                                {
                                    MasterForm.moPrintJobQueue.moDataTable.Rows.Add("",
                                               foPrnGenerationMessage.PUMLogID,
                                               jobID,
                                               fsPrintFilePath,
                                               foPrnGenerationMessage.SubmittedOn,
                                               lsCurrentDateTime,
                                               foPrnGenerationMessage.PrinterName,
                                               foPrnGenerationMessage.BaseMaterial,
                                               foPrnGenerationMessage.ODID,
                                               foPrnGenerationMessage.QuarevikSO,
                                               foPrnGenerationMessage.QuarevikPO,
                                               foPrnGenerationMessage.stItemId,
                                               foPrnGenerationMessage.VariableSize_PO,
                                               foPrnGenerationMessage.Color,
                                               Enum.GetName(typeof(CommonFunction.PRNType), foPrnGenerationMessage.PRNType).Replace("_", " "),
                                               foPrnGenerationMessage.PRNType,
                                               "Download in Progress",
                                               16,
                                               foPrnGenerationMessage.ItemID,
                                               foPrnGenerationMessage.ProductionMethod,
                                               foPrnGenerationMessage.PrintQty,
                                               foPrnGenerationMessage.IsAllowRePrint,
                                               foPrnGenerationMessage.ParentPRNID,
                                               foPrnGenerationMessage.PRNID,
                                               lsCurrentDateTime,
                                               fsPrintFileSize,
                                               foPrnGenerationMessage.IsDownloadRFIDDataToNPU, foPrnGenerationMessage.stRFIDDataLocalPath);
                                }
                                else if (CommonVariables.moNPUSettings.userSettings.HoldPrintedItem)
                                {
                                    MasterForm.moPrintJobQueue.moDataTable.Rows.Add("", foPrnGenerationMessage.PUMLogID,
                                               "",
                                               fsPrintFilePath, 
                                               foPrnGenerationMessage.SubmittedOn, 
                                               lsCurrentDateTime, 
                                               foPrnGenerationMessage.PrinterName, 
                                               foPrnGenerationMessage.BaseMaterial, 
                                               foPrnGenerationMessage.ODID, 
                                               foPrnGenerationMessage.QuarevikSO, 
                                               foPrnGenerationMessage.QuarevikPO,
                                               foPrnGenerationMessage.stItemId, 
                                               foPrnGenerationMessage.VariableSize_PO, 
                                               foPrnGenerationMessage.Color, 
                                               Enum.GetName(typeof(CommonFunction.PRNType), foPrnGenerationMessage.PRNType).Replace("_", " "), 
                                               foPrnGenerationMessage.PRNType, 
                                               "Printed", 
                                               3,
                                               foPrnGenerationMessage.ItemID,
                                               foPrnGenerationMessage.ProductionMethod,
                                               foPrnGenerationMessage.PrintQty, 
                                               foPrnGenerationMessage.IsAllowRePrint, 
                                               foPrnGenerationMessage.ParentPRNID, 
                                               foPrnGenerationMessage.PRNID,
                                               lsCurrentDateTime,
                                               fsPrintFileSize,
                                               foPrnGenerationMessage.IsDownloadRFIDDataToNPU, foPrnGenerationMessage.stRFIDDataLocalPath);
                                }
                                // Even row indexes are white and odd ones AppWorkspace, which
                                // gives alternating stripes.
                                rowCount = MasterForm.moPrintJobQueue.dataGridView1.RowCount - 1;

                                if (rowCount == 0 || rowCount % 2 == 0)
                                    MasterForm.moPrintJobQueue.dataGridView1.Rows[rowCount].DefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#FFFFFF");
                                else
                                    MasterForm.moPrintJobQueue.dataGridView1.Rows[rowCount].DefaultCellStyle.BackColor = System.Drawing.SystemColors.AppWorkspace;
                        }));
                        // Runs after every add attempt, still inside the lock.
                        MasterForm.moPrintJobQueue.RemoveNoRecords();
                    }
                }
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintPRN_cls:AddRowInGridView", ex.StackTrace,
                    ex.Message + " \r\n foPrintJob: " + JsonConvert.SerializeObject(foPrnGenerationMessage), CommonFunction.ErrorCase.General);
                rowCount = 0;
            }
            return rowCount;
        }

        /// <summary>
        /// Print PRN
        /// </summary>
        /// <param name="foObject">PrnGenerationMessage Object</param>
        private static void PrintPRN(object foObject)
        {
            // The parameter is object so this method can serve as a ParameterizedThreadStart.
            PrnGenerationMessage prnGenerationMessage = (PrnGenerationMessage)foObject;
            string url = string.Empty;
            string suPrnFileName = string.Empty;
            // A per-call GUID folder keeps parallel downloads apart; it is deleted only after the
            // copy and print steps succeed.
            string suTempPath = CommonVariables.msUserAppDataPath + "Temp\\" + Guid.NewGuid().ToString("N") + "\\";
            Directory.CreateDirectory(suTempPath);
            // A name starting with "http" (any case) is used as the URL itself. Otherwise the base
            // URL gets the item id or "groupprint/" followed by the name, so ItemID 123 and
            // "a.zip" give base + "123/a.zip".
            if (prnGenerationMessage.ItemID > 0)
            {
                if (prnGenerationMessage.PrnFileName.ToLower().StartsWith("http"))
                    url = prnGenerationMessage.PrnFileName;
                else
                    url = CommonVariables.msBaseDownloadURL + prnGenerationMessage.ItemID.ToString() + "/" + prnGenerationMessage.PrnFileName;
            }
            else
            {
                if (prnGenerationMessage.PrnFileName.ToLower().StartsWith("http"))
                    url = prnGenerationMessage.PrnFileName;
                else
                    url = CommonVariables.msBaseDownloadURL + "groupprint/" + prnGenerationMessage.PrnFileName;
            }

            // .Result blocks this thread until the file has been downloaded and extracted.
            string su_printFullPath = CommonVariables.downloadClass.DownloadAndExtract(prnGenerationMessage, url, suTempPath, false).Result;

            if (!string.IsNullOrEmpty(su_printFullPath))
            {
                FileInfo fiTemp = new FileInfo(su_printFullPath);
                if (fiTemp.Exists)
                {
                    // The extracted file's extension replaces the original one, so "a.zip" that
                    // extracts to a .prn becomes "a.prn". The value placed in the grid's PrintFile
                    // column depends on the source: the full URL for http names, "123\a.prn" for
                    // item jobs, or "groupprint\a.prn" otherwise.
                    string suExtension = Path.GetExtension(su_printFullPath).ToLower();
                    suPrnFileName = Path.GetFileNameWithoutExtension(prnGenerationMessage.PrnFileName) + suExtension;
                    string fsPrintFilesFolderLocation = CommonVariables.msUserAppDataPath + "PRNFiles\\" + prnGenerationMessage.SubmittedOn.ToString("yyyyMMdd") + "\\";
                    if (prnGenerationMessage.PrnFileName.ToLower().StartsWith("http"))
                    {
                        fsPrintFilesFolderLocation = fsPrintFilesFolderLocation + "groupprint\\" ;
                        suPrnFileName = prnGenerationMessage.PrnFileName;
                    }
                    else if (prnGenerationMessage.ItemID > 0)
                    {
                        suPrnFileName = prnGenerationMessage.ItemID.ToString() + "\\" + suPrnFileName;
                        fsPrintFilesFolderLocation = fsPrintFilesFolderLocation + prnGenerationMessage.ItemID.ToString() + "\\" ;
                    }
                    else
                    {
                        fsPrintFilesFolderLocation = fsPrintFilesFolderLocation + "groupprint\\";
                        suPrnFileName = "groupprint\\" + suPrnFileName;
                    }
                    string suFileSize = string.Empty;
                    // The thresholds are strict, so exactly 1,048,576 bytes shows as "1024.00 KB"
                    // while 5,242,880 bytes shows as "5.00 MB".
                    if (fiTemp.Length > 1024 * 1024 * 1024)
                        suFileSize = (fiTemp.Length / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB";
                    else if (fiTemp.Length > 1024 * 1024)
                        suFileSize = (fiTemp.Length / (1024.0 * 1024.0)).ToString("0.00") + " MB";
                    else
                        suFileSize = (fiTemp.Length / (1024.0)).ToString("0.00") + " KB";
                    CommonFunction.Activity_Log("PUMLogID[" + prnGenerationMessage.PUMLogID.ToString() + "] " + fiTemp.FullName + " File Size: " + suFileSize);

                    // Later copying and PrintFile use this rewritten name. For an http name, only
                    // the last segment of the address is kept.
                    prnGenerationMessage.PrnFileName = Path.GetFileNameWithoutExtension(prnGenerationMessage.PrnFileName) + suExtension;
                    // The row is added before the copy, so it shows "Download in Progress" until a
                    // later status update.
                    int piRowPostion = AddRowInGridView(prnGenerationMessage, suPrnFileName , suFileSize);
                    CommonFunction.Activity_Log("PUMLogID[" + prnGenerationMessage.PUMLogID.ToString() + "] PrintPRN >> ["+ piRowPostion.ToString() +"] File: " + fsPrintFilesFolderLocation + prnGenerationMessage.PrnFileName);

                    try
                    {                        
                        CommonFunction.CreateDirectory(fsPrintFilesFolderLocation , false);
                        // RFID jobs are copied only when no local RFID path is set. They are
                        // marked Ready To Print (2) but are not sent to PrintFile here.
                        if (CommonVariables.miUserType != (int)Enums.UserType.BDUserFastPrint && prnGenerationMessage.IsDownloadRFIDDataToNPU)
                        {
                            if (string.IsNullOrEmpty(prnGenerationMessage.stRFIDDataLocalPath))
                            {
                                File.Copy(su_printFullPath, fsPrintFilesFolderLocation + Path.GetFileName(prnGenerationMessage.PrnFileName), true);
                            }
                            CommonFunction.UpdateJobStatusAPI(prnGenerationMessage, "Ready To Print", 2);

                            UpdateJobStatusInGridView(prnGenerationMessage.PUMLogID, 2, "Ready To Print");
                            CommonFunction.Activity_Log("PUMLogID[" + prnGenerationMessage.PUMLogID.ToString() + "] Ready To Print");

                        }
                        else
                        {
                            // This branch overwrites any older copy and then prints. PrintFile
                            // sets Ready To Print itself, except for case 106.
                            Directory.CreateDirectory(fsPrintFilesFolderLocation);
                            File.Copy(su_printFullPath, fsPrintFilesFolderLocation + Path.GetFileName(prnGenerationMessage.PrnFileName), true);
                            CommonFunction.Activity_Log("PUMLogID[" + prnGenerationMessage.PUMLogID.ToString() + "] Ready To Print");
                            PrintFile(prnGenerationMessage, fsPrintFilesFolderLocation);
                        }
                        //File Deletion
                        try
                        {
                                
                            // Cleanup is best effort, and a failure is ignored. After an exception
                            // above, or on the download failure paths, the temporary folder is
                            // left in place.
                            Directory.Delete(suTempPath, true);

                        }
                        catch
                        {
                           
                        }
                    }
                    catch (System.Threading.ThreadAbortException exAbort)
                    {
                        // ResetAbort cancels the pending abort, so the thread continues after this
                        // catch instead of ending.
                        System.Threading.Thread.ResetAbort();

                        CommonFunction.CreateErrorLog("PrintPRN_cls:PrintPRN - Thread abort exception", exAbort.StackTrace, exAbort.Message + " \r\n prnGenerationMessage: " + JsonConvert.SerializeObject(prnGenerationMessage), CommonFunction.ErrorCase.General);
                    }
                    catch (Exception ex)
                    {

                        CommonFunction.CreateErrorLog("PrintPRN_cls:PrintPRN", ex.StackTrace, ex.Message + " \r\n prnGenerationMessage: " + JsonConvert.SerializeObject(prnGenerationMessage), CommonFunction.ErrorCase.General);
                    }
                }
                else
                {
                    // The extracted path was returned but the file is missing; this is reported
                    // the same way as an empty download result.
                    CommonFunction.Activity_Log("PUMLogID[" + prnGenerationMessage.PUMLogID.ToString() + "] Download Failed " + su_printFullPath);
                    UpdateJobStatusInGridView(prnGenerationMessage.PUMLogID, (int)Enums.ManualPRNUploadStatus.DownloadFailed, "Download failed");
                    CommonFunction.UpdateJobStatusAPI(prnGenerationMessage, "Download Failed", (int)Enums.ManualPRNUploadStatus.DownloadFailed);
                }
            }
            else
            {
                CommonFunction.Activity_Log("PUMLogID[" + prnGenerationMessage.PUMLogID.ToString() + "] Download Failed " + su_printFullPath);
                UpdateJobStatusInGridView(prnGenerationMessage.PUMLogID, (int)Enums.ManualPRNUploadStatus.DownloadFailed, "Download failed");
                CommonFunction.UpdateJobStatusAPI(prnGenerationMessage, "Download Failed", (int)Enums.ManualPRNUploadStatus.DownloadFailed);
            }

        }

        /// <summary>
        /// Prints only when AutoPrint is on, or the type is Care_Label, Hang_Tag, Sticker or
        /// Woven_Label, or for case 106, or when IsAutoPrinting is set. Otherwise a job other than
        /// case 106 is left at Ready To Print. PDF types and case 107 go to PdfPrintLib; the rest
        /// are sent raw with a copy command.
        /// </summary>
        protected static void PrintFile(PrnGenerationMessage foPrnGenerationMessage , string fsPrintFilesFolderLocation)
        {
            bool flgIsPrinted = false;
            try
            {
                if (foPrnGenerationMessage.Case != 106)
                {
                    // Case 106 skips this step and keeps its current status until the print result
                    // is known.
                    CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Ready To Print", 2); // Update the web as Ready to print
                    UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 2, "Ready To Print");
                }
                if ((CommonVariables.moNPUSettings.userSettings.AutoPrint) ||
                    (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.Care_Label) ||
                    (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.Hang_Tag) ||
                    (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.Sticker) ||
                    (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.Woven_Label) ||
                    (foPrnGenerationMessage.Case == 106) ||
                    Convert.ToBoolean(foPrnGenerationMessage.IsAutoPrinting))
                {
                    // An incoming Status of 3 or 4 is only logged as a reprint; the status is not
                    // changed.
                    if (foPrnGenerationMessage.Status != 3 && foPrnGenerationMessage.Status != 4)
                    {
                        if ((foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.PDF) ||
                            (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.PDF_Ticket) ||
                            (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.PDF_Label) ||
                            (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.PDF_Report) ||
                            (foPrnGenerationMessage.Case == 107))
                        {
                            flgIsPrinted = PdfPrintLib.PrintPDF(foPrnGenerationMessage, fsPrintFilesFolderLocation, true, 1);
                        }
                        else if (foPrnGenerationMessage.Case == 106)
                        {
                            // For case 106 the file name comes from PrintFilePath, which the
                            // callers have already cut down to the bare name.
                            string lsPrintFile = fsPrintFilesFolderLocation + foPrnGenerationMessage.PrintFilePath;
                            // Both values are checked before they go inside double quotes in the
                            // shell command. If either is rejected, flgIsPrinted stays false and
                            // the job is reported as Failed To Print (27).
                            if (IsQuotableArgument(lsPrintFile) && IsQuotableArgument(foPrnGenerationMessage.PrinterName))
                            {
                                // A binary copy sends the file unchanged to the printer name used
                                // as the destination, for example copy /B "<folder>a.prn"
                                // "<printer>".
                                string lsCmdSt = "copy /B \"" + lsPrintFile + "\" \"" + foPrnGenerationMessage.PrinterName + "\"";
                                flgIsPrinted = PrintPRNClass.PrintPRNFile(foPrnGenerationMessage.PRNID, foPrnGenerationMessage.PUMLogID, foPrnGenerationMessage.UserID, lsCmdSt, foPrnGenerationMessage.PrinterName);
                            }
                            else
                            {
                                CommonFunction.Activity_Log("PUMLogID[" + foPrnGenerationMessage.PUMLogID.ToString() + "] Invalid print file or printer name");
                            }
                            
                        }
                        else
                        {
                         
                            // The whole name is lowercased before ".zip" is swapped for ".prn", so
                            // "Label.ZIP" becomes "label.prn".
                            string lsPrintFile = fsPrintFilesFolderLocation + foPrnGenerationMessage.PrnFileName.ToLower().Replace(".zip", ".prn");
                            if (IsQuotableArgument(lsPrintFile) && IsQuotableArgument(foPrnGenerationMessage.PrinterName))
                            {
                                string lsCmdSt = "copy /B \"" + lsPrintFile + "\" \"" + foPrnGenerationMessage.PrinterName + "\"";
                                flgIsPrinted = PrintPRNClass.PrintPRNFile(foPrnGenerationMessage.PRNID, foPrnGenerationMessage.PUMLogID, foPrnGenerationMessage.UserID, lsCmdSt, foPrnGenerationMessage.PrinterName);
                            }
                            else
                            {
                                CommonFunction.Activity_Log("PUMLogID[" + foPrnGenerationMessage.PUMLogID.ToString() + "] Invalid print file or printer name");
                            }
                        }
                        // Success gives 14 ("Printed From Handheld") or 15 ("Printed From Web")
                        // for case 106, and 3 ("Printed") otherwise. Each of these removes the
                        // grid row unless HoldPrintedItem is on.
                        if (flgIsPrinted)
                        {
                           
                            if (foPrnGenerationMessage.Case == 106)
                            {
                                if (foPrnGenerationMessage.PRNType == (int)CommonFunction.PRNType.Handheld_Label)
                                {
                                    CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Printed From Handheld", 14);
                                    UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 14, "Printed From Handheld", foPrnGenerationMessage.PrinterName);
                                }
                                else
                                {
                                    CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Printed From Web", 15);
                                    UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 15, "Printed From Web", foPrnGenerationMessage.PrinterName);
                                }
                            }
                            else
                            {
                                CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Printed", 3);
                                UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 3, "Printed", foPrnGenerationMessage.PrinterName);
                            }
                        }
                        else
                        {
                            // A false result from any print path lands here, including a rejected
                            // command argument.
                            CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Failed To Print", 27);
                            UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 27, "Failed To Print");
                        }
                    }
                    else
                    {
                        CommonFunction.Activity_Log("PUMLogID[" + foPrnGenerationMessage.PUMLogID.ToString() + "] Reprint Detected at initialization");
                    }

                }
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintPRN_cls:PrintFile", ex.StackTrace, ex.Message + " \r\n loPrintLog: " + JsonConvert.SerializeObject(foPrnGenerationMessage), CommonFunction.ErrorCase.General);

            }
        }

        /// <summary>
        /// Checks that a value can be placed inside double quotes of the copy command
        /// </summary>
        private static bool IsQuotableArgument(string fsValue)
        {
            // Null is treated as empty, so it passes. The value is rejected if it contains a
            // double quote or any control character such as a tab or newline.
            string lsValue = fsValue ?? string.Empty;
            return lsValue.IndexOf('"') < 0 && !lsValue.Any(char.IsControl);
        }
        #endregion
    }
}
