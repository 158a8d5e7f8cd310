using System;
using System.Configuration;
using System.Windows.Forms;

namespace MelnoNo
{
    /// <summary>
    /// Values shared by the whole agent: the saved settings, the signed-in user and the
    /// addresses the server hands out at sign-in.
    /// </summary>
    public static class CommonVariables
    {
        public static NPUSettings moNPUSettings;

        public static int miUserID;

        public static int miUserType;

        public static string msUserName;

        // The sign-in request and its result; UpdateNPU asks again with the request and
        // SendEmail takes its SMTP settings from the result.
        public static ValidateUser moValidateUser;

        public static ValidateUserResult moValidateUserResult;

        public static string msWebAPIURL = ConfigurationManager.AppSettings["WebAPIURL"];

        public static string msSignalRURL;

        public static string msSignalRHeader;

        public static string msMachineName = SystemInformation.ComputerName;

        public static string msUserAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MelnoNo\\";

        public static string msBaseDownloadURL;

        public static string msBaseApplicationURL;

        public static string msVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static bool mbIsDownloadMissingPRN = false;

        public static string msCredentialsPath = msUserAppDataPath + "Credentials.dat";

        public static string msSettingJSONPath = msUserAppDataPath + "NPUSettings.json";

        public static bool mbLogOut = false;

        public static DownloadClass downloadClass = new DownloadClass();

        public static string PdfPrintingNet_Username = string.Empty;

        public static string PdfPrintingNet_Password = string.Empty;
    }
}
