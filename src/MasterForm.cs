/*
 * The constructor creates the loading form and the queue control and stores them in static fields
 * that other classes read through MasterForm. Load starts the hub client and then today's search
 * without waiting for it. UpdateNPU sends the saved sign-in request again with the current version
 * and runs the downloaded setup when the server offers one. The menu items open dialogs centred on
 * this window. Closing asks for confirmation unless a logout is under way, and once the window is
 * closed the whole application ends.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MelnoNo
{
    /// <summary>
    /// Main window: the day's print-job queue, the hub connection and the menu of dialogs.
    /// </summary>
    public class MasterForm : Form
    {
        /// <summary>
        /// Static so that code such as IsNPUCanBeRebooted can lock and query the queue's table; it
        /// is null until a MasterForm has been constructed.
        /// </summary>
        public static PrintJobQueue moPrintJobQueue;
        public static frmLoading moLoadingForm;

        private MenuStrip menuStrip1;
        private ToolStripMenuItem myPrintersToolStripMenuItem;
        private ToolStripMenuItem columnsSettingToolStripMenuItem;
        private ToolStripMenuItem changePrinterToolStripMenuItem;
        private IContainer components = null;

        public MasterForm()
        {
            InitializeComponent();
            Text = "MelnoNo Version-" + CommonVariables.msVersion;
            moLoadingForm = new frmLoading();
            // The hub code Invokes on the loading form from other threads, so its handle must exist first
            IntPtr loHandle = moLoadingForm.Handle;
            moPrintJobQueue = new PrintJobQueue();
            moPrintJobQueue.Dock = DockStyle.Fill;
            Controls.Add(moPrintJobQueue);
            // Docking lays out controls from the back of the z-order to the front, so bringing the
            // Fill control to the front makes it take only the space the menu strip leaves.
            moPrintJobQueue.BringToFront();
        }

        private void MasterForm_Load(object sender, EventArgs e)
        {
            new SignalRClient().StartSignalR();
            // The returned task is discarded; Search catches and logs its own exceptions, so
            // nothing is lost unobserved.
            _ = moPrintJobQueue.Search(true);
        }

        /// <summary>
        /// Asks the server whether a newer version exists; if so downloads and starts it.
        /// </summary>
        public bool UpdateNPU(bool fbShowMessage)
        {
            try
            {
                CommonVariables.moValidateUser.Version = CommonVariables.msVersion;
                // The call runs on the thread pool and .Result blocks the UI thread until it
                // answers, which avoids waiting on a continuation that needs the blocked UI
                // thread.
                string lsResult = Task.Run(() => WebAPICall.WebAPIMethod_V2("validate", JsonConvert.SerializeObject(CommonVariables.moValidateUser), CommonVariables.miUserID)).Result;
                ValidateUserResult loResult = JsonConvert.DeserializeObject<ValidateUserResult>(lsResult);
                // An update is attempted only when the server sets the flag and gives a link; the
                // latest-version message appears only on the else branch, and only when
                // fbShowMessage is set.
                if (loResult != null && loResult.flgIsNewVersionAvailable == true && !string.IsNullOrEmpty(loResult.stNewVersionDownloadLink))
                {
                    // The setup keeps the file name from the link's path: a link ending in
                    // "/setup/Agent.msi?x=1" saves to Temp\Agent.msi, without the query string.
                    string lsSetupPath = CommonVariables.msUserAppDataPath + "Temp\\" + Path.GetFileName(new Uri(loResult.stNewVersionDownloadLink).LocalPath);
                    // The key joins the user ID, "|0|", the machine name and the current ticks,
                    // and is passed to DownloadFile with the link.
                    string lsEncriptionKey = WebEncriptDecript.Encrypt(CommonVariables.miUserID.ToString() + "|0|" + CommonVariables.msMachineName + "|" + DateTime.Now.Ticks.ToString());
                    if (CommonVariables.downloadClass.DownloadFile(lsSetupPath, loResult.stNewVersionDownloadLink, lsEncriptionKey, 0).Result)
                    {
                        // The setup is started only after DownloadFile reports success; a failed
                        // download falls through and returns false.
                        Process.Start(lsSetupPath);
                        return true;
                    }
                }
                else if (fbShowMessage)
                {
                    MessageBox.Show("You are using the latest version.", "MelnoNo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("MasterForm:UpdateNPU", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
            }
            // Reached when there is no update, the download fails or any step throws.
            return false;
        }

        /// <summary>
        /// Opens a dialog over the middle of this window, so it starts inside its bounds.
        /// </summary>
        private void ShowInside(Form foForm)
        {
            // ShowDialog does not dispose the form, so the using block releases it once the dialog
            // closes.
            using (foForm)
            {
                foForm.StartPosition = FormStartPosition.Manual;
                // Worked example: Left 100, Width 1100 and a dialog 500 wide give 100 + 300 = 400;
                // a dialog wider than the window gets an offset of 0, so its edge lines up with
                // the window's.
                foForm.Location = new Point(Left + Math.Max(0, (Width - foForm.Width) / 2), Top + Math.Max(0, (Height - foForm.Height) / 2));
                foForm.ShowDialog(this);
            }
        }

        private void myPrintersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowInside(new MyPrinters());
        }

        private void columnsSettingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowInside(new frmColumnsSetting());
        }

        private void changePrinterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The list is refilled by the grid's SelectionChanged handler in PrintJobQueue.
            if (PrintJobQueue.moSelectedAutoIds.Count == 0)
            {
                MessageBox.Show(this, "Please select the jobs to move to another printer.", "Change Printer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ShowInside(new ChangePrinter());
        }

        private void MasterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A logout closes without asking; otherwise any answer other than Yes keeps the window
            // open.
            if (!CommonVariables.mbLogOut && MessageBox.Show(this, "Are you sure you want to close MelnoNo? Jobs will not be printed while it is closed.",
                "MelnoNo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        private void MasterForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Exit also closes the other open forms, such as the loading form, and ends the
            // message loop.
            Application.Exit();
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
            menuStrip1 = new MenuStrip();
            myPrintersToolStripMenuItem = new ToolStripMenuItem();
            columnsSettingToolStripMenuItem = new ToolStripMenuItem();
            changePrinterToolStripMenuItem = new ToolStripMenuItem();
            menuStrip1.SuspendLayout();
            SuspendLayout();
            menuStrip1.Items.AddRange(new ToolStripItem[] { myPrintersToolStripMenuItem, columnsSettingToolStripMenuItem, changePrinterToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.TabIndex = 0;
            myPrintersToolStripMenuItem.Name = "myPrintersToolStripMenuItem";
            myPrintersToolStripMenuItem.Text = "My Printers";
            myPrintersToolStripMenuItem.Click += new EventHandler(myPrintersToolStripMenuItem_Click);
            columnsSettingToolStripMenuItem.Name = "columnsSettingToolStripMenuItem";
            columnsSettingToolStripMenuItem.Text = "Columns Settings";
            columnsSettingToolStripMenuItem.Click += new EventHandler(columnsSettingToolStripMenuItem_Click);
            changePrinterToolStripMenuItem.Name = "changePrinterToolStripMenuItem";
            changePrinterToolStripMenuItem.Text = "Change Printer";
            changePrinterToolStripMenuItem.Click += new EventHandler(changePrinterToolStripMenuItem_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1100, 600);
            Controls.Add(menuStrip1);
            MainMenuStrip = menuStrip1;
            Name = "MasterForm";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Load += new EventHandler(MasterForm_Load);
            FormClosing += new FormClosingEventHandler(MasterForm_FormClosing);
            FormClosed += new FormClosedEventHandler(MasterForm_FormClosed);
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
