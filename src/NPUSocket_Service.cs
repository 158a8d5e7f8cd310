namespace MelnoNo
{
    public class NPUSocket_Service
    {
        public enum TransactionCase
        {
            // The job's PRN file name is the full URL to download it from
            PrintPRN_URL_WITH_ITEM_ID = 102
        }
    }
}
