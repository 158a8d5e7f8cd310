/*
 * Lets the user move the selected print jobs to another printer. On load, the combo box is filled
 * from the available printer list and preset to the current printer. On Submit, rows in the shared
 * job queue table whose IDs are in the selected set get the new printer name, and the selected set
 * is cleared. The IDs are then sent to the web API as a comma-separated list before the form
 * closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelnoNo
{
    public class ChangePrinter : Form
    {
        private ComboBox cbPrinterList;
        private Button button1;
        private IContainer components = null;

        public ChangePrinter()
        {
            InitializeComponent();
        }

        private void ChangePrinter_Load(object sender, EventArgs e)
        {
            System.Data.DataTable dtPrinterQueues = Program.ListAvailablePrinters();
            cbPrinterList.DataSource = dtPrinterQueues;
            cbPrinterList.DisplayMember = "PrinterName";
            cbPrinterList.ValueMember = "PrinterName";
            cbPrinterList.Text = PrintJobQueue.msSeletedPrinter;
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            // Choosing the printer already in use shows a warning and leaves the form open, so
            // nothing is changed or sent.
            if (PrintJobQueue.msSeletedPrinter != cbPrinterList.Text)
            {
                System.Text.StringBuilder loselectedPUMLids = new System.Text.StringBuilder();
                lock (MasterForm.moPrintJobQueue.moDataTable)
                {
                    // Invoke runs the loop on the grid's thread and returns only when it is done,
                    // so the ID list is complete once the lock is released.
                    MasterForm.moPrintJobQueue.dataGridView1.Invoke(new Action(delegate ()
                    {
                        foreach (System.Data.DataRow dr in MasterForm.moPrintJobQueue.moDataTable.Rows)
                        {
                            if (PrintJobQueue.moSelectedAutoIds.Contains(dr["PUMLogID"].ToString()))
                            {
                                dr["Printer"] = cbPrinterList.Text;
                                loselectedPUMLids.Append(dr["PUMLogID"].ToString() + ",");
                            }
                        }
                    }));
                }
                // The selection is cleared even when no row matched, so a later change starts from
                // an empty set.
                PrintJobQueue.moSelectedAutoIds.Clear();
                // No selected row is left in the queue: there is nothing to move.
                if (loselectedPUMLids.Length == 0)
                {
                    Close();
                    return;
                }
                // Drops the trailing comma: IDs 12 and 15 give "12,15," and then "12,15".
                loselectedPUMLids.Length--;
                var printerName = new ChangePrinterName();
                printerName.PrinterName = cbPrinterList.Text;
                printerName.PUMLogIDs = loselectedPUMLids.ToString();
                await WebAPICall.WebAPIMethod_V2("changeprinter", Newtonsoft.Json.JsonConvert.SerializeObject(printerName), CommonVariables.miUserID, 0);
                Close();
            }
            else
            {
                MessageBox.Show(this, "Please Select a different printer.", "Same printer selected", MessageBoxButtons.OK);
            }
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ChangePrinter));
            cbPrinterList = new ComboBox();
            button1 = new Button();
            SuspendLayout();
            cbPrinterList.Font = new Font("Segoe UI", 10f);
            cbPrinterList.FormattingEnabled = true;
            cbPrinterList.Location = new Point(23, 19);
            cbPrinterList.Name = "cbPrinterList";
            cbPrinterList.Size = new Size(292, 25);
            cbPrinterList.TabIndex = 0;
            cbPrinterList.Text = "Please select a printer";
            button1.Font = new Font("Segoe UI", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            button1.Location = new Point(134, 54);
            button1.Name = "button1";
            button1.Size = new Size(69, 30);
            button1.TabIndex = 2;
            button1.Text = "Submit";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(336, 107);
            Controls.Add(button1);
            Controls.Add(cbPrinterList);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ChangePrinter";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Change Printer";
            Load += new EventHandler(ChangePrinter_Load);
            ResumeLayout(false);
        }
    }
}
