/*
 * Holds numeric codes for one user type and two manual upload statuses.
 */
namespace MelnoNo
{
    public class Enums
    {
        public enum UserType
        {
            BDUserFastPrint = 15
        }

        public enum ManualPRNUploadStatus
        {
            DownloadFailed = 6,
            JobDelivered = 17
        }
    }
}
