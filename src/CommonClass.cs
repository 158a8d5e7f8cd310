/*
 * Holds the data shapes exchanged with the web API and kept as settings. It also has helpers that
 * query WMI for shared printers, and a routine that sends a PDF to a printer. Both printer helpers
 * build each shared printer's name from the same WMI fields in the same way, so a name from the
 * listing can be matched back to its driver. PrintPDF reads the global settings in CommonVariables
 * to choose between Adobe and direct printing. It reports failures through the status API and the
 * grid, then logs its outcome.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;

namespace MelnoNo
{
    /// <summary>
    /// Job record read by PrintPDF: PrnFileName supplies the base file name, with its extension
    /// swapped for .pdf, and PrinterName names the target queue. PUMLogID keys the status updates
    /// and log entries, and PrintQty sets the copy count when above zero.
    /// </summary>
    public class PrnGenerationMessage
    {
        public int PUMLogID { get; set; }
        public int PRNID { get; set; }
        public int ItemID { get; set; }
        public int UserID { get; set; }
        public string PrinterName { get; set; }
        public string PrnFileName { get; set; }
        public int? ODID { get; set; }
        public int? PRNType { get; set; }
        public string BaseMaterial { get; set; }
        public string VariableSize_PO { get; set; }
        public string Color { get; set; }
        public string ProductionMethod { get; set; }
        public int? ParentPRNID { get; set; }
        public bool? IsAutoPrinting { get; set; }
        public string MachineName { get; set; }
        public int AdminUserID { get; set; }
        public int? Case { get; set; }
        public string PrintFilePath { get; set; }
        public int? Status { get; set; }
        public string stStatus { get; set; }
        public DateTime SubmittedOn { get; set; }
        /// <summary>
        /// Null or zero falls back to the caller's copy count in PrintPDF, because Convert.ToInt32
        /// turns a null into 0.
        /// </summary>
        public int? PrintQty { get; set; }
        public bool? IsAllowRePrint { get; set; }
        public string QuarevikSO { get; set; }
        public string QuarevikPO { get; set; }
        public string stItemId { get; set; }
        public bool IsDownloadRFIDDataToNPU { get; set; }  
        public string stRFIDDataLocalPath { get; set; }
    }

    /// <summary>
    /// Most flags and the user type are nullable, so a JSON payload that omits them deserializes to
    /// null rather than false or zero.
    /// </summary>
    public class ValidateUserResult
    {
        public int inUserID { get; set; }
        public byte? tiUserType { get; set; }
        public string stApplicationURL { get; set; }
        public string stFileDomainURL { get; set; }
        public bool? flgIsNewVersionAvailable { get; set; }
        public string stNewVersionDownloadLink { get; set; }
        public string stVersion { get; set; }
        public string stNotification { get; set; }
        public bool? flgIsForcedUpdate { get; set; }
        public string stSMTPServer { get; set; }
        public string stSMTPUser { get; set; }
        public string stSMTPPassword { get; set; }
        public int inSMTPPort { get; set; }
        public bool? flgIsSendLog { get; set; }
        public string stErrorEmailID { get; set; }
        public string stHeaderKey { get; set; }
        public string stSignalRURL { get; set; }
        public string stHashedPassword { get; set; }
        public bool? flgIsAllowReprint { get; set; }
        public bool? flgIsDisablePrint { get; set; }
    }
    public class SearchParameters
    {
        public int UserID { get; set; }
        public int ChildUserID { get; set; }
        public int UserType { get; set; }
        public int Status { get; set; }
        public string Machine { get; set; }
        public int Type  { get; set; }
        public string LocalPrinter { get; set; }
        public int Date { get; set; }
        public int searchType { get; set; }
        public string search { get; set; }
    }
    public class UserNPUSettings
    {
        public int UserID { get; set; }
        public string NPUSetting { get; set; } 
    }

    /// <summary>
    /// Static helpers over WMI printer and print-job queries. Nothing is cached, so each call runs
    /// fresh queries.
    /// </summary>
    class PrinterClass
    {
        /// <summary>
        /// Resolves the printer's driver name first, then counts Win32_PrintJob entries whose
        /// DriverName matches it, ignoring case. Matching is by driver, not by printer, so jobs on
        /// any printer using that driver add to the count.
        /// </summary>
        public static bool CheckIfJobQueueRunning(string fsSharedPrinter)
        {
            // An unknown printer or a failed lookup gives an empty string here. That empty string
            // then matches only jobs whose DriverName is null or empty, since Convert.ToString
            // turns null into an empty string.
            string lsDriverName = GetPrinterDriverName(fsSharedPrinter);

            string lsJobsQuery = "SELECT * FROM Win32_PrintJob";
            System.Management.ManagementObjectSearcher loJobsSerarcher = new System.Management.ManagementObjectSearcher(lsJobsQuery);
            // This method has no try block, so a failing WMI query here propagates to the caller,
            // unlike in the two helpers below.
            System.Management.ManagementObjectCollection loJobsCollection = loJobsSerarcher.Get();

            int liJobsResult = 0;

            foreach (System.Management.ManagementObject loObject in loJobsCollection)
            {
                if (Convert.ToString(loObject["DriverName"]).ToLower() == lsDriverName.ToLower())
                {
                    //Driver name found in jobs. meaning job is still queued up for printing.
                    liJobsResult++;
                }
            }

            // For example, two queued jobs with a matching driver give liJobsResult 2 and a true
            // result; the count itself is not used beyond this test.
            if (liJobsResult == 0)
                return false;
            else
                return true;

        }

        /// <summary>
        /// Returns the DriverName of the first shared printer whose built name equals
        /// fsSharedPrinter, ignoring case. No match, or any exception (which is logged), yields an
        /// empty string.
        /// </summary>
        public static string GetPrinterDriverName(string fsSharedPrinter)
        {
            try
            {
                string lsMachineName = SystemInformation.ComputerName;

                //get list of all the printers available on machine
                string lsSearchQuery = "SELECT * from Win32_Printer";
                System.Management.ManagementObjectSearcher loSearchPrinters = new System.Management.ManagementObjectSearcher(lsSearchQuery);
                System.Management.ManagementObjectCollection loCollection = loSearchPrinters.Get();

                // A null Shared or Network property makes its bool cast throw. That ends the whole
                // search in the catch, even if a later printer would have matched.
                foreach (System.Management.ManagementObject loObject in loCollection)
                {
                    //filter all the printer shared from this machine
                    if ((bool)loObject["Shared"] == true)
                    {
                        string lsPrinterSharedName = string.Empty;

                        // Network printers use the WMI server name as it stands, while local ones
                        // get two backslashes and this computer's name in front. For example, a
                        // local share named Label on PC01 becomes \\PC01\Label.
                        if ((bool)loObject["Network"] == true)
                        {
                            //on the same network use server name
                            lsPrinterSharedName = Convert.ToString(loObject["ServerName"]) + "\\" + Convert.ToString(loObject["ShareName"]);
                        }
                        else
                        {
                            //local connection name
                            lsPrinterSharedName = @"\\" + lsMachineName + @"\" + Convert.ToString(loObject["ShareName"]);
                        }

                        // Both sides are lower-cased, so the comparison ignores case.
                        if (lsPrinterSharedName.ToLower() == fsSharedPrinter.ToLower())
                            return Convert.ToString(loObject["DriverName"]);
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrinterClass:GetPrinterDriverName()", ex.StackTrace,
                    ex.Message, CommonFunction.ErrorCase.General);

                return string.Empty;

            }

        }

        /// <summary>
        /// Builds a two-column table of shared printers, naming each exactly as
        /// GetPrinterDriverName does. It returns an empty table, never null, when nothing is
        /// shared.
        /// </summary>
        public static System.Data.DataTable ListAvailablePrinters()
        {
            System.Data.DataTable tblPrinter = new System.Data.DataTable("tblPrinter");
            tblPrinter.Columns.Add("PrinterName", typeof(string));
            tblPrinter.Columns.Add("MachineName", typeof(string));

            System.Data.DataRow loDataRow;
            try
            {

                string lsMachineName = SystemInformation.ComputerName;

                //get list of all the printers available on machine
                string lsSearchQuery = "SELECT * from Win32_Printer";
                System.Management.ManagementObjectSearcher loSearchPrinters = new System.Management.ManagementObjectSearcher(lsSearchQuery);
                System.Management.ManagementObjectCollection loCollection = loSearchPrinters.Get();

                foreach (System.Management.ManagementObject loObject in loCollection)
                {
                    //filter all the printer shared from this machine
                    if ((bool)loObject["Shared"] == true)
                    {
                        loDataRow = tblPrinter.NewRow();

                        if ((bool)loObject["Network"] == true)
                        {
                            //on the same network use server name
                            loDataRow["PrinterName"] = Convert.ToString(loObject["ServerName"]) + "\\" + Convert.ToString(loObject["ShareName"]);
                        }
                        else
                        {
                            //local connection name
                            loDataRow["PrinterName"] = @"\\" + lsMachineName + @"\" + Convert.ToString(loObject["ShareName"]);
                        }
                        // Every row gets this computer's name, including rows for network printers
                        // hosted elsewhere.
                        loDataRow["MachineName"] = lsMachineName;

                        tblPrinter.Rows.Add(loDataRow);
                    }
                }

                return tblPrinter;
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrinterClass:ListAvailablePrinters()", ex.StackTrace,
                    ex.Message, CommonFunction.ErrorCase.General);

                // Rows added before the exception stay in the table, so a failure can return a
                // partial list.
                return tblPrinter;
            }


        }
        

    }

    public class ProxySettings
    {


        public string IPAddress { get; set; }
        public bool Enabled { get; set; }
        public bool AuthRequired { get; set; }
        public bool EnableHTTPs { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }


    }

    /// <summary>
    /// Per-user options held inside NPUSettings. PrintPDF reads PrintPDFDirectly and
    /// EnableDebugMode from the global instance, and WebAPIMethod_V2 reads EnableDebugMode.
    /// </summary>
    public class UserSettings
    {


        public int DeleteLogAfterXDays { get; set; }

        /// <summary>
        /// When true, PrintPDF ignores its flgIsUseAdobe argument and prints through the library's
        /// direct Print call.
        /// </summary>
        public bool PrintPDFDirectly { get; set; }

        public bool AutoUpdate { get; set; }

        /// <summary>
        /// When true, PrintPDF logs successful prints as well as failures, and WebAPIMethod_V2 logs
        /// every request body except validate.
        /// </summary>
        public bool EnableDebugMode { get; set; }

        public bool AutoPrint { get; set; }

        public bool HoldPrintedItem { get; set; }

        public bool UpdatePrinter { get; set; }

        public bool EnableLog { get; set; }

        public bool SuppressCertificateValidation { get; set; }

        public bool DownloadMissingOnSearch { get; set; }

        public bool ChunkDownload { get; set; }

        public bool IsAutoStart { get; set; }

        public bool IsRebootDaily { get; set; }

        public string RebootTime { get; set; }

        public DateTime LastRebootDateTime { get; set; }

        public bool MonitorConnection { get; set; }

        public string IPAddress { get; set; }
    }

    public class NPUSettings
    {
        
        
        public string LastLoginDate { get; set; }

        public string ColumnsWidths { get; set; }

        public bool RememberMe { get; set; }

        public bool IsAutoLogin { get; set; }

        public string HiddenColumns { get; set; }

        /// <summary>
        /// PrintPDF and WebAPIMethod_V2 dereference this without a null check, so it must be set
        /// before either runs.
        /// </summary>
        public UserSettings userSettings { get; set; }

        public ProxySettings proxySettings { get; set; }
        

    }

    /// <summary>
    /// Unlike PrnGenerationMessage, Status, PRNType and Case are non-nullable here, so values
    /// missing from JSON deserialize to zero.
    /// </summary>
    public class JobPrintMessage
    {
        public int PUMLogId { get; set; }

        public int PRNID { get; set; }

        public int Status { get; set; }

        public string stStatus { get; set; }

        public string PrinterName { get; set; }

        public string PRNFileName { get; set; }

        public int PRNType { get; set; }

        public int Case { get; set; }

        public int UserID { get; set; }

        public string MachineName { get; set; }

        public int? AdminUserID { get; set; }

        public int? OrderDetailID { get; set; }
    }

    public class ValidateUser
    {
        public string UserName { get; set; }
        public string HashedPassword { get; set; }
        public string Version { get; set; }
        public string MachineName { get; set; }
        public string MachineUser { get; set; }
        public string IP { get; set; }
        public int UserID { get; set; }
    }

    public class UserPrinters
    {
        public int inUserID { get; set; }
        public string stMachineName { get; set; }
        public string stPrinterName { get; set; }
    }


    public class ChangePrinterName
    {
        public string PUMLogIDs { get; set; }
        public string PrinterName { get; set; }
    }


    internal static class PdfPrintLib
    {
        /// <summary>
        /// With SetLastError set, a false return leaves the Win32 error code readable through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);

        /// <summary>
        /// Returns true only when the library reports Status.OK. The path is the folder string
        /// joined straight to the file name, so fsPrintFilesFolderLocation must end with a
        /// separator. Each failure path reports a status through the API and the grid, and the
        /// finally block logs every failure and, in debug mode, every success.
        /// </summary>
        public static bool PrintPDF(PrnGenerationMessage foPrnGenerationMessage, string fsPrintFilesFolderLocation, bool flgIsUseAdobe = true, short fiNumberOfCopy = 1)
        {
            bool flgIsPrinted = false;
            StringBuilder loMessageBuilder = new StringBuilder();
            PdfPrintingNet.PdfPrint.Status printStatus = PdfPrintingNet.PdfPrint.Status.Unknown;
            string resultMessage = "";


            string lsFileName = string.Empty;
            try
            {
                // A fresh library instance is made per call, so printer, scale and copy settings
                // never carry over between jobs.
                var pdfPrint = new PdfPrintingNet.PdfPrint(CommonVariables.PdfPrintingNet_Username, CommonVariables.PdfPrintingNet_Password);
                // For example, a PrnFileName of D:\jobs\A12.prn gives A12.pdf. The directory part
                // is dropped, so the PDF is always looked for in fsPrintFilesFolderLocation.
                lsFileName = Path.GetFileNameWithoutExtension(foPrnGenerationMessage.PrnFileName) + ".pdf";

                //assign printer name to be used
                pdfPrint.PrinterName = foPrnGenerationMessage.PrinterName;

                //setting printer to print at default setting
                pdfPrint.Scale = PdfPrintingNet.PdfPrint.ScaleTypes.Actual;

                //print copy of same file x number of time
                if (Convert.ToInt32(foPrnGenerationMessage.PrintQty) > 0)
                    pdfPrint.Copies = (short)foPrnGenerationMessage.PrintQty;
                else
                    pdfPrint.Copies = fiNumberOfCopy;


                // The saved setting outranks the argument: with PrintPDFDirectly on, Adobe is
                // never used, even if the caller passed true.
                if (CommonVariables.moNPUSettings.userSettings.PrintPDFDirectly)
                    flgIsUseAdobe =false;
                



                //send the job to printer queue
                if (flgIsUseAdobe)
                {
                    using (var cts = new System.Threading.CancellationTokenSource())
                    {
                        var token = cts.Token;

                        // The Adobe print runs on a pool thread so that the wait below can give up
                        // on it.
                        var printTask = System.Threading.Tasks.Task.Run(() =>
                        {
                            return pdfPrint.PrintWithAdobe(fsPrintFilesFolderLocation + lsFileName, ref resultMessage);
                        }, token);

                        try
                        {
                            // Waits up to 120000 ms, which is two minutes. On timeout, status 33
                            // is sent with "Print Timeout", and printStatus stays Unknown, so the
                            // method returns false.
                            if (printTask.Wait(120000, token))
                            {
                                // Result is read only after Wait returned true, so this does not
                                // block.
                                printStatus = printTask.Result;
                            }
                            else
                            {
                                cts.Cancel();
                                CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Print Timeout", 33);
                                PrintPrn_cls.UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 33, "Print Timeout", "");

                                loMessageBuilder.AppendLine("PrintPDF timeout reached for file: " + lsFileName);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            loMessageBuilder.AppendLine("PrintPDF task was canceled.");
                            CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Print Canceled", 34);
                            PrintPrn_cls.UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 34, "Print Canceled", "");
                        }
                        catch (Exception ex)
                        {
                            loMessageBuilder.AppendLine("PrintPDF Error occurred: " + ex.Message);
                            CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Print Error", 32);
                            PrintPrn_cls.UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 32, ex.Message, "");
                        }
                    }
                }
                else
                {
                    loMessageBuilder.AppendLine("file being sent to printer using Print");
                    // The direct path runs on this thread with no timeout, and resultMessage stays
                    // empty.
                    printStatus = pdfPrint.Print(fsPrintFilesFolderLocation + lsFileName);
                }

                // Any other status, including the Unknown left by a timeout or a caught error,
                // leaves the result false.
                if (printStatus == PdfPrintingNet.PdfPrint.Status.OK)
                {
                    flgIsPrinted = true;
                }
            }
            catch (Exception ex)
            {
                loMessageBuilder.AppendLine("PrintPDF ERROR: " + ex.ToString());
                CommonFunction.UpdateJobStatusAPI(foPrnGenerationMessage, "Print Error", 32);
                PrintPrn_cls.UpdateJobStatusInGridView(foPrnGenerationMessage.PUMLogID, 32, ex.Message, "");
            }
            finally
            {
                // Runs after both success and failure; resultMessage holds whatever PrintWithAdobe
                // wrote back by ref.
                if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode || flgIsPrinted == false)
                {
                    StringBuilder loResult = new StringBuilder();
                    loResult.AppendLine("");
                    loResult.AppendLine("********** PdfPrintLib >> PrintPDF **********");
                    // The whole job record is serialized, so every field, including PrinterName
                    // and PrintQty, appears in the log.
                    loResult.AppendLine("foPrnGenerationMessage: " + Newtonsoft.Json.JsonConvert.SerializeObject(foPrnGenerationMessage));
                    loResult.AppendLine("Message: " + resultMessage);
                    loResult.AppendLine("print file: " + fsPrintFilesFolderLocation + lsFileName);
                    loResult.AppendLine("IsPrinted: " + flgIsPrinted.ToString());
                    loResult.AppendLine("LOG: " + loMessageBuilder.ToString());

                    // The PUMLogID[n] prefix is the same one WebAPIMethod_V2 puts on its log
                    // lines, so a job's entries share one marker.
                    CommonFunction.Activity_Log("PUMLogID[" + foPrnGenerationMessage.PUMLogID.ToString() + "] " + loResult.ToString());
                }
            }

            return flgIsPrinted;

        }

    }

}
