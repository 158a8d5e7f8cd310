/*
 * Drives the sign-in window, the menu dialogs and the queue search through their controls. The
 * fixture makes each change on the UI thread and posts clicks with BeginInvoke, so the test reads
 * and closes any modal box a click opens instead of blocking on it. Results are read from message
 * box texts, the queue table and grid, the saved settings file, and server calls made after a
 * mark. The one program is shared, so rows, settings, the picked date and the main window are put
 * back.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelnoNo.Tests
{
    /// <summary>
    /// The sign-in window, the dialogs of the main window's menu and the queue's search, driven
    /// through their controls.
    /// </summary>
    [Collection("App")]
    public class DialogTests
    {
        private readonly AppFixture F;

        public DialogTests(AppFixture foFixture)
        {
            F = foFixture;
        }

        /// <summary>
        /// Waits for a visible window with that caption, reads its text and closes it, which lets
        /// the posted click's handler continue.
        /// </summary>
        private string CloseMessage(string fsCaption)
        {
            Form loBox = F.WaitForWindow(fsCaption);
            string lsText = F.MessageText(loBox);
            F.Close(loBox);
            return lsText;
        }

        [Fact]
        public void SignInRefusesEmptyFieldsAndAWrongPassword()
        {
            frmLogin loLogin = F.Ui(() =>
            {
                frmLogin loForm = new frmLogin();
                // Saved by the fixture's sign-in; off here so this window asks
                CommonVariables.moNPUSettings.IsAutoLogin = false;
                loForm.Show();
                return loForm;
            });
            try
            {
                int liFrom = F.Calls().Count;
                // The empty password is refused before any server call; no validate call follows
                // the mark.
                F.SignIn(loLogin, "demo", "", false);
                Assert.Equal("Please enter user name and password.", CloseMessage("Login"));
                Assert.Empty(F.Received("POST /api/npu/validate", liFrom));

                MasterForm loMasterForm = frmLogin.moMasterForm;
                F.SignIn(loLogin, "demo", "wrong", false);
                Assert.Equal("Invalid user name or password.", CloseMessage("Login"));
                // Only the wrong-password attempt reached the server, and the failure left the
                // main window in place.
                Assert.Equal("demo", (string)F.Received("POST /api/npu/validate", liFrom).Single()["UserName"]);
                Assert.Same(loMasterForm, frmLogin.moMasterForm);
            }
            finally
            {
                // The fixture's remember-me sign-in saved auto sign-in as on. Setting it back lets
                // later login windows, as in the next test, sign in by themselves.
                CommonVariables.moNPUSettings.IsAutoLogin = true;
                F.Close(loLogin);
            }
        }

        [Fact]
        public void RememberedUserSignsInAtTheNextStartWithoutAsking()
        {
            // Kept so the new main window and connection can be told from the fixture's.
            MasterForm loOldMasterForm = frmLogin.moMasterForm;
            HubConnection loOldConnection = SignalRClient.moHubConnection;
            int liFrom = F.Calls().Count;

            // A fresh window with no fields filled. The saved remember-me sign-in makes it
            // validate and open a new main window on its own.
            frmLogin loLogin = F.Ui(() =>
            {
                frmLogin loForm = new frmLogin();
                loForm.Show();
                return loForm;
            });

            AppFixture.WaitFor(() => frmLogin.moMasterForm != loOldMasterForm && SignalRClient.moHubConnection != loOldConnection
                && SignalRClient.moHubConnection.State == HubConnectionState.Connected && !F.Ui(() => MasterForm.moLoadingForm.Visible), "the new main window connected");
            // One validate call, for the saved user, and the login window is hidden afterwards.
            Assert.Equal("demo", (string)F.Received("POST /api/npu/validate", liFrom).Single()["UserName"]);
            Assert.False(F.Ui(() => loLogin.Visible));

            // The earlier run's window and connection give way to the new ones
            SignalRClient.mbStopConnect = true;
            // The flag is set only while the old connection stops, as the fixture's Dispose sets
            // it before its own stop.
            loOldConnection.StopAsync().Wait();
            SignalRClient.mbStopConnect = false;
            F.Ui(() => loOldMasterForm.Hide());
        }

        [Fact]
        public void MyPrintersSendsTheSharedPrintersToTheServer()
        {
            Form loDialog = F.OpenFromMenu("My Printers");
            string[] lsListed = F.Ui(() => F.Find<DataGridView>(loDialog, "dataGridView1").Rows.Cast<DataGridViewRow>()
                .Select(r => (string)r.Cells["PrinterName"].Value).OrderBy(n => n).ToArray());
            string lsPrefix = "\\\\" + CommonVariables.msMachineName + "\\";
            // The stub lists one printer per folder the fixture made, shown as
            // \\<machine>\<share>. Sorted here, that gives LASER then ZEBRA.
            Assert.Equal(new[] { lsPrefix + "LASER", lsPrefix + "ZEBRA" }, lsListed);

            int liFrom = F.Calls().Count;
            F.Click(loDialog, "btnUpdate");
            Assert.Equal("Printer List Updated", CloseMessage("Successfully Updated"));

            AppFixture.WaitFor(() => !F.Ui(() => loDialog.Visible), "the dialog closed");
            // The single updateuserprinters call since the mark holds a JSON array with one entry
            // per listed printer.
            JArray loSent = JArray.Parse((string)F.Calls().Skip(liFrom).Single(c => (string)c["name"] == "POST /api/npu/updateuserprinters")["body"]);
            Assert.Equal(lsListed, loSent.Select(p => (string)p["stPrinterName"]).OrderBy(n => n));
            Assert.All(loSent, p => Assert.Equal(7, (int)p["inUserID"]));
        }

        [Fact]
        public void ChangePrinterMovesTheSelectedRowsToAnotherPrinter()
        {
            string lsZebra = "\\\\" + CommonVariables.msMachineName + "\\ZEBRA";
            string lsLaser = "\\\\" + CommonVariables.msMachineName + "\\LASER";
            DataTable loTable = MasterForm.moPrintJobQueue.moDataTable;
            DataGridView loGrid = MasterForm.moPrintJobQueue.dataGridView1;
            // Two ZEBRA rows are added and made the grid's only selection, since the dialog acts
            // on the selected rows.
            F.Ui(() =>
            {
                foreach (int liID in new[] { 4301, 4302 })
                {
                    DataRow loRow = loTable.NewRow();
                    loRow["PUMLogID"] = liID;
                    loRow["Printer"] = lsZebra;
                    loTable.Rows.Add(loRow);
                }
                loGrid.ClearSelection();
                foreach (DataGridViewRow loRow in loGrid.Rows)
                    loRow.Selected = new[] { 4301, 4302 }.Contains(Convert.ToInt32(loRow.Cells["PUMLogID"].Value));
            });
            try
            {
                Form loDialog = F.OpenFromMenu("Change Printer");
                F.Click(loDialog, "button1");
                // Before another printer is picked, the click is refused with this box and the
                // dialog stays open.
                Assert.Equal("Please Select a different printer.", CloseMessage("Same printer selected"));

                int liFrom = F.Calls().Count;
                F.Ui(() => F.Find<ComboBox>(loDialog, "cbPrinterList").Text = lsLaser);
                F.Click(loDialog, "button1");

                AppFixture.WaitFor(() => !F.Ui(() => loDialog.Visible), "the dialog closed");
                JObject loSent = F.Received("POST /api/npu/changeprinter", liFrom).Single();
                // The IDs go as one comma-joined string, and both table rows take the new printer.
                Assert.Equal("4301,4302", (string)loSent["PUMLogIDs"]);
                Assert.Equal(lsLaser, (string)loSent["PrinterName"]);
                Assert.Equal(lsLaser, (string)F.Row(4301)["Printer"]);
                Assert.Equal(lsLaser, (string)F.Row(4302)["Printer"]);

                // The selected rows leave the queue while the dialog is open: nothing to move, it closes
                F.Ui(() =>
                {
                    loGrid.ClearSelection();
                    loGrid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt32(r.Cells["PUMLogID"].Value) == 4301).Selected = true;
                });
                loDialog = F.OpenFromMenu("Change Printer");
                F.Ui(() =>
                {
                    // After the dialog opened, row 4301 is removed and the selection cleared.
                    // ZEBRA differs from the rows' LASER, so the click passes the same-printer
                    // check and finds nothing to move.
                    loTable.Rows.Remove(F.Row(4301));
                    loGrid.ClearSelection();
                    F.Find<ComboBox>(loDialog, "cbPrinterList").Text = lsZebra;
                });
                liFrom = F.Calls().Count;
                F.Click(loDialog, "button1");
                AppFixture.WaitFor(() => !F.Ui(() => loDialog.Visible), "the dialog closed with no row to move");
                Assert.Empty(F.Received("POST /api/npu/changeprinter", liFrom));
            }
            finally
            {
                F.Ui(() =>
                {
                    // Select finds only rows still present, whether or not 4301 was already
                    // removed.
                    foreach (DataRow loRow in loTable.Select("PUMLogID IN (4301, 4302)"))
                        loTable.Rows.Remove(loRow);
                });
            }
        }

        [Fact]
        public void ColumnsSettingsHidesTheUncheckedColumns()
        {
            DataGridView loGrid = MasterForm.moPrintJobQueue.dataGridView1;
            Form loDialog = F.OpenFromMenu("Columns Settings");
            // The PrintFile and Size boxes are disabled, so those columns cannot be hidden.
            Assert.False(F.Ui(() => F.Find<CheckBox>(loDialog, "PrintFile").Enabled || F.Find<CheckBox>(loDialog, "Size").Enabled));
            F.Ui(() => F.Find<CheckBox>(loDialog, "SO").Checked = F.Find<CheckBox>(loDialog, "Color").Checked = false);
            F.Click(loDialog, "btnSave");
            AppFixture.WaitFor(() => !F.Ui(() => loDialog.Visible), "the dialog closed");
            try
            {
                // The hidden names are stored comma-joined, in memory and in the JSON file. The
                // grid hides exactly those columns, while Type stays shown.
                Assert.Equal("SO,Color", CommonVariables.moNPUSettings.HiddenColumns);
                Assert.Equal("SO,Color", (string)JObject.Parse(AppFixture.ReadShared(CommonVariables.msSettingJSONPath))["HiddenColumns"]);
                Assert.Equal(new[] { false, false, true }, F.Ui(() => new[] { loGrid.Columns["SO"].Visible, loGrid.Columns["Color"].Visible, loGrid.Columns["Type"].Visible }));

                loDialog = F.OpenFromMenu("Columns Settings");
                // Reopened, the dialog shows the saved choice, and the disabled boxes stay
                // checked.
                Assert.Equal(new[] { false, false, true, true, true }, F.Ui(() =>
                    new[] { "SO", "Color", "Type", "PrintFile", "Size" }.Select(c => F.Find<CheckBox>(loDialog, c).Checked).ToArray()));
            }
            finally
            {
                // Re-checking and saving shows the columns again for later tests.
                F.Ui(() => F.Find<CheckBox>(loDialog, "SO").Checked = F.Find<CheckBox>(loDialog, "Color").Checked = true);
                F.Click(loDialog, "btnSave");
                AppFixture.WaitFor(() => !F.Ui(() => loDialog.Visible), "the dialog closed");
            }
        }

        [Fact]
        public void SearchButtonListsTheJobsOfThePickedDate()
        {
            // Stored by the server for this user but meant for another machine, so only a search shows it
            DateTime ldYesterday = DateTime.Today.AddDays(-1);
            PrnGenerationMessage loJob = F.Job(4401, 44, "JOB4401.zip");
            loJob.MachineName = "OTHER-PC";
            // Noon yesterday falls inside the day the picker is set to.
            loJob.SubmittedOn = ldYesterday.AddHours(12);
            F.Send("PrintLogResponse", loJob);
            Form loMasterForm = frmLogin.moMasterForm;
            int liFrom = F.Calls().Count;

            F.Ui(() => F.Find<DateTimePicker>(loMasterForm, "dtpDate").Value = ldYesterday);
            F.Click(loMasterForm, "btnSearch");
            try
            {
                AppFixture.WaitFor(() => F.Row(4401) != null, "the job of yesterday");
                // The searchjobs call carries the picked date as a yyyyMMdd number.
                Assert.Equal(int.Parse(ldYesterday.ToString("yyyyMMdd")), (int)F.Received("POST /api/npu/searchjobs", liFrom).Single()["Date"]);
            }
            finally
            {
                // Searching today again takes the job back out of the queue.
                F.Ui(() => F.Find<DateTimePicker>(loMasterForm, "dtpDate").Value = DateTime.Today);
                F.Click(loMasterForm, "btnSearch");
                AppFixture.WaitFor(() => F.Row(4401) == null, "today's queue again");
            }
        }
    }
}
