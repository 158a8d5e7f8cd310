using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelnoNo.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// One run of the program for all tests: the stand-in server on a free port of 127.0.0.1, two
    /// stand-in printers, and MelnoNo started as Program.Main starts it, signed in as the example
    /// user through its login window, with the main window's queue connected to the hub.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "MelnoNoTests_" + Guid.NewGuid().ToString("N"));
        public readonly string Printers;
        public readonly string Files;
        public readonly string BaseUrl;
        public readonly int SmtpPort = FreePort();
        public readonly string Today = DateTime.Today.ToString("yyyyMMdd");
        public frmLogin LoginForm;
        private readonly Process moServer;
        private readonly HttpClient moHttp = new HttpClient();

        public AppFixture()
        {
            string lsRepo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            Printers = Path.Combine(Root, "printers");
            Directory.CreateDirectory(Path.Combine(Printers, "ZEBRA"));
            Directory.CreateDirectory(Path.Combine(Printers, "LASER"));
            Files = Path.Combine(Root, "files");
            Directory.CreateDirectory(Files);
            Environment.SetEnvironmentVariable("STUB_PRINTERS", Printers);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(lsRepo, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            moServer = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(lsRepo, "stubs/NpuServer/bin/Debug/net10.0/NpuServer.dll") + "\" --urls " + BaseUrl
                + " --files \"" + Files + "\" --LatestVersion=9.0.0.0 --SmtpPort=" + SmtpPort) { UseShellExecute = false });
            WaitFor(() => { try { Calls(); return true; } catch { return false; } }, "the stand-in server");

            CommonVariables.msWebAPIURL = BaseUrl;
            CommonVariables.msUserAppDataPath = Root + "/app\\";
            CommonVariables.msCredentialsPath = CommonVariables.msUserAppDataPath + "Credentials.dat";
            CommonVariables.msSettingJSONPath = CommonVariables.msUserAppDataPath + "NPUSettings.json";

            Thread loUiThread = new Thread(() =>
            {
                LoginForm = new frmLogin();
                Application.Run(LoginForm);
            });
            loUiThread.SetApartmentState(ApartmentState.STA);
            loUiThread.IsBackground = true;
            loUiThread.Start();
            WaitFor(() => LoginForm != null && LoginForm.IsHandleCreated, "the login window");
            SignIn(LoginForm, "demo", "demo123", true);
            WaitFor(() => frmLogin.moMasterForm != null && SignalRClient.moHubConnection != null
                && SignalRClient.moHubConnection.State == HubConnectionState.Connected && !Ui(() => MasterForm.moLoadingForm.Visible), "the main window connected");
        }

        public void SignIn(frmLogin foLoginForm, string fsUserName, string fsPassword, bool fbRememberMe)
        {
            foLoginForm.BeginInvoke((Action)delegate
            {
                foLoginForm.Controls["txtUserName"].Text = fsUserName;
                foLoginForm.Controls["txtPassword"].Text = fsPassword;
                ((CheckBox)foLoginForm.Controls["chkRememberMe"]).Checked = fbRememberMe;
                ((Button)foLoginForm.Controls["btnLogin"]).PerformClick();
            });
        }

        public void Ui(Action foAction)
        {
            LoginForm.Invoke(foAction);
        }

        public T Ui<T>(Func<T> foFunc)
        {
            return (T)LoginForm.Invoke(foFunc);
        }

        /// <summary>
        /// The open window of that title (a dialog or a message box), once it shows.
        /// </summary>
        public Form WaitForWindow(string fsTitle)
        {
            Form loForm = null;
            WaitFor(() => (loForm = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == fsTitle && f.Visible))) != null, "the window " + fsTitle);
            return loForm;
        }

        public void Close(Form foForm)
        {
            Ui(() => foForm.Close());
        }

        /// <summary>
        /// Clicks the main window's menu item of that text, as the user does, and returns the
        /// dialog it opens (each dialog bears its menu item's text).
        /// </summary>
        public Form OpenFromMenu(string fsText)
        {
            MasterForm loMasterForm = frmLogin.moMasterForm;
            loMasterForm.BeginInvoke((Action)(() => loMasterForm.MainMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == fsText).PerformClick()));
            return WaitForWindow(fsText);
        }

        public T Find<T>(Form foForm, string fsName) where T : Control
        {
            return (T)Ui(() => foForm.Controls.Find(fsName, true).Single());
        }

        /// <summary>
        /// Clicks the button without waiting, since the click may open a modal message box.
        /// </summary>
        public void Click(Form foForm, string fsButton)
        {
            Button loButton = Find<Button>(foForm, fsButton);
            foForm.BeginInvoke((Action)(() => loButton.PerformClick()));
        }

        /// <summary>
        /// The text of a message box: Mono's MessageBoxForm keeps it in msgbox_text.
        /// </summary>
        public string MessageText(Form foBox)
        {
            return (string)foBox.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(foBox);
        }

        public void Send(string fsMethod, object foBody)
        {
            moHttp.PostAsync(BaseUrl + "stub/send/" + fsMethod, new StringContent(foBody as string ?? JsonConvert.SerializeObject(foBody), Encoding.UTF8, "text/plain")).Result.EnsureSuccessStatusCode();
        }

        public JArray Calls()
        {
            return JArray.Parse(moHttp.GetStringAsync(BaseUrl + "stub/calls").Result);
        }

        /// <summary>
        /// Bodies of the calls of that name received after the first fiFrom calls.
        /// </summary>
        public JObject[] Received(string fsName, int fiFrom = 0)
        {
            return Calls().Skip(fiFrom).Where(c => (string)c["name"] == fsName).Select(c => JObject.Parse((string)c["body"])).ToArray();
        }

        /// <summary>
        /// The statuses reported for one job, in order, through the Web API ("api") or the hub.
        /// </summary>
        public int[] Statuses(int fiPUMLogID, string fsName = "POST /api/npu/UpdateJobStatus")
        {
            return Received(fsName).Where(b => (int)b["PUMLogId"] == fiPUMLogID).Select(b => (int)b["Status"]).ToArray();
        }

        /// <summary>
        /// A job as the server pushes it, for this machine and today.
        /// </summary>
        public PrnGenerationMessage Job(int fiPUMLogID, int fiItemID, string fsFileName, int fiPRNType = 1, int fiCase = 101, string fsPrinter = "ZEBRA")
        {
            return new PrnGenerationMessage
            {
                PUMLogID = fiPUMLogID,
                PRNID = fiPUMLogID + 5000,
                ItemID = fiItemID,
                UserID = CommonVariables.miUserID,
                PrinterName = "\\\\" + CommonVariables.msMachineName + "\\" + fsPrinter,
                PrnFileName = fsFileName,
                PRNType = fiPRNType,
                Case = fiCase,
                MachineName = CommonVariables.msMachineName,
                SubmittedOn = DateTime.Now,
                PrintQty = 1,
                Status = 0
            };
        }

        /// <summary>
        /// Puts a zip holding one file on the server, under its files folder.
        /// </summary>
        public void PublishZip(string fsZipPath, string fsEntryName, string fsContent)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Files, fsZipPath)));
            using (ZipFile loZip = new ZipFile())
            {
                loZip.AddEntry(fsEntryName, fsContent);
                loZip.Save(Path.Combine(Files, fsZipPath));
            }
        }

        public string AppPath(string fsRelative)
        {
            return Path.Combine(Root, "app", fsRelative);
        }

        public string PrinterFile(string fsFileName, string fsPrinter = "ZEBRA")
        {
            return Path.Combine(Printers, fsPrinter, fsFileName);
        }

        /// <summary>
        /// What the stand-in printer received under that name, once it is there (cmd copies it
        /// after the agent moves on).
        /// </summary>
        public string Printed(string fsFileName, string fsPrinter = "ZEBRA")
        {
            WaitFor(() => File.Exists(PrinterFile(fsFileName, fsPrinter)), fsFileName + " printed");
            return File.ReadAllText(PrinterFile(fsFileName, fsPrinter));
        }

        /// <summary>
        /// Reads a file the program may be writing; Mono keeps Windows' sharing rules, so a plain
        /// read would make the program's own write of it fail.
        /// </summary>
        public static string ReadShared(string fsPath)
        {
            using (StreamReader loReader = new StreamReader(new FileStream(fsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return loReader.ReadToEnd();
            }
        }

        public System.Data.DataRow Row(int fiPUMLogID)
        {
            return Ui(() => MasterForm.moPrintJobQueue.moDataTable.Select("PUMLogID = " + fiPUMLogID).FirstOrDefault());
        }

        public static void WaitFor(Func<bool> foCondition, string fsWhat, int fiSeconds = 30)
        {
            Stopwatch loStopwatch = Stopwatch.StartNew();
            while (!foCondition())
            {
                if (loStopwatch.Elapsed.TotalSeconds > fiSeconds)
                    throw new TimeoutException("Waited " + fiSeconds + " s for " + fsWhat);
                Thread.Sleep(100);
            }
        }

        public static int FreePort()
        {
            TcpListener loListener = new TcpListener(IPAddress.Loopback, 0);
            loListener.Start();
            int liPort = ((IPEndPoint)loListener.LocalEndpoint).Port;
            loListener.Stop();
            return liPort;
        }

        public void Dispose()
        {
            CommonVariables.mbLogOut = true;
            SignalRClient.mbStopConnect = true;
            try
            {
                SignalRClient.moHubConnection.StopAsync().Wait(5000);
                Ui(() => Application.Exit());
            }
            catch
            {
            }
            try
            {
                moServer.Kill();
            }
            catch
            {
            }
            try
            {
                Directory.Delete(Root, true);
            }
            catch
            {
            }
        }
    }
}
