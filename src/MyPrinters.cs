/*
 * A Windows Forms dialog shows the printers from Program.ListAvailablePrinters in a read-only grid
 * and keeps itself inside the master form while it is dragged. The update button turns every grid
 * row into a UserPrinters record tagged with the current user ID and posts them as JSON to
 * "updateuserprinters". A reply of "1" confirms and closes the form; any other reply shows a
 * failure and leaves it open.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoNo
{
    public class MyPrinters : Form
    {
        /// <summary>
        /// Last position where the form lay wholly inside the master form; it stays at (0,0) until
        /// the first accepted move.
        /// </summary>
        private Point MyPrintersLocation;
        private DataGridView dataGridView1;
        private Label label2;
        private Button btnUpdate;
        private IContainer components = null;

        public MyPrinters()
        {
            InitializeComponent();
        }

        private void MyPrinters_LocationChanged(object sender, EventArgs e)
        {
            Rectangle intersection = Rectangle.Intersect(frmLogin.moMasterForm.Bounds, this.Bounds);
            // The intersection equals this form's bounds only when the form is fully inside the
            // master form. Otherwise the move is undone.
            if (intersection == this.Bounds)
            {
                this.MyPrintersLocation = this.Location;
                return;
            }
            else
            {
                this.Location = this.MyPrintersLocation;
                return;
            }
        }

        private void MyPrinters_Load(object sender, EventArgs e)
        {
            dataGridView1.DataSource = Program.ListAvailablePrinters();
            // These widths assume the data source yields at least two columns.
            dataGridView1.Columns[0].Width = 314;
            dataGridView1.Columns[1].Width = 200;
        }

        private void btnImg_Click(object sender, EventArgs e)
        {
            Close();
        }

        private async void btnUpdate_Click(object sender, EventArgs e)
        {
            List<UserPrinters> passPrinters = new List<UserPrinters>();
            // AllowUserToAddRows is false, so no blank new-row entry is sent.
            foreach (DataGridViewRow eachPrinter in dataGridView1.Rows)
            {
                var objPrinter = new UserPrinters();
                {
                    objPrinter.inUserID = CommonVariables.miUserID;
                    // Convert.ToString turns a null cell value into an empty string.
                    objPrinter.stMachineName = Convert.ToString(eachPrinter.Cells["MachineName"].Value);
                    objPrinter.stPrinterName = Convert.ToString(eachPrinter.Cells["PrinterName"].Value);
                }
                passPrinters.Add(objPrinter);
            }
            if (await WebAPICall.WebAPIMethod_V2("updateuserprinters", JsonConvert.SerializeObject(passPrinters), CommonVariables.miUserID) == "1")
            {
                MessageBox.Show(this, "Printer List Updated", "Successfully Updated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            else
            {
                MessageBox.Show(this, "Exception", "Printer List Update failed", MessageBoxButtons.OK, MessageBoxIcon.Stop);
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
            DataGridViewCellStyle alternatingRowStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MyPrinters));
            this.dataGridView1 = new DataGridView();
            this.label2 = new Label();
            this.btnUpdate = new Button();
            ((ISupportInitialize)this.dataGridView1).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            alternatingRowStyle.BackColor = SystemColors.AppWorkspace;
            this.dataGridView1.AlternatingRowsDefaultCellStyle = alternatingRowStyle;
            this.dataGridView1.BackgroundColor = Color.White;
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            headerStyle.BackColor = Color.FromArgb(125, 125, 129);
            headerStyle.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            headerStyle.ForeColor = Color.White;
            headerStyle.SelectionBackColor = SystemColors.Highlight;
            headerStyle.SelectionForeColor = SystemColors.HighlightText;
            headerStyle.WrapMode = DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = headerStyle;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            cellStyle.BackColor = SystemColors.Window;
            cellStyle.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            cellStyle.ForeColor = SystemColors.ControlText;
            cellStyle.SelectionBackColor = SystemColors.Highlight;
            cellStyle.SelectionForeColor = SystemColors.HighlightText;
            cellStyle.WrapMode = DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = cellStyle;
            this.dataGridView1.EnableHeadersVisualStyles = false;
            this.dataGridView1.GridColor = Color.White;
            this.dataGridView1.Location = new Point(12, 53);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            this.dataGridView1.Size = new Size(562, 196);
            this.dataGridView1.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new Point(12, 263);
            this.label2.Name = "label2";
            this.label2.Size = new Size(283, 13);
            this.label2.TabIndex = 42;
            this.label2.Text = "* Please share your printer to appear in the list above.";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Font = new Font("Segoe UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnUpdate.ForeColor = Color.FromArgb(0, 0, 0);
            this.btnUpdate.Location = new Point(12, 15);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new Size(142, 32);
            this.btnUpdate.TabIndex = 43;
            this.btnUpdate.Text = "Update Printer List";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new EventHandler(this.btnUpdate_Click);
            // 
            // MyPrinters
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(586, 285);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dataGridView1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MyPrinters";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "My Printers";
            this.Load += new EventHandler(this.MyPrinters_Load);
            this.LocationChanged += new EventHandler(this.MyPrinters_LocationChanged);
            ((ISupportInitialize)this.dataGridView1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
