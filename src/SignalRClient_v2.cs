/*
 * Keeps one SignalR hub connection for the print utility client and turns messages pushed by the
 * server into printing, settings and maintenance actions. The constructor builds the connection
 * and registers every handler. StartAsync then connects. Both a failed start and a Closed event
 * fall into ReconnectAsync, which retries every five seconds until it connects or the shared
 * cancellation token is cancelled; StopAsync cancels that token first, which ends the loop. Print
 * messages are filtered by machine name and passed to PrintPrn_cls on the thread pool, while
 * Notification strings toggle and save settings, start background jobs or restart the application.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PrintUtility;
using static MelnoNo.CommonFunction;
using static MelnoNo.CommonVariables;

namespace MelnoNo
{
    public class SignalRClient_v2
    {
        /// <summary>
        /// Shared by StartAsync, ReconnectAsync and StopAsync. Nothing in this class replaces or
        /// resets it, so once StopAsync cancels it, any later reconnect loop on this instance ends
        /// at its first check.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Static, so it is shared by every instance. In this class it is only written, by the
        /// IsLoggedIn handler.
        /// </summary>
        public static bool mbStopConnect;

        private HubConnection _connection;
        /// <summary>
        /// True only in the Connected state; a null connection compares as null, so the result is
        /// false.
        /// </summary>
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;

        //Constructor
        public SignalRClient_v2()
        {
            // Initialize the hub connection
            InitializeConnection();
        }
        /// <summary>
        /// Runs once from the constructor. Every handler is registered here, before StartAsync, so
        /// no server message can arrive without a handler.
        /// </summary>
        private void InitializeConnection()
        {
            // The hub name is appended with no separator, so msSignalRURL must already end with
            // "/" for the path to be formed correctly.
            _connection = new HubConnectionBuilder().WithUrl(msSignalRURL + "PrintUtilityHub", options =>
            {
                // These headers are fixed when the connection is built; values changed later in
                // the shared variables are not sent on reconnects.
                options.Headers.Add("UserID", Convert.ToString(miUserID));
                options.Headers.Add("MachineName", msMachineName);
                options.Headers.Add("AuthenticationToken", msSignalRHeader);
            })
            .WithAutomaticReconnect(new MyRetryPolicy()) // Assign the custom retry policy
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                // The level is read only once, at build time. Later toggling DebugMode through a
                // Notification changes Activity_Log output, but not this logger's level.
                logging.SetMinimumLevel(moNPUSettings.userSettings.EnableDebugMode ? LogLevel.Debug : LogLevel.Warning);

                // The invariant short date has the form MM/dd/yyyy; removing the slashes leaves an
                // eight-digit MMddyyyy prefix before "_D.txt". The date is taken at build time, so
                // a session running past midnight keeps writing to its first day's file.
                logging.AddProvider(new FileLoggerProvider(msUserAppDataPath + @"Log\CommLog\" + DateTime.Now.ToString("d", System.Globalization.DateTimeFormatInfo.InvariantInfo).Replace("/", "") + "_D.txt"));
            })
            .Build();

            // Configure the SignalR Client
            _connection.ServerTimeout = TimeSpan.FromSeconds(30);

            //Reconnectiong
            _connection.Reconnecting += async (error) =>
            {
                SignalR_Log("Reconnecting... Error: " + error?.Message);
                // Awaiting a completed task only lets the lambda match the async handler
                // signature.
                await Task.CompletedTask;
            };

            //Reconnected
            _connection.Reconnected += async (connectionId) =>
            {
                SignalR_Log("Reconnected. ConnectionId: " + connectionId);
                await Task.CompletedTask;
            };

            //Closed
            _connection.Closed += async (error) =>
            {
                // Fires once the automatic reconnect stops retrying or the connection is stopped.
                // After StopAsync the token is already cancelled, so ReconnectAsync logs once and
                // returns without retrying.
                SignalR_Log("Connection closed. Error: " + error?.Message);
                await ReconnectAsync();
            };

            //CONNECTION

            _connection.On<string>("PrintLogResponse", myString =>
            {
                // A JSON "null" payload gives a null object, which falls into the else branch
                // below.
                PrnGenerationMessage _PrnGenerationMessage = JsonConvert.DeserializeObject<PrnGenerationMessage>(myString);
                // Both names are lowercased, so the comparison ignores case. A message addressed
                // to another machine is logged as an error and not printed.
                if (_PrnGenerationMessage != null && _PrnGenerationMessage.MachineName.ToLower() == msMachineName.ToLower())
                {
                    if (moNPUSettings.userSettings.EnableDebugMode)
                        Activity_Log($"PUMLogID[{_PrnGenerationMessage.PUMLogID}] SignalR[{_PrnGenerationMessage.PrnFileName}][{_PrnGenerationMessage.PRNID}] >> PrintLogResponse: " + myString);
                    // Work is handed to the thread pool and not awaited, so the hub handler
                    // returns at once; exceptions from the print job are not seen here.
                    Task.Run(() => PrintPrn_cls.ProcessPrintReadyFile(_PrnGenerationMessage));
                }
                else
                {
                    // This branch also runs when deserialization gives null; the PUMLogID is then
                    // left empty.
                    Activity_Log($"[{_PrnGenerationMessage?.PUMLogID}] SignalR[ERROR] >> PrintLogResponse: " + myString);
                }
            });

            _connection.On<string>("PrintLogDirectResponse", myString =>
            {
                JobPrintMessage _JobPrintMessage = JsonConvert.DeserializeObject<JobPrintMessage>(myString);
                // Same machine filter as PrintLogResponse, but with no else branch, so null or
                // foreign messages are dropped without a log line.
                if (_JobPrintMessage != null && _JobPrintMessage.MachineName.ToLower() == msMachineName.ToLower())
                {
                    if (moNPUSettings.userSettings.EnableDebugMode)
                        Activity_Log($"PUMLogID[{_JobPrintMessage.PUMLogId}] SignalR[{Path.GetFileName(_JobPrintMessage.PRNFileName)}][{_JobPrintMessage.PRNID}] >> PrintLogDirectResponse: " + myString);

                    // Maps the direct-print message onto a PrnGenerationMessage and sends it to
                    // PrintProcessedFiles instead of ProcessPrintReadyFile. PRNFileName fills both
                    // PrnFileName and PrintFilePath, the quantity is fixed at 1, reprint is off,
                    // auto-printing is on, and SubmittedOn is the local receive time.
                    Task.Run(() =>
                    PrintPrn_cls.PrintProcessedFiles(
                        new MelnoNo.PrnGenerationMessage
                        {
                            PUMLogID = _JobPrintMessage.PUMLogId,
                            PRNID = _JobPrintMessage.PRNID,
                            UserID = _JobPrintMessage.UserID,
                            Case = _JobPrintMessage.Case,
                            PRNType = _JobPrintMessage.PRNType,
                            PrinterName = _JobPrintMessage.PrinterName,
                            PrnFileName = _JobPrintMessage.PRNFileName,
                            PrintFilePath = _JobPrintMessage.PRNFileName,
                            MachineName = _JobPrintMessage.MachineName,
                            Status = _JobPrintMessage.Status,
                            stStatus = "",
                            PrintQty = 1,
                            IsAllowRePrint = false,
                            IsAutoPrinting = true,
                            AdminUserID = Convert.ToInt32(_JobPrintMessage.AdminUserID),
                            ODID = _JobPrintMessage.OrderDetailID,
                            SubmittedOn = DateTime.Now
                        }));
                }
            });

            // The payload is ignored; any IsLoggedIn message ends this process.
            _connection.On<string>("IsLoggedIn", myString =>
            {
                // Set before stopping so that other code checking this flag can stop reconnect
                // attempts for a session that is logged in elsewhere; StopAsync cancels the token
                // first, so the Closed handler does not reconnect it.
                mbStopConnect = true;

                StopAsync();
                // The message box blocks this handler thread until OK is clicked, and only then
                // does the process exit with code 1.
                System.Windows.Forms.MessageBox.Show("You have logged in somewhere else. Please make sure there is no unfinished processing jobs and click OK.");
                Environment.Exit(1);
            });

            _connection.On<string>("Notification", myString =>
            {
                // Strings that match no case fall through with no action and no log line.
                switch (myString)
                {
                    // Each DebugMode message flips the current value rather than setting it, so
                    // two messages return it to its first state. Either way the result is saved.
                    case "DebugMode":
                        if (moNPUSettings.userSettings.EnableDebugMode == false)
                        {
                            SignalR_Log("DebugMode ENABLED");
                            moNPUSettings.userSettings.EnableDebugMode = true;
                        }
                        else
                        {
                            SignalR_Log("DebugMode DISABLED");
                            moNPUSettings.userSettings.EnableDebugMode = false;
                        }
                        SaveNPUSettings(moNPUSettings);
                        break;
                    case "SubmitLog":
                        // A separate thread lets the log mail run without holding up the hub
                        // handler.
                        Thread thrSendLog = new Thread(delegate ()
                        {
                            SendEmail.SendLogToDeveloper(string.Empty, string.Empty, true, 3);
                        });
                        thrSendLog.Start();
                        SignalR_Log("Log submitted through SignalR");
                        break;
                    case "clearNPULog":
                        Thread thrClearLog = new Thread(delegate ()
                        {
                            ClearLog();
                        });
                        thrClearLog.Start();
                        SignalR_Log("Log cleared through SignalR");
                        break;
                    case "rebootNPU":

                        // When IsNPUCanBeRebooted returns false the request is ignored without a
                        // log entry.
                        if (IsNPUCanBeRebooted())
                        {
                            SignalR_Log("NPU is rebooted");
                            StopAsync();
                            // The logout flag is set before Application.Restart, which starts a
                            // new process; Environment.Exit then ends this one.
                            CommonVariables.mbLogOut = true;
                            Application.Restart();
                            Environment.Exit(1);
                        }
                        break;
                    case "NPULogout":
                        SignalR_Log("User is forced Logout through SignalR");

                        // Both login flags are cleared and saved before restarting, so the new
                        // process reads the cleared values from disk.
                        moNPUSettings.RememberMe = false;
                        moNPUSettings.IsAutoLogin = false;
                        SaveNPUSettings(moNPUSettings);

                        CommonVariables.mbLogOut = true;
                        StopAsync();
                        Application.Restart();
                        Environment.Exit(1);
                        break;
                    case "Search":
                        // The flag is set before Search runs. Invoke marshals the call onto the
                        // grid's UI thread and blocks this handler until Search returns.
                        mbIsDownloadMissingPRN = true;
                        MasterForm.moPrintJobQueue.dataGridView1.Invoke((Action)delegate
                        {
                            MasterForm.moPrintJobQueue.Search(true);
                        });
                        break;
                    case "SpeedTest":
                        // The speed test and the mailing of its result both run on the new thread,
                        // and this case writes no log line.
                        Thread thrSpeedTest = new Thread(delegate ()
                        {
                            string lsSpeedLog = CommonFunction.SpeedTest();
                            SendEmail.SendLogToDeveloper("Speed Test", lsSpeedLog, true, 3);
                        });
                        thrSpeedTest.Start();
                        break;
                    case "EnableLog":
                        // Unlike DebugMode, this sets a fixed value and saves only when the state
                        // changes, so a repeated EnableLog message does nothing.
                        if (moNPUSettings.userSettings.EnableLog == false)
                        {
                            moNPUSettings.userSettings.EnableLog = true;
                            SignalR_Log("NPU Log enabled");
                            SaveNPUSettings(moNPUSettings);
                        }
                        break;
                    case "DisableLog":
                        // Mirror of EnableLog: it saves only when logging is currently on.
                        if (moNPUSettings.userSettings.EnableLog == true)
                        {
                            SignalR_Log("NPU Log Disabled");
                            moNPUSettings.userSettings.EnableLog = false;
                            SaveNPUSettings(moNPUSettings);
                        }
                        break;
                    case "DownloadMissingOnSearch":

                        // Toggles like DebugMode; each message flips the flag and saves it.
                        if (moNPUSettings.userSettings.DownloadMissingOnSearch == false)
                        {
                            SignalR_Log("DownloadMissingOnSearch ENABLED");
                            moNPUSettings.userSettings.DownloadMissingOnSearch = true;
                        }
                        else
                        {
                            SignalR_Log("DownloadMissingOnSearch DISABLED");
                            moNPUSettings.userSettings.DownloadMissingOnSearch = false;
                        }
                        SaveNPUSettings(moNPUSettings);
                        break;
                    case "UpdatePrinter":

                        // Also a toggle, saved whether it was turned on or off.
                        if (moNPUSettings.userSettings.UpdatePrinter == false)
                        {
                            SignalR_Log("UpdatePrinter ENABLED");
                            moNPUSettings.userSettings.UpdatePrinter = true;
                        }
                        else
                        {
                            SignalR_Log("UpdatePrinter DISABLED");
                            moNPUSettings.userSettings.UpdatePrinter = false;
                        }
                        SaveNPUSettings(moNPUSettings);
                        break;
                    case "UpdateNPU":
                        try
                        {
                            // Runs synchronously on the hub handler thread. The version logged in
                            // either branch is read from the assembly that is currently executing.
                            if (frmLogin.moMasterForm.UpdateNPU(false))
                            {
                                SignalR_Log("NPU Updated successfuly to " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                            }
                            else
                            {
                                SignalR_Log("NPU failed to Update to " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                            }
                        }
                        catch (Exception ex)
                        {
                            SignalR_Log("ERROR: UpdateNPU >> " + ex.ToString());
                        }
                        break;
                    case "Reset":
                        try
                        {
                            // Each file is deleted only if it exists, so a missing file is not an
                            // error. The restart then starts with neither file present.
                            if (File.Exists(msCredentialsPath))
                            {
                                File.Delete(msCredentialsPath);
                            }
                            if (File.Exists(msSettingJSONPath))
                            {
                                File.Delete(msSettingJSONPath);
                            }
                            StopAsync();
                            CommonVariables.mbLogOut = true;
                            Application.Restart();
                            Environment.Exit(1);

                            SignalR_Log("Setting files reset successfully.");
                        }
                        catch (Exception ex)
                        {
                            // Catches errors from deleting either file; in that case no restart
                            // happens.
                            SignalR_Log("Error is Resetting setting files, " + ex.ToString());
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// If the first connect fails, this returns only after ReconnectAsync has connected or the
        /// token is cancelled.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                await _connection.StartAsync(_cancellationTokenSource.Token);
                SignalR_Log("Connected to SignalR hub.");
            }
            catch (Exception ex)
            {
                SignalR_Log($"Error while connecting: {ex.Message}");
                // A failed start goes on in ReconnectAsync, which retries every five seconds, so
                // the first call returns only after a connect succeeds or the shared token is
                // cancelled.
                await ReconnectAsync();
            }
        }

        /// <summary>
        /// Cancelling before stopping matters: when the stop raises Closed, the handler's
        /// ReconnectAsync already sees the cancelled token and does not reconnect.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                // The cancellation is permanent for this instance, because the token source is
                // never recreated.
                _cancellationTokenSource.Cancel();
                await _connection.StopAsync();
                SignalR_Log("Disconnected from SignalR hub.");
            }
            catch (Exception ex)
            {
                SignalR_Log($"Error while disconnecting: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the hub whether this user and machine count as online. It returns true only when
        /// the reply, lowercased, is "online"; every timeout or error returns false.
        /// </summary>
        public async Task<bool> CheckIFNPUConnected()
        {
            try
            {
                // Only UserID and MachineName are set before serializing; the other fields keep
                // their defaults.
                JobPrintMessage _jPM = new JobPrintMessage();
                _jPM.UserID = miUserID;
                _jPM.MachineName = msMachineName;
                var json = JsonConvert.SerializeObject(_jPM);
                // Create a CancellationTokenSource with a 30-second timeout.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // This timeout token is separate from the shared token, so StopAsync does not
                    // cancel an InvokeAsync that is still running.
                    var token = cts.Token;

                    try
                    {
                        // Invoke the Hub method.
                        string result = await _connection.InvokeAsync<string>("CheckIFNPUConnected", json, token).ConfigureAwait(false);

                        // Return the result.
                        return result.ToLower() == "online";
                    }
                    catch (TaskCanceledException)
                    {
                        // Reached when the 30-second token fires before the hub replies.
                        SignalR_Log("The operation timed out.");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        SignalR_Log("An error occurred: " + ex.ToString());
                        return false;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The outer catches return false for anything thrown outside the inner try, such
                // as during serialization.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When not connected, the message is dropped, not queued. Send errors are only logged, so
        /// the caller cannot tell whether a call succeeded.
        /// </summary>
        public async Task SendAsync(string methodName, params object[] args)
        {
            if (!IsConnected)
            {
                SignalR_Log("Cannot send message. Not connected to SignalR hub.");
                return;
            }

            try
            {
                // InvokeCoreAsync waits for the server to finish the method, so the log line
                // follows completion on the server.
                await _connection.InvokeCoreAsync(methodName, args);
                SignalR_Log("Message sent: " + methodName);
            }
            catch (Exception ex)
            {
                SignalR_Log($"Error sending message: {ex.Message}");
            }
        }

        /// <summary>
        /// Each pass waits first, then connects. After a failure the attempts come at about 5 s, 10
        /// s, 15 s and so on, until one reaches Connected or the token is cancelled.
        /// </summary>
        private async Task ReconnectAsync()
        {
            SignalR_Log("Attempting to reconnect...");

            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    // A cancelled token makes the delay throw TaskCanceledException, which ends
                    // the loop below.
                    await Task.Delay(5000, _cancellationTokenSource.Token);
                    await _connection.StartAsync(_cancellationTokenSource.Token);

                    // If StartAsync returns without reaching Connected, the loop waits and tries
                    // again.
                    if (IsConnected)
                    {
                        break;
                    }
                }
                catch (TaskCanceledException)
                {
                    // Other exceptions are logged and retried; an OperationCanceledException that
                    // is not a TaskCanceledException lands there too, and the loop condition then
                    // ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    SignalR_Log($"Reconnect failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Adds a handler to the same connection after construction; T is the type the server
        /// payload is deserialized into for the handler.
        /// </summary>
        public void SubscribeToEvent<T>(string eventName, Action<T> handler)
        {
            _connection.On<T>(eventName, handler);
        }
    }
}
