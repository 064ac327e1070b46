using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SBRLibrary;
using Xunit;

namespace SBRLodge_Service.Tests
{
    /// <summary>
    /// The lodgment window lodging the files of AssistantTempDir, as the host opens it: the
    /// prior-year returns go as one ELS batch, then each other file alone, and at the end the
    /// response report opens.
    /// </summary>
    public class LodgedFolder
    {
        public static readonly string ElsFolder = Path.Combine(Path.GetTempPath(), "SBRLodgeTestData", "_ELS");

        private static string Els(params string[] records)
        {
            return string.Concat(records.Select(r => "^" + r + "\r\n")) + "^ZZZ\r\n";
        }

        private static readonly Dictionary<string, string> Inputs = new Dictionary<string, string>
        {
            { "ELSTOSBR-REQUEST", Els("AAE12345678", "AAT12345678", "AAS1234", "AARSMITH TAX AGENTS") },
            { "BA_ACME.ELS", Els("AWRBA", "ARA01012024", "ARB31032024", "AAE12345678", "AAUACME PTY LTD", "EBN53004085616", "EAA4085616202403", "T074500", "T022.5") },
            // 31 February: the mapping rejects the birth date, so nothing is sent
            { "EI_BADDATE.ELS", Els("AWREI", "ABB2024", "ARA01072023", "ARB30062024", "AAE12345678", "015123456782", "ABFSMITH", "ABGROBERT", "ABQ31021980") },
            { "EI_CITIZEN.ELS", Els("AWREI", "ABB2024", "ARA01072023", "ARB30062024", "AAE12345678", "015123456782", "ABFCITIZEN", "ABGJANE", "00165000") },
            // no TFN (015)
            { "EI_NGUYEN.ELS", Els("AWREI", "ABB2024", "ARA01072023", "ARB30062024", "AAE12345678", "ABFNGUYEN", "ABGMINH", "00148000") },
            { "PY_CITIZEN.ELS", Els("AWREI", "ABB2015", "ARA01072014", "ARB30062015", "AAE12345678", "015123456782", "ABFCITIZEN", "ABGJANE") },
            { "PY_NGUYEN.ELS", Els("AWREI", "ABB2015", "ARA01072014", "ARB30062015", "AAE12345678", "ABFNGUYEN", "ABGMINH") },
        };

        public List<RequestFile> Files;
        public string Report;
        public string[] NewElsFiles;

        public LodgedFolder()
        {
            TestHost.SetOptions();
            Directory.CreateDirectory(ElsFolder);
            var before = Directory.GetFiles(ElsFolder);
            RunWindow(Inputs, Lodge);
            NewElsFiles = Directory.GetFiles(ElsFolder).Except(before).ToArray();
        }

        /// <summary>
        /// The window, as the host opens it, on the files inputs in the host's AssistantTempDir
        /// (one found there is put aside meanwhile), until its message loop ends; setUp gets the
        /// window before it runs. Returns the files the folder then holds.
        /// </summary>
        public static Dictionary<string, string> RunWindow(IDictionary<string, string> inputs, Action<SBRLodgmentForm> setUp)
        {
            var folder = Path.Combine(Path.GetTempPath(), "AssistantTempDir");
            var aside = folder + "." + Guid.NewGuid().ToString("N");
            if (Directory.Exists(folder))
            {
                Directory.Move(folder, aside);
            }
            try
            {
                Directory.CreateDirectory(folder);
                foreach (var input in inputs)
                {
                    File.WriteAllText(Path.Combine(folder, input.Key), input.Value);
                }
                var thread = new Thread(() =>
                {
                    // kept while the window runs: WinForms would put its own context in
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    SynchronizationContext.SetSynchronizationContext(new ThisThread());
                    var form = new SBRLodgmentForm { AssistantHandle = "", AssemblyPath = TestHost.Folder };
                    setUp(form);
                    // shown as examples/Host shows it: it may close while it opens (a prefill
                    // ends the application)
                    form.Show();
                    if (!form.IsDisposed)
                    {
                        Application.Run(form);
                    }
                    WindowsFormsSynchronizationContext.AutoInstall = true;
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(thread.Join(120000), "the window did not end");
                return Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllText);
            }
            finally
            {
                Directory.Delete(folder, true);
                if (Directory.Exists(aside))
                {
                    Directory.Move(aside, folder);
                }
            }
        }

        // Lodge is clicked once the list shows (a null sender, as code calls it, skips the
        // confirmation); the window closes when the response report opens.
        private void Lodge(SBRLodgmentForm form)
        {
            form.Shown += (s, e) => ClickLodge(form, null);
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var view = Application.OpenForms.OfType<SBRClient.ResponseView>().FirstOrDefault();
                if (view != null)
                {
                    timer.Stop();
                    Report = view.ATORespondMessage;
                    Files = Requests(form).ToList();
                    view.Close();
                    form.Close();
                }
            };
            timer.Start();
        }

        // The window's Lodge click; a null sender is a call from code.
        public static void ClickLodge(SBRLodgmentForm form, object sender)
        {
            typeof(SBRLodgmentForm).GetMethod("btnSend_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new[] { sender, EventArgs.Empty });
        }

        // The files the window's grid lists.
        public static List<RequestFile> Requests(SBRLodgmentForm form)
        {
            return (List<RequestFile>)form.Controls.OfType<DataGridView>().Single().DataSource;
        }

        // Mono's WinForms context posts to a control of the first thread that made one (perhaps
        // another test's, which no longer pumps messages): the window's workers report back to
        // this thread instead.
        private sealed class ThisThread : SynchronizationContext
        {
            private readonly Control _control = new Control();

            public ThisThread()
            {
                _control.CreateControl();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _control.BeginInvoke(d, state);
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                _control.Invoke(d, state);
            }
        }
    }

    public class LodgmentTests : IClassFixture<LodgedFolder>
    {
        private readonly LodgedFolder _lodged;

        public LodgmentTests(LodgedFolder lodged)
        {
            _lodged = lodged;
        }

        [Fact]
        public void EachFileShowsTheOutcomeOfItsAnswer()
        {
            var statuses = _lodged.Files.ToDictionary(f => f.FileName, f => f.Status);

            Assert.Equal("Accepted", statuses["BA_ACME.ELS"]);
            Assert.Equal("Accepted", statuses["EI_CITIZEN.ELS"]);
            // the gateway's Error event
            Assert.Equal("Rejected", statuses["EI_NGUYEN.ELS"]);
            // not sent: the mapping's error
            Assert.Equal("Error", statuses["EI_BADDATE.ELS"]);
            // the batch's Information: the answer file tells each return's outcome
            Assert.Equal("Check response", statuses["PY_CITIZEN.ELS"]);
            Assert.Equal("Check response", statuses["PY_NGUYEN.ELS"]);
            Assert.Same(_lodged.Files.Single(f => f.FileName == "PY_CITIZEN.ELS").Response, _lodged.Files.Single(f => f.FileName == "PY_NGUYEN.ELS").Response);
        }

        [Fact]
        public void TheReportCountsTheFilesAndHasASectionPerOutcome()
        {
            var report = _lodged.Report;

            // the prior-year files share one answer, reported once
            Assert.Contains("SENT:5\r\nACCEPTED:2\r\nREJECTED:1\r\nERROR:1\r\nPRIOR YEAR SENT:2", report.Replace(Environment.NewLine, "\r\n"));
            // each heading before its entries
            var sections = new[] { "\nERROR\n", "STATUS: FAILURE", "\nREJECTED\n", "\nACCEPTED\n", "\nPRIOR YEAR\n" }.Select(s => report.IndexOf(s)).ToArray();
            Assert.DoesNotContain(-1, sections);
            Assert.Equal(sections.OrderBy(i => i), sections);
            Assert.Contains("CODE: EI_BADDATE", report);
            Assert.Contains("1. Error - CMN.SBR2.0300\r\nThe TFN is missing.", report.Replace(Environment.NewLine, "\r\n"));
            Assert.Contains("Lodge of statement 4085616202403 accepted.", report);
            Assert.Contains("PY_NGUYEN.ELS FORM EI YEAR 2015 TFN  REJECTED: the tax file number (015) is missing", report);
            // one line per answered file: the sent message's id and the time
            Assert.Equal(4, report.Split('\n').Count(l => l.StartsWith("ATO IDENTIFIER : ") && l.Contains(" Transacted at ")));
        }

        [Fact]
        public void TheReportsAreLeftInTheElsFolder()
        {
            // the batch's VALID file, named with its receipt
            var valid = Assert.Single(_lodged.NewElsFiles, f => Regex.IsMatch(Path.GetFileName(f), "^VALID_[0-9]{13}$"));
            Assert.Contains("PY_CITIZEN.ELS FORM EI YEAR 2015 TFN 123456782 ACCEPTED", File.ReadAllText(valid));
            // one report per file answered alone
            var reports = _lodged.NewElsFiles.Where(f => f != valid).Select(File.ReadAllText).ToList();
            Assert.Equal(3, reports.Count);
            Assert.Single(reports, r => r.Contains("STATUS: REJECTED") && r.Contains("CODE: EI_NGUYEN"));
            Assert.Single(reports, r => r.Contains("STATUS: ACCEPTED") && r.Contains("CODE: EI_CITIZEN"));
            Assert.Single(reports, r => r.Contains("STATUS: ACCEPTED") && r.Contains("CODE: BA_ACME"));
        }

        [Fact]
        public void CancellingTheBatchLeavesTheWindowIdleAndTheFilesUnsent()
        {
            bool? busy = null;
            string status = null;
            LodgedFolder.RunWindow(new Dictionary<string, string>
            {
                { "PY_CITIZEN.ELS", "^AWREI\r\n^ABB2015\r\n^AAE12345678\r\n^015123456782\r\n^ZZZ\r\n" }
            }, form => form.Shown += (s, e) =>
            {
                // the batch's confirmation is closed as Cancel (Mono keeps earlier tests' forms open)
                var open = Application.OpenForms.Cast<Form>().ToList();
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (t, a) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !open.Contains(f));
                    if (box != null)
                    {
                        timer.Stop();
                        box.Close();
                    }
                };
                timer.Start();
                LodgedFolder.ClickLodge(form, form);
                busy = form.IsBusy;
                status = LodgedFolder.Requests(form).Single().Status;
                form.Close();
            });

            Assert.False(busy);
            Assert.Equal("Signed", status);
        }

        [Fact]
        public void APriorYearBatchThatPassesGivesItsTransFileAndReceipt()
        {
            TestHost.SetOptions();
            Directory.CreateDirectory(LodgedFolder.ElsFolder);
            // the batch as the window zips it: the return and the TXID header
            var batch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(batch);
            File.WriteAllText(Path.Combine(batch, "TXID"), "^AAW01072016^AAT12345678^AAS1234^AARSMITH TAX AGENTS^AAZT^AAM1.0.0^AAN1^ZZZ");
            File.WriteAllText(Path.Combine(batch, "PY_CITIZEN.ELS"), "^AWREI^ABB2015^AAE12345678^015123456782^ZZZ");
            string error;
            var zip = batch + ".zip";
            Assert.True(Common.CompressUtil.CreateFromDirectory(batch, zip, out error, false, "", true), error);
            var helper = new Sbr2LodgementHelper("", TestHost.Folder, false, null)
            {
                AuskeyLocation = TestHost.KeyStore,
                CertificateAlias = "TESTAGENT01",
                AusKeyPassPhrase = "Password1",
                TaxAgentNumber = "12345678",
                RequestFiles = new List<RequestFileHelper> { new RequestFileHelper { instanceFilePath = zip, formType = "ELS_PRIOR_YEAR" } },
                FormType = "ELS_PRIOR_YEAR",
                RequestType = "Lodge",
                Year = "",
                ElsApprovalNumber = "1234",
                ProfileName = "BatchAsyncPush",
                MessageType = Sbr2LodgementHelper.PackageMessageType.Batch
            };

            // Request folders are named by the second: a new one keeps the fixture's batch out.
            Thread.Sleep(1000);
            var response = helper.ClaimRequest();

            Assert.Equal("Information", response.MaximumSeverityCode);
            Assert.Matches("^[0-9]{13}$", response.ReceiptIdentifier);
            var trans = Path.Combine(LodgedFolder.ElsFolder, "TRANS_" + response.ReceiptIdentifier);
            Assert.Contains("PY_CITIZEN.ELS FORM EI YEAR 2015 TFN 123456782 ACCEPTED", File.ReadAllText(trans));
            Assert.Equal(File.ReadAllText(trans), Assert.Single(response.MessageList).MessageEventItemDetailedDescription);
        }
    }
}
