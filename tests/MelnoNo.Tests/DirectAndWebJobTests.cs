/*
 * Drives the running agent through reprints requested from the web (case 106), direct jobs sent as
 * PrintLogDirectResponse messages, and web slips. It then checks the statuses reported, the text
 * that reaches the printer folder and the copies kept under PRNFiles. Each test sends a message
 * through the shared AppFixture and polls with WaitFor, because the agent handles jobs on its own
 * threads. Files already kept under PRNFiles are printed as they are; missing ones are downloaded
 * from the fixture's published zips and kept afterwards. The slip test swaps the hidden browser's
 * engine for a NavigationRecorder proxy and puts the original back when it is done.
 */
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
        /// <summary>
        /// This is the same settings object the agent reads, so changes made here steer the agent
        /// directly and carry over to later tests in the collection.
        /// </summary>
        private readonly UserSettings moUserSettings = CommonVariables.moNPUSettings.userSettings;

        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the three settings a test may
        /// have changed before the next one runs; the "App" collection runs its tests one at a
        /// time.
        /// </summary>
        public DirectAndWebJobTests(AppFixture foFixture)
        {
            F = foFixture;
            moUserSettings.AutoPrint = true;
            moUserSettings.HoldPrintedItem = false;
            moUserSettings.ChunkDownload = false;
        }

        private string LocalFile(int fiItemID, string fsFileName, string fsContent)
        {
            // Writes a file where the agent keeps printed jobs, PRNFiles/<today>/<item>/<name>, so
            // a reprint finds it without downloading. For item 61 and JOB6101.prn that path is
            // PRNFiles/<today>/61/JOB6101.prn.
            string lsPath = F.AppPath("PRNFiles/" + F.Today + "/" + fiItemID + "/" + fsFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(lsPath));
            File.WriteAllText(lsPath, fsContent);
            return lsPath;
        }

        [Fact]
        public void PrintFromWebPrintsTheKeptFileAsPrintedFromWebOrHandheld()
        {
            LocalFile(61, "JOB6101.prn", "kept 6101");
            LocalFile(61, "JOB6102.prn", "kept 6102");
            F.Send("PrintLogResponse", F.Job(6101, 61, "JOB6101.prn", 1, 106));
            F.Send("PrintLogResponse", F.Job(6102, 61, "JOB6102.prn", 7, 106));

            // Waits for both jobs first, because they are handled off the test thread and in no
            // set order.
            AppFixture.WaitFor(() => F.Statuses(6101).Any() && F.Statuses(6102).Any(), "both statuses");
            // Each job reports exactly one status, with no download or queue steps. The two jobs
            // differ only in their fourth argument, yet end in different statuses.
            Assert.Equal(new[] { 15 }, F.Statuses(6101));
            Assert.Equal(new[] { 14 }, F.Statuses(6102));
            Assert.Equal("kept 6101", F.Printed("JOB6101.prn"));
            Assert.Equal("kept 6102", F.Printed("JOB6102.prn"));
        }

        [Fact]
        public void PrintFromWebDownloadsAFileNoLongerKeptAndKeepsIt()
        {
            // Nothing is kept locally here, so the job must be fetched from the published zip.
            F.PublishZip("62/JOB6201.zip", "JOB6201.prn", "fetched 6201");
            F.Send("PrintLogResponse", F.Job(6201, 62, "JOB6201.prn", 1, 106));

            AppFixture.WaitFor(() => F.Statuses(6201).Contains(15), "Printed From Web");
            Assert.Equal("fetched 6201", F.Printed("JOB6201.prn"));
            // Kept after printing
            AppFixture.WaitFor(() => File.Exists(F.AppPath("PRNFiles/" + F.Today + "/62/JOB6201.prn")), "the kept copy");
        }

        [Fact]
        public void PrintFromWebOfAJobAlreadyPrintedIsRefused()
        {
            // Holding printed items keeps the first job's row in the queue with status Printed,
            // which is what lets the later reprint see the job as already printed.
            moUserSettings.HoldPrintedItem = true;
            F.PublishZip("63/JOB6301.zip", "JOB6301.prn", "job 6301");
            F.Send("PrintLogResponse", F.Job(6301, 63, "JOB6301.zip"));
            AppFixture.WaitFor(() => F.Row(6301) != null && (string)F.Row(6301)["Status"] == "Printed", "the Printed row");
            F.Printed("JOB6301.prn");
            // Removes the first printout so that the check after the reprint shows nothing new was
            // printed.
            File.Delete(F.PrinterFile("JOB6301.prn"));

            F.Send("PrintLogResponse", F.Job(6301, 63, "JOB6301.prn", 1, 106));
            AppFixture.WaitFor(() => AppFixture.ReadShared(F.AppPath("Log/Activity_" + F.Today + ".txt")).Contains("[6301] Case 106: Duplicate Print Detected"), "the duplicate refused");
            Assert.DoesNotContain(15, F.Statuses(6301));
            Assert.False(File.Exists(F.PrinterFile("JOB6301.prn")));
        }

        [Fact]
        public void DirectPrintFromWebPrintsTheKeptFileOrFetchesIt()
        {
            LocalFile(64, "JOB6401.prn", "kept 6401");
            F.PublishZip("64/JOB6402.zip", "JOB6402.prn", "fetched 6402");
            // The file name carries the kept path relative to PRNFiles, with backslashes:
            // <today>\64\JOB6401.prn.
            F.Send("PrintLogDirectResponse", Direct(6401, 106, 1, F.Today + @"\64\JOB6401.prn"));
            F.Send("PrintLogDirectResponse", Direct(6402, 106, 1, F.Today + @"\64\JOB6402.prn"));

            AppFixture.WaitFor(() => F.Statuses(6401).Contains(15) && F.Statuses(6402).Contains(15), "both Printed From Web");
            Assert.Equal("kept 6401", F.Printed("JOB6401.prn"));
            Assert.Equal("fetched 6402", F.Printed("JOB6402.prn"));
            AppFixture.WaitFor(() => File.Exists(F.AppPath("PRNFiles/" + F.Today + "/64/JOB6402.prn")), "the kept copy");
        }

        [Fact]
        public void DirectJobOfCase107IsFetchedFromGroupPrintAndPrintedAsPdf()
        {
            F.PublishZip("groupprint/PDF6501.zip", "PDF6501.pdf", "%PDF-1.4 job 6501");
            F.Send("PrintLogDirectResponse", Direct(6501, 107, 110, "PDF6501.zip"));

            AppFixture.WaitFor(() => F.Statuses(6501).Contains(3), "Printed");
            // A case 107 job goes through the same four statuses as an ordinary download, and its
            // printed name gets a copy-number prefix, as PDF quantities do.
            Assert.Equal(new[] { 16, 1, 2, 3 }, F.Statuses(6501));
            Assert.Equal("%PDF-1.4 job 6501", F.Printed("1_PDF6501.pdf"));
            // The copy is kept under a groupprint folder instead of an item folder.
            Assert.True(File.Exists(F.AppPath("PRNFiles/" + F.Today + "/groupprint/PDF6501.pdf")));
        }

        [Fact]
        public void WebSlipsNavigateTheHiddenBrowserToTheirPages()
        {
            List<string> loUrls = new List<string>();
            // WebBrowserBase holds its engine in the private webHost field. Replacing it with a
            // proxy of the same type routes every call the browser makes through
            // NavigationRecorder.
            FieldInfo loWebHost = typeof(WebBrowserBase).GetField("webHost", BindingFlags.Instance | BindingFlags.NonPublic);
            object loEngine = loWebHost.GetValue(PrintJobQueue.moWebBrowser);
            loWebHost.SetValue(PrintJobQueue.moWebBrowser, new NavigationRecorder(loWebHost.FieldType, loUrls).GetTransparentProxy());
            try
            {
                // Cases 103 and 105 carry no file name, so the page is built from the PRNID, which
                // Direct sets to PUMLogId + 5000. So 6601 gives Jobids=11601 and 6602 gives
                // PackingSlipHtmlID=11602.
                F.Send("PrintLogDirectResponse", Direct(6601, 103, 1, ""));
                F.Send("PrintLogDirectResponse", Direct(6602, 105, 1, ""));
                // Case 108 navigates straight to the URL given as the file name.
                F.Send("PrintLogResponse", F.Job(6603, 0, F.BaseUrl + "slips/6603.html", 1, 108));

                AppFixture.WaitFor(() => loUrls.Count == 3, "three pages");
                // Pages arrive in no fixed order, so they are sorted by their last four
                // characters: "1601", "1602" and "html" sort in that order, matching the expected
                // array.
                Assert.Equal(new[]
                {
                    F.BaseUrl + "ecomDashboard/PrintJobDescriptionSlipWithProductList.aspx?Jobids=11601",
                    F.BaseUrl + "ecomDashboard/ViewGroupPackingSlip.aspx?IsDirectPrint=true&PackingSlipHtmlID=11602",
                    F.BaseUrl + "slips/6603.html"
                }, loUrls.OrderBy(u => u.Substring(u.Length - 4)).ToArray());
            }
            finally
            {
                // Puts the real engine back even when the test fails, because the browser is
                // shared by the whole agent.
                loWebHost.SetValue(PrintJobQueue.moWebBrowser, loEngine);
            }
        }

        private JobPrintMessage Direct(int fiPUMLogID, int fiCase, int fiPRNType, string fsFileName)
        {
            // Builds a direct message addressed to this machine and user so the agent accepts it,
            // with a printer path of the form \\<machine>\ZEBRA.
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
            /// <summary>
            /// This list is shared with the test and with every nested recorder, so navigations
            /// through any of them land in one place.
            /// </summary>
            private readonly List<string> moUrls;

            public NavigationRecorder(Type foType, List<string> foUrls) : base(foType)
            {
                moUrls = foUrls;
            }

            /// <summary>
            /// Answers every call on the proxied type without doing anything else: value-typed
            /// results get their default, all others null, and there are no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage foMessage)
            {
                IMethodCallMessage loCall = (IMethodCallMessage)foMessage;
                Type loReturnType = ((MethodInfo)loCall.MethodBase).ReturnType;
                object loResult = loReturnType.IsValueType && loReturnType != typeof(void) ? Activator.CreateInstance(loReturnType) : null;
                // Reading Navigation returns another recorder of the property's type that shares
                // the list, so calls on that object are recorded too. A Go call whose first
                // argument is a string adds that URL under a lock, since the list fills while the
                // test thread polls it.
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
