/*
 * Shows one check box per print-queue grid column so the user can choose which columns are
 * visible, and saves the choice. Loading collects the grid's column names into shared static lists
 * and skips columns named in the HiddenColumns app setting. Each box is checked unless its column
 * is in the user's saved hidden list. Saving writes the unchecked box names back to the user
 * settings and applies visibility to the grid. The form also snaps back if dragged partly outside
 * the main window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace MelnoNo
{
    public class frmColumnsSetting : Form
    {
        private Button btnSave;
        private IContainer components = null;

        public frmColumnsSetting()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Static, so it outlives the form; Load clears and refills it, and InitializeGrid walks
        /// the names filled by the last load.
        /// </summary>
        public static List<string> moColumnsList = new List<string>();

        /// <summary>
        /// Columns listed in the HiddenColumns app setting; they get no check box, and
        /// InitializeGrid leaves their visibility alone.
        /// </summary>
        public static List<string> moHideColumnList = new List<string>();

        public static int miCount = 0;
        private void frmColumnsSetting_Load(object sender, EventArgs e)
        {
            // Clearing first stops the static lists from collecting duplicate names each time the
            // form is opened.
            moColumnsList.Clear();
            moHideColumnList.Clear();
            InitializeSetting();
        }

        void InitializeSetting()
        {
            int ciCount = 0;
            int ciChkTop = 32;
            int ciChkLeft = 38;

            MasterForm.moPrintJobQueue.dataGridView1.Invoke(new Action(delegate ()
            {
                for (int liCount = 0; liCount < MasterForm.moPrintJobQueue.dataGridView1.ColumnCount; liCount++)
                {
                    moColumnsList.Add(MasterForm.moPrintJobQueue.dataGridView1.Columns[liCount].Name);
                }
            }));

            foreach (string item in ConfigurationManager.AppSettings["HiddenColumns"].Split(','))
            {
                moHideColumnList.Add(item);
            }            

            // The user's saved hidden columns; an empty setting splits into one empty entry, which
            // matches no column name.
            string[] lsHiddencolumns = Convert.ToString(CommonVariables.moNPUSettings.HiddenColumns).Split(',');
            List<string> lsSelectedColumns = new List<string>();
            if (lsHiddencolumns != null)
            {
                foreach (var item in lsHiddencolumns)
                {
                    lsSelectedColumns.Add(item);
                }
            }

            foreach (var lsColumnName in moColumnsList)
            {
                if (!moHideColumnList.Where(o => string.Equals(lsColumnName, o, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    CheckBox chkbox = new CheckBox();
                    // The label gets no text; its panel is still added to the form, and only the
                    // check box is placed at the computed position.
                    Label lbl = new Label();
                    Panel pnl = new Panel();

                    lbl.AutoSize = true;
                    lbl.Font = new Font("Arial", 10f);
                    lbl.Name = "lbl" + lsColumnName;
                    lbl.Padding = new Padding(0, 3, 0, 0);

                    pnl.TabIndex = 2;
                    pnl.Height = 22;
                    pnl.AutoSize = true;
                    pnl.Controls.Add(lbl);
                    this.Controls.Add(pnl);

                    chkbox.AutoSize = true;
                    // PrintFile and Size are always shown: their boxes are checked and disabled,
                    // so Save never lists them as hidden.
                    if (lsColumnName == "PrintFile"
                            || lsColumnName == "Size")
                    {
                        chkbox.CheckState = CheckState.Checked;
                        chkbox.Enabled = false;
                    }
                    else
                    {
                        if (lsSelectedColumns.Where(o => string.Equals(lsColumnName, o, StringComparison.OrdinalIgnoreCase)).Any())
                            chkbox.CheckState = CheckState.Unchecked;
                        else
                            chkbox.CheckState = CheckState.Checked;
                    }

                    chkbox.Font = new Font("Arial", 10f);
                    chkbox.Location = new Point(ciChkLeft, ciChkTop);
                    chkbox.Name = lsColumnName;
                    chkbox.Size = new Size(95, 22);
                    chkbox.TabIndex = 68;
                    chkbox.Text = lsColumnName;
                    chkbox.UseVisualStyleBackColor = true;

                    this.Controls.Add(chkbox);
                    // Lays boxes out three to a row: lefts 38, 288 and 538, then the third box
                    // resets the left to 38 and moves the top down 35, from 32 to 67.
                    if (ciCount < 2)
                    {
                        ciCount += 1;
                        ciChkLeft += 250;
                    }
                    else
                    {
                        ciCount = 0;
                        ciChkTop += 35;
                        ciChkLeft = 38;
                    }
                }
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            StringBuilder lsBuilder = new StringBuilder();
            try
            {
                foreach (Control c in Controls)
                {
                    // Exact type match, so only the generated column boxes are read; the labels
                    // and panels are skipped.
                    if (c.GetType() == typeof(CheckBox))
                    {
                        if (((CheckBox)c).Checked == false)
                        {
                            lsBuilder.Append(c.Name.Trim() + ",");
                        }
                    }
                }
                if (lsBuilder.Length > 0)
                {
                    lsBuilder.Length--;
                    CommonVariables.moNPUSettings.HiddenColumns = lsBuilder.ToString();
                    CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                    InitializeGrid();
                }
                else
                {
                    // With nothing unchecked, appending and then removing one comma leaves the
                    // empty string, which is saved so every optional column is shown again.
                    lsBuilder.Append(",");
                    lsBuilder.Length--;
                    CommonVariables.moNPUSettings.HiddenColumns = lsBuilder.ToString();
                    CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                    InitializeGrid();
                }
                Close();
            }
            catch (Exception ex)
            {
                // A failure is logged and the form stays open, since Close is skipped.
                CommonFunction.CreateErrorLog("frmHidden.cs:btnSave_Click", ex.Message, ex.StackTrace, CommonFunction.ErrorCase.General);
            }
        }

        private void frmColumnsSetting_LocationChanged(object sender, EventArgs e)
        {
            // The form may only sit fully inside the main window: a position inside is remembered,
            // and any move that leaves it goes back to the last remembered spot, which is (0,0)
            // until one has been recorded.
            Rectangle r = Rectangle.Intersect(frmLogin.moMasterForm.Bounds, this.Bounds);
            if (r == this.Bounds) // Completely within the main window
            {
                frmSettingsLocation = this.Location;
            }
            else
            {
                this.Location = frmSettingsLocation;
            }
        }

        private Point frmSettingsLocation;

        void InitializeGrid()
        {
            string[] lsHiddencolumns = Convert.ToString(CommonVariables.moNPUSettings.HiddenColumns).Split(',');
            if (lsHiddencolumns != null)
            {
                foreach (var lsColumnsName in moColumnsList)
                {
                    if (!moHideColumnList.Where(o => string.Equals(lsColumnsName, o, StringComparison.OrdinalIgnoreCase)).Any())
                    {
                        // A case-insensitive match against the saved list hides the column; every
                        // other column that had a box is made visible.
                        if (lsHiddencolumns.Where(o => string.Equals(lsColumnsName, o, StringComparison.OrdinalIgnoreCase)).Any())
                        {
                            MasterForm.moPrintJobQueue.dataGridView1.Columns[lsColumnsName].Visible = false;
                        }
                        else
                        {
                            MasterForm.moPrintJobQueue.dataGridView1.Columns[lsColumnsName].Visible = true;
                        }
                    }
                }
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmColumnsSetting));
            btnSave = new Button();
            SuspendLayout();
            btnSave.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnSave.Location = new Point(319, 240);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(75, 23);
            btnSave.TabIndex = 0;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += new EventHandler(btnSave_Click);
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(706, 275);
            Controls.Add(btnSave);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmColumnsSetting";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Columns Settings";
            Load += new EventHandler(frmColumnsSetting_Load);
            LocationChanged += new EventHandler(frmColumnsSetting_LocationChanged);
            ResumeLayout(false);
        }
    }
}
