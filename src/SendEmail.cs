/*
 * Offers two ways to report a problem, and each one logs its failures instead of throwing.
 * SendLogToDeveloper zips recent log files into Temp, uploads the zip through
 * WebAPICall.UploadLogFileAsync, records the outcome in the SignalR log and deletes the zip
 * afterwards. SendNotificationForDisconnect sends a short mail over SMTP, using the server, port,
 * account and address taken from the sign-in result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using Ionic.Zip;

namespace MelnoNo
{
    public class SendEmail
    {
        /// <summary>
        /// Zips the last fiDays days of logs and uploads them, with the subject and body, to the
        /// server's submitLog.
        /// </summary>
        public static void SendLogToDeveloper(string fsSubject, string fsBody, bool fbIsAttachLog, int fiDays)
        {
            // Named after the machine and the time to the second, so reports from several machines
            // stay apart.
            string lsZipPath = CommonVariables.msUserAppDataPath + "Temp\\Log_" + CommonVariables.msMachineName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip";
            try
            {
                Directory.CreateDirectory(CommonVariables.msUserAppDataPath + "Temp\\");
                using (ZipFile loZip = new ZipFile())
                {
                    string lsLogFolder = CommonVariables.msUserAppDataPath + "Log\\";
                    if (fbIsAttachLog && Directory.Exists(lsLogFolder))
                    {
                        foreach (string lsFile in Directory.GetFiles(lsLogFolder, "*", SearchOption.AllDirectories))
                        {
                            // The cutoff is midnight fiDays - 1 days before today: fiDays 1 keeps
                            // only today's files, 3 keeps today and the two days before, and 0
                            // sets the cutoff at tomorrow's midnight, so no file is kept.
                            if (File.GetLastWriteTime(lsFile) >= DateTime.Today.AddDays(1 - fiDays))
                                loZip.AddEntry(Path.GetFileName(lsFile), File.ReadAllBytes(lsFile));
                        }
                    }
                    // Saved even with no entries, for example when fbIsAttachLog is false, so the
                    // upload always has a file.
                    loZip.Save(lsZipPath);
                }
                // GetAwaiter().GetResult() blocks until the upload finishes and rethrows its
                // exception as is rather than wrapped, so the catch logs the real message.
                bool lbIsUploaded = WebAPICall.UploadLogFileAsync(lsZipPath, Convert.ToString(CommonVariables.msUserName), CommonVariables.msMachineName,
                    fsSubject + Environment.NewLine + fsBody).GetAwaiter().GetResult();
                CommonFunction.SignalR_Log("SendLogToDeveloper: " + (lbIsUploaded ? "uploaded " : "upload failed ") + fsSubject);
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("SendEmail:SendLogToDeveloper", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
            }
            finally
            {
                try
                {
                    // The zip is deleted whether the upload worked, failed or threw, and an error
                    // while deleting is ignored.
                    File.Delete(lsZipPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mails the subject, with the user and machine, to the error address of the sign-in result.
        /// </summary>
        public static void SendNotificationForDisconnect(string fsSubject)
        {
            try
            {
                // Relies on the result stored at sign-in; if it is null, the exception that
                // follows is caught and logged below.
                ValidateUserResult loSettings = CommonVariables.moValidateUserResult;
                using (SmtpClient loSmtpClient = new SmtpClient(loSettings.stSMTPServer, loSettings.inSMTPPort))
                {
                    // Credentials are set only when a user name is given; without one, the mail is
                    // sent from the error address itself.
                    if (!string.IsNullOrEmpty(loSettings.stSMTPUser))
                        loSmtpClient.Credentials = new NetworkCredential(loSettings.stSMTPUser, loSettings.stSMTPPassword);
                    string lsFrom = string.IsNullOrEmpty(loSettings.stSMTPUser) ? loSettings.stErrorEmailID : loSettings.stSMTPUser;
                    loSmtpClient.Send(lsFrom, loSettings.stErrorEmailID, fsSubject,
                        fsSubject + Environment.NewLine + "User: " + CommonVariables.msUserName + Environment.NewLine + "Machine: " + CommonVariables.msMachineName
                        + Environment.NewLine + "Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("SendEmail:SendNotificationForDisconnect", ex.StackTrace, ex.Message, CommonFunction.ErrorCase.General);
            }
        }
    }
}
