/*
 * The constructor gives the table its columns, binds the grid to it and adds a hidden WebBrowser
 * that prints each page as soon as it loads. Search asks the Web API for the jobs of the picked
 * date, rebuilds the rows while holding the lock on the table, which IsNPUCanBeRebooted also
 * takes, and can then download the files missing locally into PRNFiles under the date and job
 * folder. The static fields publish the grid selection and the chosen date to other classes, such
 * as the Change Printer menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MelnoNo
{
    /// <summary>
    /// The print-job queue of one day: a grid bound to moDataTable, refilled by Search from the
    /// server and kept up to date by the print code.
    /// </summary>
    public class PrintJobQueue : UserControl
    {
        /// <summary>
        /// Printer cell of the first selected row; empty when nothing is selected.
        /// </summary>
        public static string msSeletedPrinter = string.Empty;
        /// <summary>
        /// PUMLogIDs of the selected rows as strings, replaced on every selection change.
        /// </summary>
        public static List<string> moSelectedAutoIds = new List<string>();
        public static WebBrowser moWebBrowser;
        /// <summary>
        /// Eight digits, year then month then day; Search also sends it to the server as an int.
        /// </summary>
        public static string msDate = DateTime.Today.ToString("yyyyMMdd");

        public DataGridView dataGridView1;
        public DataTable moDataTable;

        private Panel pnlSearch;
        private DateTimePicker dtpDate;
        private TextBox txtSearch;
        private Button btnSearch;
        private Label lblNoRecords;
        private IContainer components = null;

        public PrintJobQueue()
        {
            InitializeComponent();
            moDataTable = new DataTable("tblPrintJobQueue");
            // In the order AddRowInGridView fills them
            moDataTable.Columns.Add("SrNo", typeof(string));
            // PUMLogID, PRNType and inStatus are typed int, so a filter such as "inStatus IN (16,
            // 1, 2)" compares numbers.
            moDataTable.Columns.Add("PUMLogID", typeof(int));
            foreach (string lsColumn in new[] { "JobID", "PrintFile", "SubmittedOn", "DownloadedOn", "Printer", "BaseMaterial", "ODID", "SO", "PO", "ItemCode", "VariableSizePO", "Color", "Type" })
                moDataTable.Columns.Add(lsColumn, typeof(string));
            // Rows.Add in Search is positional, so its arguments must keep this column order, 28
            // in all.
            moDataTable.Columns.Add("PRNType", typeof(int));
            moDataTable.Columns.Add("Status", typeof(string));
            moDataTable.Columns.Add("inStatus", typeof(int));
            foreach (string lsColumn in new[] { "ItemID", "ProductionMethod", "PrintQty", "IsAllowRePrint", "ParentPRNID", "PRNID", "LastUpdate", "Size", "IsDownloadRFIDDataToNPU", "RFIDDataLocalPath" })
                moDataTable.Columns.Add(lsColumn, typeof(string));
            // Binding generates grid columns named after the table columns, which HideColumns and
            // the selection handler look up by name.
            dataGridView1.DataSource = moDataTable;

            moWebBrowser = new WebBrowser();
            moWebBrowser.Visible = false;
            moWebBrowser.ScriptErrorsSuppressed = true;
            // Any page loaded into the browser is printed as soon as it completes, with script
            // errors silenced.
            moWebBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(moWebBrowser_DocumentCompleted);
            Controls.Add(moWebBrowser);
        }

        /// <summary>
        /// Hides the columns of the App.config list and of the user's saved HiddenColumns.
        /// </summary>
        private void HideColumns()
        {
            // Example: App.config "PRNID,Size" and a saved "Color" give "PRNID,Size,Color". An
            // empty or missing part adds an empty entry that matches no column. Names are trimmed
            // and compared ignoring case, and moNPUSettings must already be loaded.
            string[] lsHiddenColumns = (ConfigurationManager.AppSettings["HiddenColumns"] + "," + CommonVariables.moNPUSettings.HiddenColumns).Split(',');
            foreach (DataGridViewColumn loColumn in dataGridView1.Columns)
                loColumn.Visible = !lsHiddenColumns.Any(o => string.Equals(o.Trim(), loColumn.Name, StringComparison.OrdinalIgnoreCase));
        }

        private void PrintJobQueue_Load(object sender, EventArgs e)
        {
            // Runs on Load, after the binding in the constructor has created the columns.
            HideColumns();
        }

        private void moWebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            moWebBrowser.Print();
        }

        /// <summary>
        /// Refills the queue with the server's jobs of the chosen date (today when fbIsToday) and,
        /// when asked to, downloads the files missing from this machine.
        /// </summary>
        public async Task Search(bool fbIsToday)
        {
            try
            {
                if (fbIsToday)
                    dtpDate.Value = DateTime.Today;
                // Set here too, so the date sent always matches the picker even if ValueChanged
                // did not fire.
                msDate = dtpDate.Value.ToString("yyyyMMdd");
                SearchParameters loSearchParameters = new SearchParameters
                {
                    UserID = CommonVariables.miUserID,
                    UserType = CommonVariables.miUserType,
                    Date = Convert.ToInt32(msDate),
                    search = txtSearch.Text.Trim()
                };
                // When called on the UI thread, the await resumes there, where the grid and label
                // below are updated.
                string lsResult = await WebAPICall.WebAPIMethod_V2("searchjobs", JsonConvert.SerializeObject(loSearchParameters), CommonVariables.miUserID);
                // An "ERROR" answer or a JSON null both become an empty list, so the table is
                // cleared and the no-records label is shown.
                List<PrnGenerationMessage> loJobs = (lsResult == "ERROR" ? null : JsonConvert.DeserializeObject<List<PrnGenerationMessage>>(lsResult)) ?? new List<PrnGenerationMessage>();

                lock (moDataTable)
                {
                    moDataTable.Rows.Clear();
                    foreach (PrnGenerationMessage loJob in loJobs)
                    {
                        // SrNo counts 1, 2, 3 as rows are added. PrintFile is the folder plus the
                        // file name, e.g. ItemID 42 and "a.prn" give "42\a.prn". Type turns code 3
                        // into "Hang_Tag" and then "Hang Tag". JobID takes the PRNID, DownloadedOn
                        // is left empty and LastUpdate is stamped with the current time.
                        moDataTable.Rows.Add((moDataTable.Rows.Count + 1).ToString(), loJob.PUMLogID, loJob.PRNID, GetFolder(loJob) + loJob.PrnFileName, loJob.SubmittedOn, null,
                            loJob.PrinterName, loJob.BaseMaterial, loJob.ODID, loJob.QuarevikSO, loJob.QuarevikPO, loJob.stItemId, loJob.VariableSize_PO, loJob.Color,
                            Convert.ToString(Enum.GetName(typeof(CommonFunction.PRNType), Convert.ToInt32(loJob.PRNType))).Replace("_", " "), loJob.PRNType,
                            loJob.stStatus, loJob.Status, loJob.ItemID, loJob.ProductionMethod, loJob.PrintQty, loJob.IsAllowRePrint, loJob.ParentPRNID, loJob.PRNID,
                            DateTime.Now, "", loJob.IsDownloadRFIDDataToNPU, loJob.stRFIDDataLocalPath);
                    }
                }
                lblNoRecords.Visible = moDataTable.Rows.Count == 0;

                // The static flag asks for a single download pass; the saved setting asks for one
                // on every search.
                if (CommonVariables.mbIsDownloadMissingPRN || CommonVariables.moNPUSettings.userSettings.DownloadMissingOnSearch)
                {
                    foreach (PrnGenerationMessage loJob in loJobs)
                    {
                        // For ItemID 0 this gives ...\PRNFiles\<date>\groupprint\; the URL below
                        // uses the same folder with forward slashes, as in "groupprint/a.prn".
                        string lsFolder = CommonVariables.msUserAppDataPath + "PRNFiles\\" + msDate + "\\" + GetFolder(loJob);
                        if (!File.Exists(lsFolder + loJob.PrnFileName))
                        {
                            Directory.CreateDirectory(lsFolder);
                            // Each missing file is awaited in turn, so downloads run one at a time
                            // in list order.
                            await CommonVariables.downloadClass.DownloadFile(loJob, lsFolder, CommonVariables.msBaseDownloadURL + GetFolder(loJob).Replace("\\", "/") + loJob.PrnFileName);
                        }
                    }
                    // Cleared only when the loop finishes; an exception skips this line, so the
                    // next search tries again.
                    CommonVariables.mbIsDownloadMissingPRN = false;
                }
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintJobQueue:Search", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
            }
        }

        /// <summary>
        /// The job's sub-folder, as the print code files it: its ItemID, or groupprint.
        /// </summary>
        private static string GetFolder(PrnGenerationMessage foJob)
        {
            // An ItemID of zero or less files the job under groupprint.
            return (foJob.ItemID > 0 ? foJob.ItemID.ToString() : "groupprint") + "\\";
        }

        public void RemoveNoRecords()
        {
            // Invoke runs the change on the label's UI thread and waits for it, so other threads
            // may call this method.
            lblNoRecords.Invoke((Action)delegate
            {
                lblNoRecords.Visible = false;
            });
        }

        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
            // Reads the PUMLogID cell by column name from each selected row.
            moSelectedAutoIds = dataGridView1.SelectedRows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["PUMLogID"].Value)).ToList();
            msSeletedPrinter = dataGridView1.SelectedRows.Count > 0 ? Convert.ToString(dataGridView1.SelectedRows[0].Cells["Printer"].Value) : string.Empty;
        }

        private void dtpDate_ValueChanged(object sender, EventArgs e)
        {
            // Keeps msDate in step with the picker even before Search is pressed.
            msDate = dtpDate.Value.ToString("yyyyMMdd");
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            // The task is discarded; Search logs its own errors.
            _ = Search(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            pnlSearch = new Panel();
            dtpDate = new DateTimePicker();
            txtSearch = new TextBox();
            btnSearch = new Button();
            lblNoRecords = new Label();
            dataGridView1 = new DataGridView();
            ((ISupportInitialize)dataGridView1).BeginInit();
            pnlSearch.SuspendLayout();
            SuspendLayout();
            pnlSearch.Controls.Add(dtpDate);
            pnlSearch.Controls.Add(txtSearch);
            pnlSearch.Controls.Add(btnSearch);
            pnlSearch.Dock = DockStyle.Top;
            pnlSearch.Height = 40;
            pnlSearch.Name = "pnlSearch";
            dtpDate.CustomFormat = "dd-MMM-yyyy";
            dtpDate.Font = new Font("Segoe UI", 10f);
            dtpDate.Format = DateTimePickerFormat.Custom;
            dtpDate.Location = new Point(10, 8);
            dtpDate.Name = "dtpDate";
            dtpDate.Size = new Size(130, 25);
            dtpDate.TabIndex = 0;
            dtpDate.ValueChanged += new EventHandler(dtpDate_ValueChanged);
            txtSearch.Font = new Font("Segoe UI", 10f);
            txtSearch.Location = new Point(150, 8);
            txtSearch.Name = "txtSearch";
            txtSearch.Size = new Size(200, 25);
            txtSearch.TabIndex = 1;
            btnSearch.Font = new Font("Segoe UI", 10f);
            btnSearch.Location = new Point(360, 6);
            btnSearch.Name = "btnSearch";
            btnSearch.Size = new Size(80, 28);
            btnSearch.TabIndex = 2;
            btnSearch.Text = "Search";
            btnSearch.UseVisualStyleBackColor = true;
            btnSearch.Click += new EventHandler(btnSearch_Click);
            lblNoRecords.AutoSize = true;
            lblNoRecords.BackColor = Color.White;
            lblNoRecords.Font = new Font("Arial", 12f);
            lblNoRecords.Location = new Point(20, 90);
            lblNoRecords.Name = "lblNoRecords";
            lblNoRecords.Text = "No records found";
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.BackgroundColor = Color.White;
            headerStyle.BackColor = Color.FromArgb(125, 125, 129);
            headerStyle.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            headerStyle.ForeColor = Color.White;
            dataGridView1.ColumnHeadersDefaultCellStyle = headerStyle;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            cellStyle.BackColor = SystemColors.Window;
            cellStyle.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            cellStyle.ForeColor = SystemColors.ControlText;
            cellStyle.SelectionBackColor = SystemColors.Highlight;
            cellStyle.SelectionForeColor = SystemColors.HighlightText;
            dataGridView1.DefaultCellStyle = cellStyle;
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.EnableHeadersVisualStyles = false;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.ReadOnly = true;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.TabIndex = 3;
            dataGridView1.SelectionChanged += new EventHandler(dataGridView1_SelectionChanged);
            Controls.Add(lblNoRecords);
            Controls.Add(dataGridView1);
            Controls.Add(pnlSearch);
            Name = "PrintJobQueue";
            Load += new EventHandler(PrintJobQueue_Load);
            Size = new Size(1000, 500);
            ((ISupportInitialize)dataGridView1).EndInit();
            pnlSearch.ResumeLayout(false);
            pnlSearch.PerformLayout();
            ResumeLayout(false);
        }
    }
}
