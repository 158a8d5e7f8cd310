/*
 * Startup for a Windows Forms app. Before anything else, it makes sure the current user's Root
 * certificate store holds a certificate with a fixed friendly name, importing it from a file under
 * Program Files when absent. A named mutex then limits the app to one running instance before the
 * login form is run. ListAvailablePrinters separately queries WMI for shared printers and returns
 * them as a two-column DataTable. Exceptions in the certificate step and in the printer query are
 * logged through CommonFunction.CreateErrorLog and not rethrown.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Management;
using Microsoft.Win32;

using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace MelnoNo
{
    static class Program
    {
        public static System.Threading.Thread t;
        #region Public Methods

        /// <summary>
        /// Name of the mutex in Main; any process that already holds a mutex with this name makes a
        /// new start exit.
        /// </summary>
        static string loappGuid = "4ddaa0ea-ecc8-4c05-9fe0-9ac2cf61a354";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            X509Store CertStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            try
            {
                CertStore.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certCollection = CertStore.Certificates;

                bool isCert = false;
                foreach (X509Certificate2 cert in certCollection)
                {
                    // The match is by FriendlyName only, so the same certificate stored under
                    // another name counts as missing. The import below sets this exact name so the
                    // next start finds it.
                    if (cert.FriendlyName == "thawte Primary Root CA - G3")
                    {
                        isCert = true;                    
                    }
                }
                if (!isCert)
                {
                    string fileContent = "C:\\Program Files (x86)\\cyvarel\\MelnoNo\\Thawte_Primary_Root_CA-G3.der";
                    if (File.Exists(fileContent))
                    {
                        // Reopens the store with write access; Add on the store opened ReadOnly
                        // above would throw.
                        CertStore.Open(OpenFlags.ReadWrite);

                        // The file is read as a certificate file and wrapped in X509Certificate2
                        // so that FriendlyName can be set before adding.
                        X509Certificate2 cert1 = new X509Certificate2(X509Certificate.CreateFromCertFile(fileContent));
                        cert1.FriendlyName = "thawte Primary Root CA - G3";
                        CertStore.Add(cert1);

                        CertStore.Close();
                    }
                }
            }
            catch (Exception ex)
            { CommonFunction.CreateErrorLog("MelnoNo:Program ", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General); }
            finally
            {
                // Closes the store on every path, including when the import throws or the file is
                // absent.
                CertStore.Close();
            }

            // Check to see if this is the first instance of the applcation:
            using (Mutex mutex = new Mutex(false, loappGuid))
            {
                // A zero timeout returns at once; false means another process owns the mutex. The
                // using block keeps it until Application.Run returns.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show("MelnoNo is already running");
                    return;
                }
                System.GC.Collect();

                // Load Application:
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                new WebAPICall();
                Application.Run(new frmLogin());

            }

        }

        /// <summary>
        /// Returns the table even after an error, holding whatever rows were added before the
        /// exception.
        /// </summary>
        public static DataTable ListAvailablePrinters()
        {
            DataTable oDataTable = new DataTable("tblPrinter");
            oDataTable.Columns.Add("PrinterName", typeof(string));
            oDataTable.Columns.Add("MachineName", typeof(string));
            DataRow oDataRow;
            try
            {
                String sAddress = SystemInformation.ComputerName;
                String sQuery = "SELECT * from Win32_Printer";
                ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(sQuery);
                ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();
                foreach (ManagementObject result in oObjectCollection)
                {
                    // Only shared printers are listed; a missing property makes the cast throw,
                    // which ends the loop through the catch below.
                    if ((bool)result["Shared"])
                    {
                        oDataRow = oDataTable.NewRow();
                        // Network printers use the server and share names; local ones build a UNC
                        // path, e.g. computer PC1 with share HP gives \\PC1\HP.
                        if ((bool)result["Network"])
                            oDataRow["PrinterName"] = Convert.ToString(result["ServerName"]) + "\\" + Convert.ToString(result["ShareName"]);
                        else
                            oDataRow["PrinterName"] = "\\\\" + sAddress + "\\" + Convert.ToString(result["ShareName"]);

                        // Always the local computer name, even for network printers.
                        oDataRow["MachineName"] = sAddress;
                        oDataTable.Rows.Add(oDataRow);
                    }
                }
                return oDataTable;
            }
            catch (Exception Ex)
            {
                CommonFunction.CreateErrorLog("Program >> ListAvailablePrinters", Ex.Message, Ex.StackTrace, CommonFunction.ErrorCase.General);
                return oDataTable;
            }
        }

        #endregion
    }
}
