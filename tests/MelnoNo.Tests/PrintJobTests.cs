/*
 * Sends print jobs through the hub to the running agent as PrintLogResponse messages. Each job is
 * followed to the printer folder, the statuses reported to the server, the kept copy under
 * PRNFiles and the queue row. Each test publishes a zip on the fixture, sends a job, then waits
 * with WaitFor, because jobs are handled off the test thread. The constructor resets the shared
 * settings that steer printing: auto print on, printed items not held, plain downloads.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MelnoNo.Tests
{
    /// <summary>
    /// Jobs pushed by the server's hub to the running agent, followed to the stand-in printer and
    /// to what the server is told.
    /// </summary>
    [Collection("App")]
    public class PrintJobTests
    {
        private readonly AppFixture F;
        private readonly UserSettings moUserSettings = CommonVariables.moNPUSettings.userSettings;

        public PrintJobTests(AppFixture foFixture)
        {
            F = foFixture;
            moUserSettings.AutoPrint = true;
            moUserSettings.HoldPrintedItem = false;
            moUserSettings.ChunkDownload = false;
        }

        [Fact]
        public void PrnJobIsDownloadedPrintedReportedAndRemovedFromTheQueue()
        {
            F.PublishZip("31/JOB3101.zip", "JOB3101.prn", "^XA^FDjob 3101^FS^XZ");
            F.Send("PrintLogResponse", F.Job(3101, 31, "JOB3101.zip"));

            // The deletejobs call naming this PUMLogID is the last step of the job, so the checks
            // that follow run once the job has finished.
            AppFixture.WaitFor(() => F.Received("POST /api/npu/deletejobs").Any(b => (string)b["PUMLogIDs"] == "3101"), "deletejobs");
            Assert.Equal("^XA^FDjob 3101^FS^XZ", F.Printed("JOB3101.prn"));
            Assert.True(File.Exists(F.AppPath("PRNFiles/" + F.Today + "/31/JOB3101.prn")));
            // Statuses arrive in this order; 2 is Ready To Print and 3 is Printed, as the other
            // tests show.
            Assert.Equal(new[] { 16, 1, 2, 3 }, F.Statuses(3101));
            // Without HoldPrintedItem the row leaves the queue after printing.
            Assert.Null(F.Row(3101));
        }

        [Fact]
        public void SecondJobWithTheSameFileThatDayIsPrintedAndKept()
        {
            F.PublishZip("38/JOB3801.zip", "JOB3801.prn", "first 3801");
            F.Send("PrintLogResponse", F.Job(3801, 38, "JOB3801.zip"));
            AppFixture.WaitFor(() => F.Statuses(3801).Contains(3), "the first job Printed");
            // Same zip name with new content: the second job downloads again and overwrites the
            // kept copy rather than printing the one left by the first job.
            F.PublishZip("38/JOB3801.zip", "JOB3801.prn", "second 3802");
            F.Send("PrintLogResponse", F.Job(3802, 38, "JOB3801.zip"));

            AppFixture.WaitFor(() => F.Statuses(3802).Contains(3), "the second job Printed");
            Assert.Equal(new[] { 16, 1, 2, 3 }, F.Statuses(3802));
            Assert.Equal("second 3802", File.ReadAllText(F.AppPath("PRNFiles/" + F.Today + "/38/JOB3801.prn")));
        }

        [Fact]
        public void StatusReportGivesUpWhileTheServerIsDown()
        {
            string lsWebAPIURL = CommonVariables.msWebAPIURL;
            // A free port with nothing listening, so every status call fails to connect.
            CommonVariables.msWebAPIURL = "http://127.0.0.1:" + AppFixture.FreePort() + "/";
            try
            {
                // Run on a task so the wait can be bounded; the test passes only if the call
                // returns without throwing within 30 seconds.
                Task loReport = Task.Run(() => CommonFunction.UpdateJobStatusAPI(F.Job(3901, 39, "JOB3901.zip"), "Printed", 3));
                Assert.True(loReport.Wait(30000), "the status report never gave up");
            }
            finally
            {
                CommonVariables.msWebAPIURL = lsWebAPIURL;
            }
        }

        [Fact]
        public void HeldPrintedJobStaysInTheQueueAsPrinted()
        {
            moUserSettings.HoldPrintedItem = true;
            F.PublishZip("32/JOB3201.zip", "JOB3201.prn", "job 3201");
            F.Send("PrintLogResponse", F.Job(3201, 32, "JOB3201.zip"));

            AppFixture.WaitFor(() => F.Statuses(3201).Contains(3), "Printed");
            AppFixture.WaitFor(() => F.Row(3201) != null && (string)F.Row(3201)["Status"] == "Printed", "the Printed row");
            // The held row keeps the kept file's path relative to the day's folder.
            Assert.Equal(@"32\JOB3201.prn", (string)F.Row(3201)["PrintFile"]);
            Assert.Equal("PRN Label", (string)F.Row(3201)["Type"]);
            F.Printed("JOB3201.prn");
        }

        [Fact]
        public void ChunkDownloadFetchesThroughTheDownloaderAndPrints()
        {
            moUserSettings.ChunkDownload = true;
            F.PublishZip("33/JOB3301.zip", "JOB3301.prn", "job 3301");
            F.Send("PrintLogResponse", F.Job(3301, 33, "JOB3301.zip"));

            AppFixture.WaitFor(() => F.Statuses(3301).Contains(3), "Printed");
            Assert.Equal(new[] { 16, 1, 2, 3 }, F.Statuses(3301));
            F.Printed("JOB3301.prn");
        }

        [Fact]
        public void WithoutAutoPrintTheJobWaitsReadyToPrint()
        {
            // Without auto print the job stops after the download, at Ready To Print.
            moUserSettings.AutoPrint = false;
            F.PublishZip("34/JOB3401.zip", "JOB3401.prn", "job 3401");
            F.Send("PrintLogResponse", F.Job(3401, 34, "JOB3401.zip"));

            AppFixture.WaitFor(() => F.Row(3401) != null && (int)F.Row(3401)["inStatus"] == 2, "the Ready To Print row");
            Assert.Equal("Ready To Print", (string)F.Row(3401)["Status"]);
            Assert.Equal(new[] { 16, 1, 2 }, F.Statuses(3401));
            Assert.False(File.Exists(F.PrinterFile("JOB3401.prn")));
        }

        [Fact]
        public void MissingFileOnTheServerIsReportedDownloadFailed()
        {
            F.Send("PrintLogResponse", F.Job(3501, 35, "NOSUCHFILE.zip"));

            AppFixture.WaitFor(() => F.Statuses(3501).Contains(6), "Download Failed");
            // No status comes between these two: a failed download skips the later ones.
            Assert.Equal(new[] { 16, 6 }, F.Statuses(3501));
        }

        [Fact]
        public void JobForAnotherMachineIsIgnored()
        {
            F.PublishZip("36/JOB3601.zip", "JOB3601.prn", "job 3601");
            PrnGenerationMessage loJob = F.Job(3601, 36, "JOB3601.zip");
            // Everything else in the job matches this machine, so only the machine name decides.
            loJob.MachineName = "OTHER-PC";
            F.Send("PrintLogResponse", loJob);
            // A job for this machine sent after it is handled; the other one never is
            F.PublishZip("36/JOB3602.zip", "JOB3602.prn", "job 3602");
            F.Send("PrintLogResponse", F.Job(3602, 36, "JOB3602.zip"));

            // Returns once job 3602 reaches the printer.
            F.Printed("JOB3602.prn");
            Assert.Empty(F.Statuses(3601));
            Assert.False(File.Exists(F.PrinterFile("JOB3601.prn")));
        }

        [Fact]
        public void PdfJobPrintsItsQuantityOfCopies()
        {
            F.PublishZip("37/PDF3701.zip", "PDF3701.pdf", "%PDF-1.4 job 3701");
            PrnGenerationMessage loJob = F.Job(3701, 37, "PDF3701.zip", 110);
            loJob.PrintQty = 3;
            F.Send("PrintLogResponse", loJob);

            AppFixture.WaitFor(() => F.Statuses(3701).Contains(3), "Printed");
            // Three copies, numbered from 1 in the file name; sorted because GetFiles returns
            // files in no fixed order.
            Assert.Equal(new[] { "1_PDF3701.pdf", "2_PDF3701.pdf", "3_PDF3701.pdf" },
                Directory.GetFiles(Path.Combine(F.Printers, "ZEBRA"), "*_PDF3701.pdf").Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }
    }
}
