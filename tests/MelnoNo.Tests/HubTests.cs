/*
 * Exercises the agent's SignalR connection: restarting it after a stop, retrying start and restart
 * until the hub answers, running a second hub client alongside the first, and sending the mail on
 * disconnect. SignalRClient keeps its connection and the mbStopConnect flag in static fields
 * shared with the running agent. Each test therefore sets them, restores them in a finally block
 * and leaves the fixture's connection in place. The retry test routes the hub through a local
 * relay that drops connections until opened. The mail test answers as a minimal SMTP server on the
 * fixture's SMTP port and collects the message text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Xunit;

namespace MelnoNo.Tests
{
    /// <summary>
    /// The hub connection's reconnect, the second hub client and the disconnect mail.
    /// </summary>
    [Collection("App")]
    public class HubTests
    {
        private readonly AppFixture F;

        public HubTests(AppFixture foFixture)
        {
            F = foFixture;
        }

        [Fact]
        public void ReconnectStartsTheStoppedConnectionAgain()
        {
            // Counts the "connected" calls the hub has seen so far, so a reconnect shows up as
            // exactly one more.
            int liConnected = F.Calls().Count(c => (string)c["name"] == "connected");
            // Stopped, as a hub that stops answering leaves it; mbStopConnect keeps the Closed
            // handler from restarting it itself
            SignalRClient.mbStopConnect = true;
            try
            {
                SignalRClient.moHubConnection.StopAsync().Wait();
                // Shown so the test can check that a successful reconnect hides it again.
                F.Ui(() => MasterForm.moLoadingForm.Show());

                new SignalRClient().ReconnectWithRetryAsync(SignalRClient.moHubConnection).Wait();
            }
            finally
            {
                // Cleared again so the connection's own restart works for later tests.
                SignalRClient.mbStopConnect = false;
            }

            Assert.Equal(HubConnectionState.Connected, SignalRClient.moHubConnection.State);
            Assert.False(F.Ui(() => MasterForm.moLoadingForm.Visible));
            Assert.Equal(liConnected + 1, F.Calls().Count(c => (string)c["name"] == "connected"));
        }

        [Fact]
        public void StartAndRestartAreTriedAgainUntilTheHubAnswers()
        {
            // The hub reached through a port that drops each connection until it is opened
            TcpListener loListener = new TcpListener(IPAddress.Loopback, 0);
            loListener.Start();
            int liDropped = 0;
            bool lbOpen = false;
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient loClient = loListener.AcceptTcpClient();
                    // While the relay is closed, each connection is counted and dropped, so a
                    // start attempt fails as if the hub were down.
                    if (!lbOpen)
                    {
                        liDropped++;
                        loClient.Close();
                        continue;
                    }
                    // Once the relay is open, bytes are copied both ways between the caller and
                    // the real hub on the fixture's port.
                    TcpClient loServer = new TcpClient("127.0.0.1", new Uri(F.BaseUrl).Port);
                    loClient.GetStream().CopyToAsync(loServer.GetStream());
                    loServer.GetStream().CopyToAsync(loClient.GetStream());
                }
            });
            // Kept so the fixture's connection can be put back after StartSignalR replaces the
            // static one.
            HubConnection loFixtureConnection = SignalRClient.moHubConnection;
            string lsSignalRURL = CommonVariables.msSignalRURL;
            // StartSignalR builds its connection from this URL, so it goes through the relay.
            CommonVariables.msSignalRURL = "http://127.0.0.1:" + ((IPEndPoint)loListener.LocalEndpoint).Port + "/";
            try
            {
                new SignalRClient().StartSignalR();
                // Opening only after a dropped attempt proves that the later connection came from
                // a retry.
                AppFixture.WaitFor(() => liDropped > 0, "a failed start");
                lbOpen = true;
                AppFixture.WaitFor(() => SignalRClient.moHubConnection.State == HubConnectionState.Connected && !F.Ui(() => MasterForm.moLoadingForm.Visible), "the start tried again");

                // Closed, and the first restart fails
                lbOpen = false;
                liDropped = 0;
                F.Ui(() => MasterForm.moLoadingForm.Show());
                // mbStopConnect is false here, so the Closed handler, not the test, must restart
                // the connection, and its first try is dropped.
                SignalRClient.moHubConnection.StopAsync().Wait();
                AppFixture.WaitFor(() => liDropped > 0, "a failed restart");
                lbOpen = true;
                AppFixture.WaitFor(() => SignalRClient.moHubConnection.State == HubConnectionState.Connected && !F.Ui(() => MasterForm.moLoadingForm.Visible), "the restart tried again");
            }
            finally
            {
                // Set before stopping so the relay connection is not restarted; after that, the
                // fixture's connection and URL are put back.
                SignalRClient.mbStopConnect = true;
                SignalRClient.moHubConnection.StopAsync().Wait();
                SignalRClient.moHubConnection = loFixtureConnection;
                SignalRClient.mbStopConnect = false;
                CommonVariables.msSignalRURL = lsSignalRURL;
                loListener.Stop();
            }
        }

        [Fact]
        public void SecondClientSendsAndReceivesOnTheSameHub()
        {
            string lsSignalRLog = F.AppPath("Log/SignalR_" + F.Today + ".txt");
            // Counts log lines naming DownloadMissingOnSearch; each client that handles the
            // command writes one.
            Func<int> loToggles = () => AppFixture.ReadShared(lsSignalRLog).Split('\n').Count(l => l.Contains(" DownloadMissingOnSearch "));
            bool lbBefore = CommonVariables.moNPUSettings.userSettings.DownloadMissingOnSearch;
            SignalRClient_v2 loClient = new SignalRClient_v2();
            // Fails if the second client is not connected within 30 seconds.
            Assert.True(loClient.StartAsync().Wait(30000));
            try
            {
                Assert.True(loClient.IsConnected);
                loClient.SendAsync("UpdateJobStatus", JsonConvert.SerializeObject(new JobPrintMessage { PUMLogId = 4501, Status = 3, UserID = CommonVariables.miUserID })).Wait();
                // A status sent by the second client is handled through UpdateJobStatus on the
                // same hub the agent uses.
                Assert.Equal(new[] { 3 }, F.Statuses(4501, "UpdateJobStatus"));

                // Both clients handle the command, each flipping the setting once
                int liBefore = loToggles();
                F.Send("Notification", "DownloadMissingOnSearch");
                AppFixture.WaitFor(() => loToggles() == liBefore + 2, "two toggles");
            }
            finally
            {
                loClient.StopAsync().Wait();
                // Puts the setting back and saves it, so the settings file ends as the test found
                // it.
                CommonVariables.moNPUSettings.userSettings.DownloadMissingOnSearch = lbBefore;
                CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
            }
            // Stopping disconnects only the second client.
            Assert.False(loClient.IsConnected);
        }

        [Fact]
        public void DisconnectMailGoesThroughTheSignInSmtpSettings()
        {
            // Listens on the port the sign-in SMTP settings point to, so the mail has to arrive
            // here.
            TcpListener loListener = new TcpListener(IPAddress.Loopback, F.SmtpPort);
            loListener.Start();
            Task<string> loMail = Task.Run(() =>
            {
                using (TcpClient loClient = loListener.AcceptTcpClient())
                using (StreamReader loReader = new StreamReader(loClient.GetStream(), Encoding.ASCII))
                using (StreamWriter loWriter = new StreamWriter(loClient.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    StringBuilder loData = new StringBuilder();
                    // The server greets and answers 250 to each command. After DATA it collects
                    // lines up to the lone "." that ends the message. QUIT ends the session and
                    // returns the collected text.
                    loWriter.WriteLine("220 localhost");
                    string lsLine;
                    while ((lsLine = loReader.ReadLine()) != null)
                    {
                        if (lsLine.StartsWith("DATA"))
                        {
                            loWriter.WriteLine("354 go on");
                            while ((lsLine = loReader.ReadLine()) != ".")
                                loData.AppendLine(lsLine);
                            loWriter.WriteLine("250 queued");
                        }
                        else if (lsLine.StartsWith("QUIT"))
                        {
                            loWriter.WriteLine("221 bye");
                            break;
                        }
                        else
                            loWriter.WriteLine("250 ok");
                    }
                    return loData.ToString();
                }
            });
            try
            {
                SendEmail.SendNotificationForDisconnect("MelnoNo disconnected");
                // Waits up to ten seconds for the whole session, through QUIT.
                Assert.True(loMail.Wait(10000), "no mail came");
            }
            finally
            {
                loListener.Stop();
            }

            // The message text holds the given subject, the recipient, the user name and this
            // machine's name.
            Assert.Contains("Subject: MelnoNo disconnected", loMail.Result);
            Assert.Contains("To: support@localhost", loMail.Result);
            Assert.Contains("User: demo", loMail.Result);
            Assert.Contains("Machine: " + CommonVariables.msMachineName, loMail.Result);
        }
    }
}
