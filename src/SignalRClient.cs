/*
 * Connects this desktop client to a SignalR hub at the configured URL plus PrintUtilityHub, routes
 * the hub's server-to-client messages into print processing, settings changes and forced restarts,
 * and keeps the connection alive. StartSignalR builds one shared HubConnection in the static
 * moHubConnection, attaches lifecycle handlers and message handlers, then starts it in the
 * background. Every other method here reaches the hub through that same static field, so
 * StartSignalR must run before any of them. Restarts after a close go through
 * StartUntilConnectedAsync, and an optional MonitorConnectionAsync loop pings the hub and can fall
 * back to ReconnectWithRetryAsync, which may restart the whole application. Job status updates go
 * back to the hub as JSON built by NewJobPrintMessage.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PdfPrintingNet;
using PrintUtility;

namespace MelnoNo
{
    /// <summary>
    /// Connection state lives in static fields, so all instances share one connection. A second
    /// call to StartSignalR replaces moHubConnection and registers a fresh set of handlers on the
    /// new connection.
    /// </summary>
    public class SignalRClient
    {
        /// <summary>
        /// Null until StartSignalR assigns it. The static methods below dereference it without a
        /// check.
        /// </summary>
        public static HubConnection moHubConnection;
        /// <summary>
        /// Set to true only by the IsLoggedIn handler, before it stops the connection. Once true,
        /// the Closed handler and StartUntilConnectedAsync stop restarting. Nothing in this class
        /// sets it back to false.
        /// </summary>
        public static bool mbStopConnect = false;

        /// <summary>
        /// Returns before the connection is up, because the first start runs inside Task.Run at the
        /// end. The loading form stays visible until a start succeeds.
        /// </summary>
        public void StartSignalR()
        {
            // Invoke runs the delegate on the UI thread that owns the form and blocks until it has
            // run.
            MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
            {
                MasterForm.moLoadingForm.Show();
            });
            try
            {
                // The proxy branch is taken only when the proxy settings exist, are enabled, and
                // both address and port are non-empty. Any other case uses the direct branch
                // below, which has the same headers and transports.
                if (CommonVariables.moNPUSettings.proxySettings != null && CommonVariables.moNPUSettings.proxySettings.Enabled &&
                !string.IsNullOrEmpty(CommonVariables.moNPUSettings.proxySettings.IPAddress) && !string.IsNullOrEmpty(CommonVariables.moNPUSettings.proxySettings.Port))
                {
                    CommonFunction.SignalR_Log("Proxy ENABLED");
                    moHubConnection = new HubConnectionBuilder()
                   
                    .WithUrl(CommonVariables.msSignalRURL + @"PrintUtilityHub", options =>
                        {
                            options.HttpMessageHandlerFactory = _ => new HttpClientHandler
                            {
                                Proxy = new System.Net.WebProxy($"{(CommonVariables.moNPUSettings.proxySettings.EnableHTTPs ? "https://" : "http://")}{CommonVariables.moNPUSettings.proxySettings.IPAddress}:" +
                                $"{CommonVariables.moNPUSettings.proxySettings.Port}")
                                {
                                    Credentials = CommonVariables.moNPUSettings.proxySettings.AuthRequired ?
                                    new System.Net.NetworkCredential(CommonVariables.moNPUSettings.proxySettings.Username, CommonVariables.moNPUSettings.proxySettings.Password) : null
                                },
                                UseProxy = true
                            };
                            // These headers go with every HTTP request the connection makes. The
                            // user ID is sent in its string form.
                            options.Headers.Add("UserID", Convert.ToString(CommonVariables.miUserID));
                            options.Headers.Add("MachineName", CommonVariables.msMachineName);
                            options.Headers.Add("AuthenticationToken", CommonVariables.msSignalRHeader);
                                               
                            // The client tries the allowed transports in the order WebSockets,
                            // ServerSentEvents, LongPolling and uses the first one the server
                            // accepts.
                            options.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
                        })
                        .WithAutomaticReconnect(new MyRetryPolicy())
                        .ConfigureLogging(logging =>
                        {
                            // Removing the default providers leaves the daily file as the only log
                            // output. The file name is the invariant short date with slashes
                            // removed, which gives month, day and four-digit year run together,
                            // followed by _D.txt.
                            logging.ClearProviders();
                            // In this proxy branch, debug mode logs at Trace. The direct branch
                            // uses Debug instead.
                            logging.SetMinimumLevel(CommonVariables.moNPUSettings.userSettings.EnableDebugMode ? LogLevel.Trace : LogLevel.Information);
                            logging.AddProvider(new FileLoggerProvider(CommonVariables.msUserAppDataPath + @"Log\CommLog\" + DateTime.Now.ToString("d",
                                DateTimeFormatInfo.InvariantInfo).Replace("/", "") + @"_D.txt"));
                        }).Build();
                }
                else
                {
                    moHubConnection = new HubConnectionBuilder()
                    .WithUrl(CommonVariables.msSignalRURL + @"PrintUtilityHub", options =>
                    {
                        options.Headers.Add("UserID", Convert.ToString(CommonVariables.miUserID));
                        options.Headers.Add("MachineName", CommonVariables.msMachineName);
                        options.Headers.Add("AuthenticationToken", CommonVariables.msSignalRHeader);

                        options.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
                    })
                        .WithAutomaticReconnect(new MyRetryPolicy())
                        .ConfigureLogging(logging =>
                        {
                            logging.ClearProviders();
                            logging.SetMinimumLevel(CommonVariables.moNPUSettings.userSettings.EnableDebugMode ? LogLevel.Debug : LogLevel.Information);
                            logging.AddProvider(new FileLoggerProvider(CommonVariables.msUserAppDataPath + @"Log\CommLog\" + DateTime.Now.ToString("d",
                                DateTimeFormatInfo.InvariantInfo).Replace("/", "") + @"_D.txt"));
                        }).Build();
                }
                // If nothing arrives from the server for 30 seconds, the client treats the
                // connection as lost.
                moHubConnection.ServerTimeout = TimeSpan.FromSeconds(30);
                // MyRetryPolicy never returns null, so automatic reconnect never gives up on its
                // own. Closed is therefore raised mainly by a stop. A null argument means the
                // connection closed without an error.
                moHubConnection.Closed += async (arg) =>
                {
                    if (arg != null)
                        CommonFunction.SignalR_Log("Closed: " + arg.Message);

                    if (!mbStopConnect)
                    {
                        // Waits five seconds before restarting so a server that drops every
                        // connection is not hammered in a tight loop; mbStopConnect suppresses
                        // this after a deliberate stop. A failed restart is tried again.
                        await Task.Delay(5000);
                        await StartUntilConnectedAsync();
                        // If StartUntilConnectedAsync returned because mbStopConnect was set, the
                        // state is not Connected and the loading form stays shown.
                        if (moHubConnection.State == HubConnectionState.Connected)
                        {
                            MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
                            {
                                MasterForm.moLoadingForm.Hide();
                            });
                        }
                    }
                };

                // Raised when automatic reconnect begins after the connection is lost. The window
                // title keeps the Offline suffix until Reconnected restores it.
                moHubConnection.Reconnecting += (arg) =>
                {
                    // The window title is set on the UI thread too, as this event comes on a
                    // background thread.
                    MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
                    {
                        MasterForm.moLoadingForm.Show();
                        frmLogin.moMasterForm.Text = "MelnoNo Version-" + CommonVariables.msVersion + "(Offline)";
                    });
                    CommonFunction.SignalR_Log("SignalR >> Reconnecting");
                    return Task.CompletedTask;
                };

                // Hub messages are not replayed after a reconnect. The flag is therefore set and
                // the job queue searched again, with Search(true) run on the grid's UI thread.
                moHubConnection.Reconnected += (arg) =>
                {
                    CommonFunction.SignalR_Log("SignalR_Log >> Reconnected");
                    MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
                    {
                        MasterForm.moLoadingForm.Hide();
                        frmLogin.moMasterForm.Text = "MelnoNo Version-" + CommonVariables.msVersion;
                    });
                    // The flag is set before the search is triggered on the next lines.
                    CommonVariables.mbIsDownloadMissingPRN = true;
                    MasterForm.moPrintJobQueue.dataGridView1.Invoke((Action)delegate
                    {
                        MasterForm.moPrintJobQueue.Search(true);
                    });
                    return Task.CompletedTask;
                };

                // The payload is a JSON PrnGenerationMessage. It is acted on only when its
                // MachineName matches this machine's name, compared in lower case.
                moHubConnection.On<string>("PrintLogResponse", (myString) =>
                {
                    PrnGenerationMessage foPrnLog = JsonConvert.DeserializeObject<PrnGenerationMessage>(myString);

                    if (foPrnLog != null && foPrnLog.MachineName.ToLower() == CommonVariables.msMachineName.ToLower())
                    {
                        if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                            CommonFunction.Activity_Log("PUMLogID[" + foPrnLog.PUMLogID + "] SignalR[" + foPrnLog.PrnFileName + "][" + foPrnLog.PRNID + "] >> PrintLogResponse: " + myString);

                        // Processing runs on the thread pool, so the handler returns at once and
                        // does not hold up the next hub message. Any exception from the processing
                        // is not seen by this handler.
                        _ = Task.Run(() => PrintPrn_cls.ProcessPrintReadyFile(foPrnLog));
                    }
                    else
                    {
                        // Also reached when deserialization returns null; the PUMLogID is then
                        // left empty.
                        CommonFunction.Activity_Log("[" + foPrnLog?.PUMLogID + "] SignalR[ERROR] >> PrintLogResponse: " + myString);
                    }



                });

                // A direct print skips ProcessPrintReadyFile and goes straight to
                // PrintProcessedFiles. A message for another machine is dropped here without a log
                // line, unlike PrintLogResponse.
                moHubConnection.On<string>("PrintLogDirectResponse", (myString) =>
                {
                    JobPrintMessage foPrnLog = JsonConvert.DeserializeObject<JobPrintMessage>(myString);
                    if (foPrnLog != null && foPrnLog.MachineName.ToLower() == CommonVariables.msMachineName.ToLower())
                    {
                        if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode) CommonFunction.Activity_Log("PUMLogID[" + foPrnLog.PUMLogId + "] SignalR[" + Path.GetFileName(foPrnLog.PRNFileName) + "][" + foPrnLog.PRNID + "] >> PrintLogDirectResponse: " + myString);
                        // The JobPrintMessage is mapped onto a PrnGenerationMessage. PRNFileName
                        // fills both PrnFileName and PrintFilePath. The job is fixed at quantity
                        // 1, no reprint, auto printing, with SubmittedOn set to local now.
                        _ = Task.Run(() =>
                            PrintPrn_cls.PrintProcessedFiles(new PrnGenerationMessage
                            {
                                PUMLogID = foPrnLog.PUMLogId,
                                PRNID = foPrnLog.PRNID,
                                UserID = foPrnLog.UserID,
                                Case = foPrnLog.Case,
                                PRNType = foPrnLog.PRNType,
                                PrinterName = foPrnLog.PrinterName,
                                PrnFileName = foPrnLog.PRNFileName,
                                PrintFilePath = foPrnLog.PRNFileName,
                                MachineName = foPrnLog.MachineName,
                                Status = foPrnLog.Status,
                                stStatus = "",
                                PrintQty = 1,
                                IsAllowRePrint = false,
                                IsAutoPrinting = true,
                                AdminUserID = Convert.ToInt32(foPrnLog.AdminUserID),
                                ODID = foPrnLog.OrderDetailID,
                                SubmittedOn = DateTime.Now
                            })
                        );

                    }
                });

                // The payload is ignored. mbStopConnect is set first so the Closed event raised by
                // StopAsync does not start a reconnect. StopAsync is not awaited. The message box
                // blocks this callback until OK is clicked, and then the process exits with code
                // 1.
                moHubConnection.On<string>("IsLoggedIn", (myString) =>
                {
                    mbStopConnect = true;
                    moHubConnection.StopAsync();
                    MessageBox.Show("You have logged in somewhere else. Please make sure there is no unfinished processing jobs and click OK.");
                    Environment.Exit(1);
                });

                // The payload is a command word, and unmatched words are ignored. DebugMode,
                // DownloadMissingOnSearch and UpdatePrinter flip the current value and save on
                // every receipt, so two identical notifications restore the original state.
                // EnableLog and DisableLog set a fixed value and save only when it changes.
                moHubConnection.On<string>("Notification", (myString) =>
                {
                    switch (myString)
                    {
                        case "DebugMode":
                            if (!CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                            {
                                CommonFunction.SignalR_Log("DebugMode ENABLED");
                                CommonVariables.moNPUSettings.userSettings.EnableDebugMode = true;
                            }
                            else
                            {
                                CommonFunction.SignalR_Log("DebugMode DISABLED");
                                CommonVariables.moNPUSettings.userSettings.EnableDebugMode = false;
                            }
                            CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                            break;

                        case "SubmitLog":
                            // Sending the log runs on a new thread so the hub callback is not
                            // blocked. The log line below is written as soon as the thread starts,
                            // before the send finishes.
                            new Thread(new ThreadStart(() =>
                            {
                                SendEmail.SendLogToDeveloper(string.Empty, string.Empty, true, 3);
                            })).Start();
                            CommonFunction.SignalR_Log("Log submitted through SignalR");
                            break;

                        case "clearNPULog":
                            // Clearing also runs on its own thread. The "cleared" line is written
                            // without waiting for ClearLog to finish.
                            new Thread(new ThreadStart(() =>
                            {
                                CommonFunction.ClearLog();
                            })).Start();
                            CommonFunction.SignalR_Log("Log cleared through SignalR");
                            break;

                        // Nothing happens unless IsNPUCanBeRebooted agrees. Application.Restart
                        // starts a new instance, and Environment.Exit then ends this one with code
                        // 1.
                        case "rebootNPU":
                            if (CommonFunction.IsNPUCanBeRebooted())
                            {
                                CommonFunction.SignalR_Log("NPU is rebooted");
                                DisConnectUser();
                                CommonVariables.mbLogOut = true;
                                Application.Restart();
                                Environment.Exit(1);
                            }
                            break;

                        case "NPULogout":
                            CommonFunction.SignalR_Log("User is forced Logout through SignalR");
                            // RememberMe and IsAutoLogin are cleared and saved before the restart,
                            // so the new instance reads settings with both turned off.
                            CommonVariables.moNPUSettings.RememberMe = false;
                            CommonVariables.moNPUSettings.IsAutoLogin = false;
                            CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                            CommonVariables.mbLogOut = true;
                            DisConnectUser();
                            Application.Restart();
                            Environment.Exit(1);
                            break;

                        // Triggers the same refresh that runs after Reconnected.
                        case "Search":
                            CommonVariables.mbIsDownloadMissingPRN = true;
                            MasterForm.moPrintJobQueue.dataGridView1.Invoke((Action)delegate
                            {
                                MasterForm.moPrintJobQueue.Search(true);
                            });
                            break;

                        case "SpeedTest":
                            // The speed test and the sending both run on a new thread, because
                            // SpeedTest is called inside the thread's delegate.
                            new Thread(new ThreadStart(() =>
                            {
                                SendEmail.SendLogToDeveloper("Speed Test", CommonFunction.SpeedTest(), true, 3);
                            })).Start();
                            break;

                        case "EnableLog":
                            if (!CommonVariables.moNPUSettings.userSettings.EnableLog)
                            {
                                CommonVariables.moNPUSettings.userSettings.EnableLog = true;
                                CommonFunction.SignalR_Log("NPU Log enabled");
                                CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                            }
                            break;

                        case "DisableLog":
                            if (CommonVariables.moNPUSettings.userSettings.EnableLog)
                            {
                                CommonFunction.SignalR_Log("NPU Log Disabled");
                                CommonVariables.moNPUSettings.userSettings.EnableLog = false;
                                CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                            }
                            break;


                        case "DownloadMissingOnSearch":
                            if (!CommonVariables.moNPUSettings.userSettings.DownloadMissingOnSearch)
                            {
                                CommonFunction.SignalR_Log("DownloadMissingOnSearch ENABLED");
                                CommonVariables.moNPUSettings.userSettings.DownloadMissingOnSearch = true;
                            }
                            else
                            {
                                CommonFunction.SignalR_Log("DownloadMissingOnSearch DISABLED");
                                CommonVariables.moNPUSettings.userSettings.DownloadMissingOnSearch = false;
                            }
                            CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                            break;

                        case "UpdatePrinter":
                            if (!CommonVariables.moNPUSettings.userSettings.UpdatePrinter)
                            {
                                CommonFunction.SignalR_Log("UpdatePrinter ENABLED");
                                CommonVariables.moNPUSettings.userSettings.UpdatePrinter = true;
                            }
                            else
                            {
                                CommonFunction.SignalR_Log("UpdatePrinter DISABLED");
                                CommonVariables.moNPUSettings.userSettings.UpdatePrinter = false;
                            }
                            CommonFunction.SaveNPUSettings(CommonVariables.moNPUSettings);
                            break;

                        // The version logged is that of the running assembly, read after UpdateNPU
                        // returns. Exceptions are caught and logged so they do not escape the hub
                        // callback.
                        case "UpdateNPU":
                            try
                            {
                                if (frmLogin.moMasterForm.UpdateNPU(false))
                                {
                                    CommonFunction.SignalR_Log("NPU Updated successfuly to " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                                }
                                else
                                {
                                    CommonFunction.SignalR_Log("NPU failed to Update to " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                                }
                            }
                            catch (Exception ex)
                            {
                                CommonFunction.SignalR_Log("ERROR: UpdateNPU >> " + ex.ToString());
                            }
                            break;

                        case "Reset":
                            try
                            {
                                // Each file is deleted only if it exists. An exception from either
                                // deletion skips the stop and restart and is logged in the catch
                                // below.
                                if (File.Exists(CommonVariables.msCredentialsPath))
                                {
                                    File.Delete(CommonVariables.msCredentialsPath);
                                }

                                if (File.Exists(CommonVariables.msSettingJSONPath))
                                {
                                    File.Delete(CommonVariables.msSettingJSONPath);
                                }
                                DisConnectUser();
                                CommonVariables.mbLogOut = true;
                                Application.Restart();
                                Environment.Exit(1);
                                CommonFunction.SignalR_Log("Setting files reset successfully.");
                            }
                            catch (Exception ex)
                            {
                                CommonFunction.SignalR_Log("Error is Resetting setting files, " + ex.ToString());
                            }
                            break;
                    }
                });

                // Started on the thread pool so StartSignalR returns without blocking the calling
                // thread; a failed first start is tried again until the hub answers.
                _ = Task.Run(async () =>
                {
                    await StartUntilConnectedAsync();
                    if (moHubConnection.State == HubConnectionState.Connected)
                    {
                        if (CommonVariables.moNPUSettings.userSettings.MonitorConnection)
                            MonitorConnectionAsync();

                        MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
                        {
                            MasterForm.moLoadingForm.Hide();
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // This catches failures from building the connection and registering handlers.
                // Failures of the background start are handled inside StartUntilConnectedAsync.
                CommonFunction.CreateErrorLog("StartSignalR()", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
                SendEmail.SendNotificationForDisconnect("SignalRClient Connection Error");
            }

        }

        /// <summary>
        /// Starts the hub connection, trying again every five seconds while the start fails, until
        /// it is connected or a deliberate stop sets mbStopConnect.
        /// </summary>
        private static async Task StartUntilConnectedAsync()
        {
            // The loop runs only while the state is Disconnected. StartAsync throws if called in
            // any other state, and this check prevents that. If automatic reconnect is already in
            // progress, the loop exits at once. A successful StartAsync leaves the state Connected
            // and ends the loop, and the five-second wait happens only after a failure.
            while (!mbStopConnect && moHubConnection.State == HubConnectionState.Disconnected)
            {
                try
                {
                    await moHubConnection.StartAsync();
                }
                catch (Exception ex)
                {
                    CommonFunction.SignalR_Log("StartUntilConnectedAsync: " + ex.Message);
                    await Task.Delay(5000);
                }
            }
        }

        /// <summary>
        /// Runs forever, waiting 30 seconds after each check. A check fails on a timeout, an error,
        /// or a reply other than "online". Connected but unanswered leads to an immediate restart.
        /// Not connected but online leads to up to five start attempts. No internet only shows the
        /// loading form.
        /// </summary>
        public async Task MonitorConnectionAsync()
        {
            while (true)
            {
                if (await CheckIFNPUConnected() == false)
                {
                    if (CommonFunction.IsInternetAvailable())
                    {
                        // The state reads Connected but the hub did not answer. Passing true skips
                        // the retries and restarts the application straight away.
                        if (moHubConnection.State == HubConnectionState.Connected)
                        {
                            // this is done because if connection is present but messages are not getting received or not getting sent.
                            CommonFunction.SignalR_Log("MonitorConnectionAsync: State is Connected but message are not getting sent or received");

                            await ReconnectWithRetryAsync(moHubConnection, true);
                        }
                        else
                        {
                            CommonFunction.SignalR_Log("MonitorConnectionAsync: Connection is not healthy. Attempting to reconnect...");

                            await ReconnectWithRetryAsync(moHubConnection);
                        }
                    }
                    else
                    {
                        CommonFunction.SignalR_Log("MonitorConnectionAsync: Internet not available");

                        // No reconnect is tried here. Recovery is left to automatic reconnect or
                        // the next check 30 seconds later.
                        MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
                        {
                            MasterForm.moLoadingForm.Show();
                        });
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// With rebootNPU false, this makes attempts numbered 1 to 5, two seconds apart. It returns
        /// early when StartAsync succeeds or the hub answers "online". After a failed fifth
        /// attempt, retryAttempt becomes 6 and the application restarts. A state other than
        /// Disconnected whose check fails also uses up an attempt.
        /// </summary>
        public async Task ReconnectWithRetryAsync(HubConnection connection, bool rebootNPU = false)
        {
            // Stays at 0 when rebootNPU is true, so the restart below then depends on rebootNPU
            // alone.
            int retryAttempt = 0;
            if (!rebootNPU)
            {
                retryAttempt = 1;
                while (retryAttempt <= 5)
                {
                    try
                    {
                        if (connection.State == HubConnectionState.Disconnected)
                        {
                            await connection.StartAsync();
                            MasterForm.moLoadingForm.Invoke((MethodInvoker)delegate
                            {
                                MasterForm.moLoadingForm.Hide();
                            });
                            CommonFunction.SignalR_Log($"ReconnectWithRetryAsync: Reconnected successfully.");
                            return;
                        }
                        else
                        {
                            if (await CheckIFNPUConnected())
                            {
                                return;
                            }
                        }
                    }
                    catch
                    {
                        CommonFunction.SignalR_Log($"ReconnectWithRetryAsync: Reconnect attempt {retryAttempt} failed.");
                    }
                    await Task.Delay(2000);
                    retryAttempt++;
                }
            }

            // Reached only after rebootNPU or five failed attempts, because every success path
            // returns earlier.
            if (rebootNPU || retryAttempt > 5)
            {
                CommonFunction.SignalR_Log($"NPU is forced to reboot");
                DisConnectUser();
                CommonVariables.mbLogOut = true;
                Application.Restart();
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Sends a JobPrintMessage carrying only UserID and MachineName to the hub method of the
        /// same name, with a 10-second cancellation. Returns true only when the reply, lower-cased,
        /// is "online". Every failure returns false instead of throwing.
        /// </summary>
        public static async Task<bool> CheckIFNPUConnected()
        {
            try
            {
                JobPrintMessage foPrnLog = new JobPrintMessage();
                foPrnLog.UserID = CommonVariables.miUserID;
                foPrnLog.MachineName = CommonVariables.msMachineName;

                string lsJson = JsonConvert.SerializeObject(foPrnLog);

                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        // ConfigureAwait(false) lets the code continue without returning to a UI
                        // synchronization context.
                        string lsOutputMessage = await moHubConnection.InvokeAsync<string>("CheckIFNPUConnected", lsJson, cts.Token).ConfigureAwait(false);
                        // A null reply throws at ToLower. The general catch below takes it and
                        // returns false.
                        return lsOutputMessage.ToLower() == "online";
                    }
                    catch (TaskCanceledException)
                    {
                        // Handle the case where the operation was canceled due to a timeout
                        CommonFunction.SignalR_Log($"CheckIFNPUConnected: The operation timed out.");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        // Handle other exceptions that might occur during the asynchronous operation
                        CommonFunction.SignalR_Log($"CheckIFNPUConnected: An error occurred: {ex.ToString()}");
                        return false;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Logs the status, then sends it. InvokeAsync is not awaited, so this returns before the
        /// hub acknowledges, and send errors are not seen here. When AdminUserID is positive, a
        /// second copy is sent with UserID replaced by the admin ID.
        /// </summary>
        public static void UpdateJobStatus(PrnGenerationMessage foPrintJob, string fsStatus, int fiStatus)
        {
            JobPrintMessage foPrnLog = NewJobPrintMessage(foPrintJob, fsStatus, fiStatus);

            string lsJson = JsonConvert.SerializeObject(foPrnLog);
            CommonFunction.Activity_Log("[" + foPrintJob.PUMLogID + "][" + fsStatus + "] SignalR >> UpdateJobStatus: " + lsJson);
            moHubConnection.InvokeAsync("UpdateJobStatus", lsJson);

            if (foPrintJob.AdminUserID > 0)
            {
                // The first JSON is already a string, so changing foPrnLog here does not alter
                // what was sent first.
                foPrnLog.UserID = foPrintJob.AdminUserID;
                lsJson = JsonConvert.SerializeObject(foPrnLog);
                moHubConnection.InvokeAsync("UpdateJobStatus", lsJson);
            }
        }

        /// <summary>
        /// The status message for a job, as the hub and the Web API (UpdateJobStatusAPI) receive it.
        /// </summary>
        public static JobPrintMessage NewJobPrintMessage(PrnGenerationMessage foPrintJob, string fsStatus, int fiStatus)
        {
            // Create a Job object
            JobPrintMessage foPrnLog = new JobPrintMessage();
            // Copies the job's identifiers, printer, machine and file name, together with the
            // given status number and text. Case and PRNType are converted to int.
            foPrnLog.PRNID = foPrintJob.PRNID;
            // AdminUserID is copied only when positive. Otherwise it keeps JobPrintMessage's
            // default.
            if (foPrintJob.AdminUserID > 0)
                foPrnLog.AdminUserID = foPrintJob.AdminUserID;
            foPrnLog.Status = fiStatus;
            foPrnLog.stStatus = fsStatus;
            foPrnLog.UserID = foPrintJob.UserID;
            foPrnLog.PRNFileName = foPrintJob.PrnFileName;
            foPrnLog.PrinterName = foPrintJob.PrinterName;
            foPrnLog.MachineName = foPrintJob.MachineName;
            foPrnLog.Case = Convert.ToInt32(foPrintJob.Case);
            foPrnLog.PRNType = Convert.ToInt32(foPrintJob.PRNType);
            foPrnLog.PUMLogId = foPrintJob.PUMLogID;
            foPrnLog.OrderDetailID = foPrintJob.ODID;
            return foPrnLog;
        }

        /// <summary>
        /// StopAsync is not awaited, and mbStopConnect is not set. Callers in this class restart or
        /// exit the application right after calling it.
        /// </summary>
        public static void DisConnectUser()
        {
            moHubConnection.StopAsync();
        }
    }

    /// <summary>
    /// Automatic reconnect delays: PreviousRetryCount 0 to 9 waits 5 seconds. From the eleventh
    /// retry on, with a count of 10 or more, it waits 10 seconds. It never returns null, so
    /// reconnecting never stops on its own.
    /// </summary>
    class MyRetryPolicy : IRetryPolicy
    {
        TimeSpan? IRetryPolicy.NextRetryDelay(RetryContext retryContext)
        {

            if (retryContext.PreviousRetryCount < 10)
                return TimeSpan.FromSeconds(5);
            else
                return TimeSpan.FromSeconds(10);

        }
    }
}
