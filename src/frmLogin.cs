/*
 * Signs the user in and opens MasterForm, either from the Login button or, on Load, from saved
 * credentials when Remember me and auto sign-in are both set. Both paths use Login, which sends a
 * SHA-256 hex of the password to the "validate" web call. On a positive user ID it copies the
 * returned user data, URLs and hub header key into CommonVariables and saves the settings. When
 * Remember me is ticked it also saves the encrypted credentials. Any failure is logged and shown
 * as an invalid sign-in.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MelnoNo
{
    /// <summary>
    /// Sign-in window: checks the user with the server's validate call, then opens the main
    /// window. Saved credentials with Remember me sign in without asking.
    /// </summary>
    public class frmLogin : Form
    {
        /// <summary>
        /// Set by each successful Login to the MasterForm it opens; being static, it can be reached
        /// without an instance of this form.
        /// </summary>
        public static MasterForm moMasterForm;

        private Label lblUserName;
        private Label lblPassword;
        private TextBox txtUserName;
        private TextBox txtPassword;
        private CheckBox chkRememberMe;
        private Button btnLogin;
        private IContainer components = null;

        public frmLogin()
        {
            InitializeComponent();
            // Loaded here because frmLogin_Load reads RememberMe and IsAutoLogin from these
            // settings.
            CommonVariables.moNPUSettings = CommonFunction.LoadNPUSettings();
        }

        private async void frmLogin_Load(object sender, EventArgs e)
        {
            chkRememberMe.Checked = CommonVariables.moNPUSettings.RememberMe;
            // Auto sign-in needs all three conditions; with only RememberMe set, the box is ticked
            // but the fields stay empty.
            if (CommonVariables.moNPUSettings.RememberMe && CommonVariables.moNPUSettings.IsAutoLogin && File.Exists(CommonVariables.msCredentialsPath))
            {
                // The stored text is user name, "\n", password; a split count of 2 keeps later
                // newlines inside the password, so "u1\npa\nss" gives "u1" and "pa\nss".
                string[] lsCredentials = WebEncriptDecript.Decrypt(File.ReadAllText(CommonVariables.msCredentialsPath)).Split(new[] { '\n' }, 2);
                txtUserName.Text = lsCredentials[0];
                // Text with no newline gives an empty password, which Login then rejects with the
                // warning.
                txtPassword.Text = lsCredentials.Length > 1 ? lsCredentials[1] : string.Empty;
                // After Load: the sign-in can finish without pausing, and its Hide() inside Load
                // would be undone when the window is then shown
                await Task.Yield();
                await Login();
            }
        }

        private async void btnLogin_Click(object sender, EventArgs e)
        {
            await Login();
        }

        private async Task Login()
        {
            // The user name needs a non-blank character, but the password is only checked for
            // being empty, so an all-space password is sent.
            if (string.IsNullOrWhiteSpace(txtUserName.Text) || string.IsNullOrEmpty(txtPassword.Text))
            {
                MessageBox.Show(this, "Please enter user name and password.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Disabled for the whole attempt so a second click cannot start an overlapping
            // sign-in; the finally block re-enables it after every return inside the try as well.
            btnLogin.Enabled = false;
            try
            {
                ValidateUser loValidateUser = new ValidateUser
                {
                    UserName = txtUserName.Text.Trim(),
                    HashedPassword = GetSHA256Hex(txtPassword.Text),
                    Version = CommonVariables.msVersion,
                    MachineName = CommonVariables.msMachineName,
                    MachineUser = Environment.UserName,
                    IP = GetLocalIP()
                };
                // The string "ERROR" is treated as an unreachable server; any other reply is
                // parsed as a ValidateUserResult.
                string lsResult = await WebAPICall.WebAPIMethod_V2("validate", JsonConvert.SerializeObject(loValidateUser), 0);
                if (lsResult == "ERROR")
                {
                    MessageBox.Show(this, "Unable to reach the print server. Please try again later.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ValidateUserResult loResult = JsonConvert.DeserializeObject<ValidateUserResult>(lsResult);
                // A reply that parses to null, or a user ID of zero or less, counts as rejected
                // credentials.
                if (loResult == null || loResult.inUserID <= 0)
                {
                    MessageBox.Show(this, "Invalid user name or password.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                CommonVariables.miUserID = loResult.inUserID;
                CommonVariables.miUserType = Convert.ToInt32(loResult.tiUserType);
                CommonVariables.msUserName = loValidateUser.UserName;
                CommonVariables.moValidateUser = loValidateUser;
                CommonVariables.moValidateUserResult = loResult;
                // The hub key and the URLs exist only after a successful validate, so code reading
                // them depends on Login having finished.
                CommonVariables.msSignalRHeader = loResult.stHeaderKey;
                CommonVariables.msBaseApplicationURL = loResult.stApplicationURL;
                CommonVariables.msBaseDownloadURL = loResult.stFileDomainURL;
                CommonVariables.msSignalRURL = loResult.stSignalRURL;

                CommonVariables.moNPUSettings.RememberMe = chkRememberMe.Checked;
                // Both flags follow the box, so signing in with it unticked stops the auto sign-in
                // on the next start.
                CommonVariables.moNPUSettings.IsAutoLogin = chkRememberMe.Checked;
                CommonVariables.moNPUSettings.LastLoginDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                if (chkRememberMe.Checked)
                    File.WriteAllText(CommonVariables.msCredentialsPath, WebEncriptDecript.Encrypt(loValidateUser.UserName + "\n" + txtPassword.Text));

                moMasterForm = new MasterForm();
                moMasterForm.Show();
                // The form is hidden rather than closed, so it and its fields stay alive.
                Hide();
            }
            catch (Exception ex)
            {
                // Every exception, including a reply that is not valid JSON, is logged and then
                // reported to the user as invalid credentials.
                CommonFunction.CreateErrorLog("frmLogin:Login", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
                MessageBox.Show(this, "Invalid user name or password.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnLogin.Enabled = true;
            }
        }

        private static string GetSHA256Hex(string fsText)
        {
            using (SHA256 loSHA256 = SHA256.Create())
            {
                // Each of the 32 hash bytes becomes two lowercase hex digits ("x2" turns 10 into
                // "0a"), giving 64 characters.
                return string.Concat(loSHA256.ComputeHash(Encoding.UTF8.GetBytes(fsText)).Select(b => b.ToString("x2")));
            }
        }

        private static string GetLocalIP()
        {
            try
            {
                // This picks the first IPv4 address; if there is none, FirstOrDefault gives null,
                // which Convert.ToString turns into an empty string.
                return Convert.ToString(Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork));
            }
            catch
            {
                // A DNS failure also gives an empty string, so sign-in goes ahead without an IP.
                return string.Empty;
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

        /// <summary>
        /// AcceptButton makes Enter in either box press Login, and the Load handler that runs the
        /// auto sign-in is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            lblUserName = new Label();
            lblPassword = new Label();
            txtUserName = new TextBox();
            txtPassword = new TextBox();
            chkRememberMe = new CheckBox();
            btnLogin = new Button();
            SuspendLayout();
            lblUserName.AutoSize = true;
            lblUserName.Font = new Font("Segoe UI", 10f);
            lblUserName.Location = new Point(23, 25);
            lblUserName.Name = "lblUserName";
            lblUserName.Text = "User Name";
            lblPassword.AutoSize = true;
            lblPassword.Font = new Font("Segoe UI", 10f);
            lblPassword.Location = new Point(23, 62);
            lblPassword.Name = "lblPassword";
            lblPassword.Text = "Password";
            txtUserName.Font = new Font("Segoe UI", 10f);
            txtUserName.Location = new Point(115, 22);
            txtUserName.Name = "txtUserName";
            txtUserName.Size = new Size(200, 25);
            txtUserName.TabIndex = 0;
            txtPassword.Font = new Font("Segoe UI", 10f);
            txtPassword.Location = new Point(115, 59);
            txtPassword.Name = "txtPassword";
            txtPassword.PasswordChar = '*';
            txtPassword.Size = new Size(200, 25);
            txtPassword.TabIndex = 1;
            chkRememberMe.AutoSize = true;
            chkRememberMe.Font = new Font("Segoe UI", 10f);
            chkRememberMe.Location = new Point(115, 95);
            chkRememberMe.Name = "chkRememberMe";
            chkRememberMe.TabIndex = 2;
            chkRememberMe.Text = "Remember me";
            chkRememberMe.UseVisualStyleBackColor = true;
            btnLogin.Font = new Font("Segoe UI", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnLogin.Location = new Point(115, 128);
            btnLogin.Name = "btnLogin";
            btnLogin.Size = new Size(90, 30);
            btnLogin.TabIndex = 3;
            btnLogin.Text = "Login";
            btnLogin.UseVisualStyleBackColor = true;
            btnLogin.Click += new EventHandler(btnLogin_Click);
            AcceptButton = btnLogin;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(340, 180);
            Controls.Add(lblUserName);
            Controls.Add(lblPassword);
            Controls.Add(txtUserName);
            Controls.Add(txtPassword);
            Controls.Add(chkRememberMe);
            Controls.Add(btnLogin);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "frmLogin";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "MelnoNo Login";
            Load += new EventHandler(frmLogin_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
