/*
 * Builds a fixed, centred, always-on-top dialog with no control box or taskbar button, holding
 * only a label that fills the window and shows a connecting message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoNo
{
    /// <summary>
    /// Small window shown while the agent connects, or reconnects, to the print server's hub.
    /// </summary>
    public class frmLoading : Form
    {
        private Label lblMessage;
        private IContainer components = null;

        public frmLoading()
        {
            InitializeComponent();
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
            lblMessage = new Label();
            SuspendLayout();
            lblMessage.Dock = DockStyle.Fill;
            lblMessage.Font = new Font("Segoe UI", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblMessage.Name = "lblMessage";
            lblMessage.Text = "Connecting to the print server...";
            lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(300, 80);
            Controls.Add(lblMessage);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "frmLoading";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "MelnoNo";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
