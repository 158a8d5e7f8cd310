/*
 * Runs a print command through cmd /c in a hidden window and reports whether the process started,
 * logging the collected details on failure.
 */
using System;
using System.Diagnostics;
using System.Text;
namespace MelnoNo
{
    public class PrintPRNClass
    {
        internal const char DC2 = (char)18;

        /// <summary>
        /// Returns true as soon as cmd starts, without waiting for exit or checking the exit code.
        /// fiPRNID, fiUserID and fsPrinter only go into the log text, and fiAutoID prefixes the log
        /// line.
        /// </summary>
        public static bool PrintPRNFile(int fiPRNID, int fiAutoID, int fiUserID, string fsPrintCommand, string fsPrinter)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            bool isSuccess = false;
            try
            {
                sb.AppendLine("");
                sb.AppendLine("******** PrintPRNClass >> PrintPRNFile ********");
                sb.AppendLine("fiPRNID: " + fiPRNID + " fiUserID: " + fiUserID + " fsPrintCommand: " + fsPrintCommand + " fsPrinter: " + fsPrinter);
                // fsPrintCommand goes to cmd unchanged, so the caller must quote any paths in it.
                var startInfo = new ProcessStartInfo("cmd", "/c " + fsPrintCommand);
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                Process proc = new Process();
                proc.StartInfo = startInfo;
                try
                {
                    proc.Start();
                    // The output is drained so that the command never waits on a full pipe.
                    proc.BeginOutputReadLine();
                    isSuccess = true;
                }
                catch (Exception ex)
                {
                    // A start failure logs the text collected so far and leaves the result false.
                    isSuccess = false;
                    CommonFunction.CreateErrorLog("PrintPRN:PrintPRNFile", ex.StackTrace, ex.Message + System.Environment.NewLine + sb.ToString(), CommonFunction.ErrorCase.General);
                }
                // Appended before finally runs, so a failure log includes this line.
                sb.AppendLine(" proc.Start();");
                return isSuccess;
            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("PrintPRN:PrintPRNFile", ex.StackTrace, ex.Message + System.Environment.NewLine + sb.ToString(), CommonFunction.ErrorCase.General);
            }
            finally
            {
                // Writes the debug log only when the command failed to start.
                if (CommonVariables.moNPUSettings.userSettings.EnableDebugMode && !isSuccess)
                    CommonFunction.Activity_Log("PUMLogID[" + fiAutoID + "] " + sb.ToString());
            }
            return isSuccess;
        }

        public static bool PrintToNetworkPrinter(int fiPRNID, int fiAutoID, int fiUserID, string fsPrintCommand, string fsPrinter)
        {
            return false;
        }
    }
}
