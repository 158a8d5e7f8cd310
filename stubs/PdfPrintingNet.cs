// Stand-in for the commercial PdfPrintingNet library: only the members MelnoNo calls. "Printing"
// copies the file, Copies times, into the stand-in printer: the printer named \\HOST\SHARE is the
// folder $STUB_PRINTERS/SHARE, and copy n (1..Copies) is written there as "<n>_<file name>".
using System;
using System.IO;

namespace PdfPrintingNet
{
    public class PdfPrint
    {
        public enum ScaleTypes
        {
            Actual
        }

        public enum Status
        {
            Unknown,
            OK,
            Error
        }

        private readonly string msUser;
        private readonly string msPassword;

        // The licence user and password are kept as given; nothing is checked.
        public PdfPrint(string user, string password)
        {
            msUser = user;
            msPassword = password;
            Copies = 1;
        }

        public string PrinterName { get; set; }

        // Kept as set; the stand-in printer writes the file unchanged.
        public ScaleTypes Scale { get; set; }

        public short Copies { get; set; }

        public Status Print(string file)
        {
            string lsMessage = null;
            return SendToPrinter(file, ref lsMessage);
        }

        public Status PrintWithAdobe(string file, ref string message)
        {
            return SendToPrinter(file, ref message);
        }

        private Status SendToPrinter(string file, ref string message)
        {
            string lsSource = ResolveFile(file);
            if (lsSource == null)
            {
                message = "File not found: " + file;
                return Status.Error;
            }

            string lsPrinterFolder = ResolvePrinterFolder(PrinterName);
            if (lsPrinterFolder == null)
            {
                message = "Printer not found: " + PrinterName;
                return Status.Error;
            }

            int liCopies = Math.Max(1, (int)Copies);
            string lsFileName = file.Substring(file.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            try
            {
                for (int n = 1; n <= liCopies; n++)
                {
                    File.Copy(lsSource, Path.Combine(lsPrinterFolder, n + "_" + lsFileName), true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                message = "Could not write to printer " + PrinterName + ": " + ex.Message;
                return Status.Error;
            }

            message = "Printed " + liCopies + " copies of " + lsFileName + " on " + PrinterName;
            return Status.OK;
        }

        // The caller builds Windows-style paths; under Mono a backslash is read as '/'.
        private static string ResolveFile(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            if (File.Exists(file))
            {
                return file;
            }
            string lsUnixPath = file.Replace('\\', '/');
            if (Path.DirectorySeparatorChar == '/' && File.Exists(lsUnixPath))
            {
                return lsUnixPath;
            }
            return null;
        }

        // \\HOST\SHARE is the folder $STUB_PRINTERS/SHARE (SHARE = last backslash-separated segment).
        private static string ResolvePrinterFolder(string printerName)
        {
            string lsRoot = Environment.GetEnvironmentVariable("STUB_PRINTERS");
            if (string.IsNullOrEmpty(lsRoot) || string.IsNullOrEmpty(printerName))
            {
                return null;
            }
            string[] lsSegments = printerName.TrimEnd('\\').Split('\\');
            string lsShare = lsSegments[lsSegments.Length - 1];
            if (lsShare.Length == 0 || lsShare == "." || lsShare == ".." || lsShare.IndexOf('/') >= 0)
            {
                return null;
            }
            string lsFolder = Path.Combine(lsRoot, lsShare);
            return Directory.Exists(lsFolder) ? lsFolder : null;
        }
    }
}
