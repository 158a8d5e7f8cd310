using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Xunit;

namespace MelnoNo.Tests
{
    /// <summary>
    /// Reprints from the web (case 106), direct jobs (PrintLogDirectResponse) and web slips.
    /// </summary>
    [Collection("App")]
    public class DirectAndWebJobTests
    {
        private readonly AppFixture F;
        private readonly UserSettings moUserSettings = CommonVariables.moNPUSettings.userSettings;

        public DirectAndWebJobTests(AppFixture foFixture)
        {
            F = foFixture;
            moUserSettings.AutoPrint = true;
            moUserSettings.HoldPrintedItem = false;
            moUserSettings.ChunkDownload = false;
        }

        private string LocalFile(int fiItemID, string fsFileName, string fsContent)
        {
            string lsPath = F.AppPath("PRNFiles/" + F.Today + "/" + fiItemID + "/" + fsFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(lsPath));
            File.WriteAllText(lsPath, fsContent);
            return lsPath;
        }

        [Fact]
        public void PrintFromWebPrintsTheKeptFileAsPrintedFromWebOrHandheld()
        {
            LocalFile(41, "JOB4101.prn", "kept 4101");
            LocalFile(41, "JOB4102.prn", "kept 4102");
            F.Send("PrintLogResponse", F.Job(4101, 41, "JOB4101.prn", 1, 106));
            F.Send("PrintLogResponse", F.Job(4102, 41, "JOB4102.prn", 7, 106));

            AppFixture.WaitFor(() => F.Statuses(4101).Any() && F.Statuses(4102).Any(), "both statuses");
            Assert.Equal(new[] { 15 }, F.Statuses(4101));
            Assert.Equal(new[] { 14 }, F.Statuses(4102));
            Assert.Equal("kept 4101", F.Printed("JOB4101.prn"));
            Assert.Equal("kept 4102", F.Printed("JOB4102.prn"));
        }

        [Fact]
        public void PrintFromWebDownloadsAFileNoLongerKeptAndKeepsIt()
        {
            F.PublishZip("42/JOB4201.zip", "JOB4201.prn", "fetched 4201");
            F.Send("PrintLogResponse", F.Job(4201, 42, "JOB4201.prn", 1, 106));

            AppFixture.WaitFor(() => F.Statuses(4201).Contains(15), "Printed From Web");
            Assert.Equal("fetched 4201", F.Printed("JOB4201.prn"));
            Assert.Equal("fetched 4201", File.ReadAllText(F.AppPath("PRNFiles/" + F.Today + "/42/JOB4201.prn")));
        }

        [Fact]
        public void PrintFromWebOfAJobAlreadyPrintedIsRefused()
        {
            moUserSettings.HoldPrintedItem = true;
            F.PublishZip("43/JOB4301.zip", "JOB4301.prn", "job 4301");
            F.Send("PrintLogResponse", F.Job(4301, 43, "JOB4301.zip"));
            AppFixture.WaitFor(() => F.Row(4301) != null && (string)F.Row(4301)["Status"] == "Printed", "the Printed row");
            F.Printed("JOB4301.prn");
            File.Delete(F.PrinterFile("JOB4301.prn"));

            F.Send("PrintLogResponse", F.Job(4301, 43, "JOB4301.prn", 1, 106));
            AppFixture.WaitFor(() => File.ReadAllText(F.AppPath("Log/Activity_" + F.Today + ".txt")).Contains("[4301] Case 106: Duplicate Print Detected"), "the duplicate refused");
            Assert.DoesNotContain(15, F.Statuses(4301));
            Assert.False(File.Exists(F.PrinterFile("JOB4301.prn")));
        }

        [Fact]
        public void DirectPrintFromWebPrintsTheKeptFileOrFetchesIt()
        {
            LocalFile(44, "JOB4401.prn", "kept 4401");
            F.PublishZip("44/JOB4402.zip", "JOB4402.prn", "fetched 4402");
            F.Send("PrintLogDirectResponse", Direct(4401, 106, 1, F.Today + @"\44\JOB4401.prn"));
            F.Send("PrintLogDirectResponse", Direct(4402, 106, 1, F.Today + @"\44\JOB4402.prn"));

            AppFixture.WaitFor(() => F.Statuses(4401).Contains(15) && F.Statuses(4402).Contains(15), "both Printed From Web");
            Assert.Equal("kept 4401", F.Printed("JOB4401.prn"));
            Assert.Equal("fetched 4402", F.Printed("JOB4402.prn"));
            Assert.True(File.Exists(F.AppPath("PRNFiles/" + F.Today + "/44/JOB4402.prn")));
        }

        [Fact]
        public void DirectJobOfCase107IsFetchedFromGroupPrintAndPrintedAsPdf()
        {
            F.PublishZip("groupprint/PDF4501.zip", "PDF4501.pdf", "%PDF-1.4 job 4501");
            F.Send("PrintLogDirectResponse", Direct(4501, 107, 110, "PDF4501.zip"));

            AppFixture.WaitFor(() => F.Statuses(4501).Contains(3), "Printed");
            Assert.Equal(new[] { 16, 1, 2, 3 }, F.Statuses(4501));
            Assert.Equal("%PDF-1.4 job 4501", F.Printed("1_PDF4501.pdf"));
            Assert.True(File.Exists(F.AppPath("PRNFiles/" + F.Today + "/groupprint/PDF4501.pdf")));
        }

        [Fact]
        public void WebSlipsNavigateTheHiddenBrowserToTheirPages()
        {
            List<string> loUrls = new List<string>();
            FieldInfo loWebHost = typeof(WebBrowserBase).GetField("webHost", BindingFlags.Instance | BindingFlags.NonPublic);
            object loEngine = loWebHost.GetValue(PrintJobQueue.moWebBrowser);
            loWebHost.SetValue(PrintJobQueue.moWebBrowser, new NavigationRecorder(loWebHost.FieldType, loUrls).GetTransparentProxy());
            try
            {
                F.Send("PrintLogDirectResponse", Direct(4601, 103, 1, ""));
                F.Send("PrintLogDirectResponse", Direct(4602, 105, 1, ""));
                F.Send("PrintLogResponse", F.Job(4603, 0, F.BaseUrl + "slips/4603.html", 1, 108));

                AppFixture.WaitFor(() => loUrls.Count == 3, "three pages");
                Assert.Equal(new[]
                {
                    F.BaseUrl + "ecomDashboard/PrintJobDescriptionSlipWithProductList.aspx?Jobids=9601",
                    F.BaseUrl + "ecomDashboard/ViewGroupPackingSlip.aspx?IsDirectPrint=true&PackingSlipHtmlID=9602",
                    F.BaseUrl + "slips/4603.html"
                }, loUrls.OrderBy(u => u.Substring(u.Length - 4)).ToArray());
            }
            finally
            {
                loWebHost.SetValue(PrintJobQueue.moWebBrowser, loEngine);
            }
        }

        private JobPrintMessage Direct(int fiPUMLogID, int fiCase, int fiPRNType, string fsFileName)
        {
            return new JobPrintMessage
            {
                PUMLogId = fiPUMLogID,
                PRNID = fiPUMLogID + 5000,
                UserID = CommonVariables.miUserID,
                Case = fiCase,
                PRNType = fiPRNType,
                PrinterName = "\\\\" + CommonVariables.msMachineName + "\\ZEBRA",
                PRNFileName = fsFileName,
                MachineName = CommonVariables.msMachineName
            };
        }

        /// <summary>
        /// Stands in for Mono's browser engine, which has none here: records the pages the
        /// WebBrowser is sent to.
        /// </summary>
        private class NavigationRecorder : RealProxy
        {
            private readonly List<string> moUrls;

            public NavigationRecorder(Type foType, List<string> foUrls) : base(foType)
            {
                moUrls = foUrls;
            }

            public override IMessage Invoke(IMessage foMessage)
            {
                IMethodCallMessage loCall = (IMethodCallMessage)foMessage;
                Type loReturnType = ((MethodInfo)loCall.MethodBase).ReturnType;
                object loResult = loReturnType.IsValueType && loReturnType != typeof(void) ? Activator.CreateInstance(loReturnType) : null;
                if (loCall.MethodName == "get_Navigation")
                    loResult = new NavigationRecorder(loReturnType, moUrls).GetTransparentProxy();
                else if (loCall.MethodName == "Go" && loCall.ArgCount > 0 && loCall.Args[0] is string)
                    lock (moUrls)
                        moUrls.Add((string)loCall.Args[0]);
                return new ReturnMessage(loResult, null, 0, loCall.LogicalCallContext, loCall);
            }
        }
    }
}
