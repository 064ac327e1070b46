/*
 * Lists the request files waiting in the temporary assistant folder, lodges them, and reports the
 * outcome both to the user and to the host program through SendMessageToAssistant. Files that are
 * BA, IA or not prior-year go one at a time. _worker runs BeginSendRequest, then EndSendRequest
 * picks up the next file through SendRequest. All other files are zipped into one batch on
 * _elsWorker, and ElsEndSendRequest then hands over to SendRequest for the rest. Every send path
 * fills the shared sbr2LodgementHelper, which _initWorker builds at load; CheckInitThread makes a
 * send wait until that build is done. A status is derived from each response's maximum severity,
 * and btnViewResponse_Click assembles the sectioned report from those statuses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SBRLodge_Service
{
    /// <summary>
    /// Each RequestFile in _requestList carries its own Status, Response, Error and Exception. The
    /// grid, the host messages and the report are all derived from those values rather than from
    /// worker results.
    /// </summary>
    public class SBRLodgmentForm : Form
    {
        #region Private Members
        /// <summary>
        /// Status text that CheckInitThread writes into every row while the helper is still being
        /// initialised.
        /// </summary>
        private const string initializingText = "Initialising ...";
        /// <summary>
        /// XML document written out by the View and Save buttons. btnViewDoc_Click returns early
        /// while it is null.
        /// </summary>
        private readonly XElement _doc;
        /// <summary>
        /// Runs the prior-year batch. ElsBeginSendRequest does the work on a pool thread and
        /// ElsEndSendRequest handles the result.
        /// </summary>
        private readonly BackgroundWorker _elsWorker;
        /// <summary>
        /// Sends one current-year request per run. Its completion handler starts the next run
        /// through SendRequest, so these files go strictly one after another.
        /// </summary>
        private readonly BackgroundWorker _worker;
        /// <summary>
        /// Builds sbr2LodgementHelper once, started from MainForm_Load. Send paths poll its IsBusy
        /// in CheckInitThread rather than relying on its completion event.
        /// </summary>
        private readonly BackgroundWorker _initWorker;
        /// <summary>
        /// One entry per file found by ReadEls. BindList swaps in a new sorted List object, but the
        /// RequestFile items themselves stay the same, so copies taken with ToList still see later
        /// status changes.
        /// </summary>
        private List<RequestFile> _requestList;
        /// <summary>
        /// Created in MainForm_Load. Every credential, gateway and profile lookup, and every host
        /// message, goes through it, so nothing may use it before the load handler runs.
        /// </summary>
        private LodgeServiceUtils _utility;
        /// <summary>
        /// Created on the first BeginSendRequest and reused afterwards. Its sbrValidationErrors is
        /// read straight after each CreateMappingFile call, so the check must follow the mapping it
        /// belongs to.
        /// </summary>
        private Mapping elsMapping;
        /// <summary>
        /// Shared by the init worker, current-year sends and the prior-year batch. Each send
        /// overwrites the properties it needs, and credentials are only refilled when
        /// AuskeyLocation is empty.
        /// </summary>
        private Sbr2LodgementHelper sbr2LodgementHelper;
        /// <summary>
        /// Set by MainForm_FormClosed so that the wait loop in CheckInitThread ends if the window
        /// closes while initialisation is still running.
        /// </summary>
        private bool _formClosed;
        #endregion

        #region Public Members
        /// <summary>
        /// Read by ReadEls after the single prefill dialog closes. A non-empty list opens ListForm,
        /// and ListCapiton, when set, becomes that form's caption. This class never assigns either
        /// field itself.
        /// </summary>
        public List<DocumentItem> FormList;
        public string ListCapiton;
        /// <summary>
        /// Request currently being processed by _worker. BeginSendRequest sets it, and
        /// EndSendRequest falls back to it when the worker ended with an exception instead of a
        /// result.
        /// </summary>
        public RequestFile ReqFile;
        /// <summary>
        /// The prior-year files in the running batch. ElsEndSendRequest uses it to mark every one
        /// of them when the worker itself failed.
        /// </summary>
        public List<RequestFile> ElsFiles;
        /// <summary>
        /// When true, the prefill list opens non-modally and runs TestSelectedRequest. The
        /// automatic report after sending is skipped, and so is the close refusal in OnFormClosing.
        /// </summary>
        public bool UnitTesting;
        #endregion

        #region UI Controls
        
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabException;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.GroupBox groupBox8;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.ComboBox cboMessageItem;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label lblMaxSeverity;
        private System.Windows.Forms.Label lblDetailedDescription;
        private System.Windows.Forms.Label lblShortDescription;
        private System.Windows.Forms.Label lblSeverity;
        private System.Windows.Forms.TabPage tabPage5;
        private System.Windows.Forms.GroupBox groupBox9;
        private System.Windows.Forms.TextBox txtUserAdvice;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox txtInerExceptionMessage;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox txtExceptionMessage;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.BindingSource requestFileBindingSource;
        private System.Windows.Forms.Label lblMessageType;
        private System.Windows.Forms.Label lblLocations;
        private Button btnSend;
        private GroupBox groupBox10;
        private RichTextBox rtbElsErrors;
        private Button btnSaveDoc;
        private Button btnViewDoc;
        private ListBox lbDoc;
        private Button btnCancel;
        private DataGridView gridRequests;
        private DataGridViewCheckBoxColumn IsSelected;
        private DataGridViewTextBoxColumn datagridcoloum1;
        private DataGridViewTextBoxColumn Status;
        private DataGridViewTextBoxColumn FormName;
        private Label lblListHeader;
        private CheckBox cbValidateViaPrelodge;
        private Button btnViewResponse;

        #endregion

        #region Main Service Calls

        /// <summary>
        /// Constructor
        /// </summary>
        public SBRLodgmentForm()
        {
            InitializeComponent();
            // Turns off the framework's check that throws when a control is touched from a non-UI
            // thread. BeginSendRequest reads cbValidateViaPrelodge.Checked on the worker thread.
            CheckForIllegalCrossThreadCalls = false;

            // Passed to every CreateMappingFile call. It stays empty unless the caller sets it
            // before sending.
            TaxonomyDir = string.Empty;

            _requestList = new List<RequestFile>();

            // Completion handlers run back on the UI thread, because every RunWorkerAsync call
            // here comes from UI event handlers. That lets them touch controls and start the next
            // run.
            _elsWorker = new BackgroundWorker();
            _elsWorker.DoWork += ElsBeginSendRequest;
            _elsWorker.RunWorkerCompleted += ElsEndSendRequest;

            _worker = new BackgroundWorker();
            _worker.DoWork += BeginSendRequest;
            _worker.RunWorkerCompleted += EndSendRequest;

            _initWorker = new BackgroundWorker();
            _initWorker.DoWork += InitDataInBackground;
            _initWorker.RunWorkerCompleted += InitDataInBackgroundDone;

            Common.Logger.Log.Debug("SBR Lodge");
        }

        /// <summary>
        /// Only logs. Nothing waits on this event; CheckInitThread watches _initWorker.IsBusy
        /// instead.
        /// </summary>
        private void InitDataInBackgroundDone(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                Common.Logger.Log.Info("InitDataInBackgroundDone called.");
            }));
        }

        /// <summary>
        /// Runs on a pool thread. Invoke blocks here until the UI thread has written the log line,
        /// so a UI thread stuck in a modal dialog delays the helper setup below until the dialog
        /// pumps messages.
        /// </summary>
        private void InitDataInBackground(object sender, DoWorkEventArgs e)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                Common.Logger.Log.Info("InitDataInBackground called.");
            }));

            // Builds the helper off the UI thread so the credential and setting lookups do not
            // hold up the window.
            InitSbr2LodgementHelper();
        }

        /// <summary>
        /// Creates a new helper and gives it the single-send profile, the gateway flag, the key
        /// file, certificate alias, pass phrase and assembly path, then initialises it. Any failure
        /// is only logged. The helper object stays assigned but may be only partly filled, which is
        /// why the send paths refill credentials when AuskeyLocation is empty.
        /// </summary>
        private void InitSbr2LodgementHelper()
        {
            // Assigned before the try block, so sbr2LodgementHelper is non-null even when a
            // setting lookup below throws.
            sbr2LodgementHelper = new Sbr2LodgementHelper(AssistantHandle, AssemblyPath, true, this);
            try
            {
                // SingleSync profile for the default case. BeginSendRequest computes the profile
                // again for each request, because CHTWTHHLD uses Batch.
                sbr2LodgementHelper.ProfileName = _utility.GetLodgementProfileName(Sbr2LodgementHelper.PackageMessageType.SingleSync, false);
                sbr2LodgementHelper.IsTest = _utility.IsTestGateway;
                sbr2LodgementHelper.AuskeyLocation = _utility.GetAusKeyFile();
                sbr2LodgementHelper.CertificateAlias = _utility.GetCertificateAlias("");
                sbr2LodgementHelper.AusKeyPassPhrase = _utility.GetPassword();
                sbr2LodgementHelper.AssemblyPath = AssemblyPath;

                sbr2LodgementHelper.Initialize(false);
            }
            catch (Exception ex)
            {
                Common.Logger.Log.Error("error in InitSbr2LodgementHelper", ex);
            }
        }

        /// <summary>
        /// Handle of the host program. It is handed to every helper, dialog and LodgeServiceUtils
        /// instance created here.
        /// </summary>
        public string AssistantHandle
        {
            get;
            set;
        }

        public string TaxonomyDir { get; set; }

        public string AssemblyPath { get; set; }

        /// <summary>
        /// True while loading or sending. It is cleared when SendRequest finds nothing left, when
        /// the user cancels or declines, and when a send handler fails.
        /// </summary>
        public bool IsBusy { get; set; }

        /// <summary>
        /// Starts a fresh file list, asks for credentials again, and closes the window if the
        /// dialog is not confirmed. Otherwise it rescans the folder. The grid only changes once
        /// ReadEls reaches BindList.
        /// </summary>
        public void Reload()
        {
            _requestList = new List<RequestFile>();
            MessageForm messageForm = new MessageForm(AssistantHandle, AssemblyPath);
            messageForm.LoadCredential();
            if (messageForm.ShowDialog() != DialogResult.OK)
            {
                Close();
                return;
            }
            ReadEls();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Order matters: utils first, then the background helper build, the ABN check, the
        /// test-gateway caption, and the credential dialog, and only then the folder scan. Any
        /// early close still passes through the finally block, which clears IsBusy.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            IsBusy = true;

            // Needed by the init worker (InitSbr2LodgementHelper), before the credential dialog
            // and ReadEls; later sends and every SendMessageToAssistant call use it.
            _utility = new LodgeServiceUtils(AssistantHandle, AssemblyPath);

            _initWorker.RunWorkerAsync();

            try
            {
                // When the key's ABN check fails, the window is hidden so that only the error box
                // shows, and it closes once that box is dismissed. No scan happens.
                if (!SBRClient.ABNValidator.CheckAusKeyABN(""))
                {
                    Hide();
                    var result = MessageBox.Show("ABN does not match the AUSkey.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (result == DialogResult.OK || result == DialogResult.Cancel)
                    {
                        Close();
                    }
                    return;
                }

                // Adds a marker to the caption when sends go to the test gateway, for example "PLS
                // lodgment (TEST GATEWAY)".
                if (_utility.IsTestGateway)
                {
                    Text += " (TEST GATEWAY)";
                }

                var messageForm = new MessageForm(AssistantHandle, AssemblyPath);
                messageForm.LoadCredential();
                // Cancelling the credential dialog closes the lodgment window without scanning for
                // files.
                if (messageForm.ShowDialog() != DialogResult.OK)
                {
                    Close();
                    return;
                }

                HideReport();
                ReadEls();
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void ReadEls()
        {
            // Folder where the host leaves the request files. ElsBeginSendRequest also builds its
            // batch subfolders and zips here.
            var path = Path.GetTempPath() + "\\AssistantTempDir";
            // Skips the ELSTOSBR-REQUEST header file, which the send paths read separately, and
            // any .zip batch archives. The query is lazy, so every Any, Count and FirstOrDefault
            // below lists the directory again.
            var files = Directory.EnumerateFiles(path, "*.*", SearchOption.TopDirectoryOnly).Where(s => !s.Contains("ELSTOSBR-REQUEST") && !s.EndsWith(".zip"));
            var mapping = new SBRMapping.MappingHelper();
            // With no files there is nothing to lodge: the header says so and Lodge is disabled.
            if (!files.Any())
            {
                lblListHeader.Text = @"No forms are prepared for lodgment.";
                btnSend.Enabled = false;
                return;
            }

            foreach (var fileName in files)
            {
                var file = new FileInfo(fileName);
                var documentType = string.Empty;
                // Only a file named exactly PREFILL-REQUEST (ignoring case) becomes a "List"
                // request. Every other file gets an empty document type.
                if (file.Name.ToUpper() == "PREFILL-REQUEST")
                {
                    documentType = "List";
                }

                var request = new RequestFile(file, documentType);
                _requestList.Add(request);
            }

            // Worked example: one file gives "1 file is prepared for lodgment", and three give "3
            // files are prepared for lodgment".
            lblListHeader.Text = files.Count() + " file" + (files.Count() > 1 ? "s are" : " is") + " prepared for lodgment";

            // A lone prefill file is not lodged through the grid. MessageForm sends the list
            // request, and if FormList was filled, ListForm lets the user pick from it. Returning
            // here leaves the grid unbound.
            if (files.Count() == 1 && files.FirstOrDefault().Contains("PREFILL-REQUEST"))
            {
                // The prefill request is the only entry just added, so FirstOrDefault hands that
                // file to the dialog.
                var mF = new MessageForm(AssistantHandle, AssemblyPath) { ReqFile = _requestList.FirstOrDefault() };

                mF.SendListRequest();
                if (mF.ShowDialog(this) != DialogResult.OK)
                {
                    Close();
                }

                if (FormList != null && FormList.Count > 0)
                {
                    var fm = new SBRClient.ListForm(AssistantHandle, AssemblyPath);

                    if (!string.IsNullOrEmpty(ListCapiton))
                    {
                        fm.Text = ListCapiton;
                    }

                    fm.formList = FormList;
                    fm.ReqFile = ReqFile;

                    // Tests open ListForm without blocking and drive the selection through
                    // TestSelectedRequest.
                    if (!UnitTesting)
                    {
                        fm.ShowDialog();
                    }
                    else
                    {
                        fm.Show();
                        fm.TestSelectedRequest();
                    }
                }

                return;
            }

            // Normal case: show every file in the grid, sorted by name.
            BindList();
        }

        /// <summary>
        /// Sorts by file name and rebinds. Setting DataSource again makes the grid rebuild its
        /// rows, which is how status changes become visible. SendRequest also relies on this order
        /// to pick files.
        /// </summary>
        private void BindList()
        {
            _requestList = _requestList.OrderBy(f => f.FileName).ToList();
            gridRequests.DataSource = _requestList;
        }

        private void gridRequests_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for a header click, which has no request behind it.
            if (e.RowIndex < 0)
            {
                return;
            }

            if (e.ColumnIndex == 0)
            {
                HideReport();
            }
        }

        #endregion

        #region BackgroundWorker Event Handlers

        /// <summary>
        /// Send request based on request file data.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs" /> instance containing the event data.</param>
        private void BeginSendRequest(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread for one current-year file. It maps the file into request
            // instances, then either lodges through GetVLodgeSbrCore (SBRCore) or through the
            // helper, optionally with a pre-lodge pass first. Results and errors are stored on the
            // RequestFile itself, and the finally block always returns it as e.Result.
            Common.Logger.Log.Debug("In BeginSendRequest");
            IsBusy = true;

            // Stored in the shared field so that EndSendRequest can still find the file if this
            // method throws before the try block.
            ReqFile = (RequestFile)e.Argument;
            var eData = ReqFile.ToString();
            if (elsMapping == null)
            {
                elsMapping = new Mapping("");
            }
            var forcePeriodStartAndEnd = false;
            var dontUseXWand = false;

            // Starts as Prelodge or Lodge from the checkbox and is passed by ref, so
            // CreateMappingFile may replace it. Any non-empty value left afterwards becomes the
            // helper's RequestType.
            var documentType = cbValidateViaPrelodge.Checked ? "Prelodge" : "Lodge";

            // This call sits outside the try block. An exception here is not turned into
            // ReqFile.Error; it arrives in EndSendRequest as e.Error, which marks the file there.
            var requestList = elsMapping.CreateMappingFile(eData, ReqFile, ref documentType, forcePeriodStartAndEnd, dontUseXWand, TaxonomyDir, true);
            // Only the first mapped request decides the form type. An empty list gives an empty
            // form type and a null sub-form type.
            var formRequest = requestList.FirstOrDefault();
            var formType = formRequest != null ? formRequest.formType : string.Empty;
            try
            {
                // Mapping validation errors become an SbrMappingException. No catch below names
                // that type, so the general handler records the generic failure text, and the
                // validation lines only reach the log through the exception.
                if (elsMapping.sbrValidationErrors.Any())
                {
                    throw new SbrMappingException(GetExceptionErrorFromSbrValidationErrors(elsMapping.sbrValidationErrors));
                }

                // SendRequest sets SBRCore for BA and IA files. That path sends through
                // RequesterHelper and writes the Response itself, and its return value is not used
                // here.
                if (ReqFile.LodgmentType == "SBRCore")
                {
                    Common.Logger.Log.Debug("LodgmentType = SBRCore");
                    GetVLodgeSbrCore(requestList, formType, ReqFile, elsMapping, eData, dontUseXWand);                                        
                    Common.Logger.Log.Debug("End of LodgmentType = SBRCore");
                }
                else
                {
                    var mapHelper = new SBRMapping.MappingHelper();

                    // The header file beside the requests supplies the AAE value, which is used as
                    // the tax agent number for this send.
                    var data = mapHelper.ReadElsFile(Path.GetTempPath() + "\\AssistantTempDir\\" + "ELSTOSBR-REQUEST");
                    var TaxAgentNumber = mapHelper.MappingHelperService.GetValueFromElsList(data, "AAE");

                    var packageMessageType = Sbr2LodgementHelper.PackageMessageType.SingleSync;
                    // CHTWTHHLD forms go as a Batch message with the Batch profile. Every other
                    // form type uses SingleSync.
                    if (formType == "CHTWTHHLD")
                    {
                        packageMessageType = Sbr2LodgementHelper.PackageMessageType.Batch;
                    }

                    var isTestGateway = _utility.IsTestGateway;
                    var profileName = _utility.GetLodgementProfileName(packageMessageType, false);

                    // Normally already built by the init worker, since btnSend_Click calls
                    // CheckInitThread first. This covers the case where it was never created.
                    if (sbr2LodgementHelper == null)
                    {
                        sbr2LodgementHelper = new Sbr2LodgementHelper(AssistantHandle, AssemblyPath, true, this);
                    }
                    // Credentials are fetched only when the key location is missing, for example
                    // when initialisation failed before setting it. Otherwise the values already
                    // loaded are reused.
                    if (string.IsNullOrEmpty(sbr2LodgementHelper.AuskeyLocation))
                    {
                        sbr2LodgementHelper.AuskeyLocation = _utility.GetAusKeyFile();
                        sbr2LodgementHelper.CertificateAlias = _utility.GetCertificateAlias("");
                        sbr2LodgementHelper.AusKeyPassPhrase = _utility.GetPassword();
                    }

                    sbr2LodgementHelper.TaxAgentNumber = TaxAgentNumber;
                    sbr2LodgementHelper.RequestFiles = requestList;
                    sbr2LodgementHelper.FormType = formType;
                    sbr2LodgementHelper.SubFormType = formRequest != null ? formRequest.subFormType : null;
                    // Example: checkbox off gives "Lodge". If CreateMappingFile changed
                    // documentType to another non-empty value, the next statement replaces "Lodge"
                    // with that value.
                    sbr2LodgementHelper.RequestType = cbValidateViaPrelodge.Checked ? "Prelodge" : "Lodge";

                    if (!String.IsNullOrEmpty(documentType))
                    {
                        sbr2LodgementHelper.RequestType = documentType;
                    }

                    sbr2LodgementHelper.Year = ReqFile.Year.ToString();
                    sbr2LodgementHelper.IsSchedule = "";
                    sbr2LodgementHelper.IsTest = isTestGateway;
                    sbr2LodgementHelper.ElsApprovalNumber = "";
                    sbr2LodgementHelper.ProfileName = profileName;
                    sbr2LodgementHelper.MessageType = packageMessageType;
                    sbr2LodgementHelper.AssemblyPath = AssemblyPath;

                    // Sends the mapped instances with the settings above and returns the gateway
                    // response, or null.
                    SBRLibrary.ResponseModel response = sbr2LodgementHelper.ClaimRequest();                    

                    // Pre-lodge mode: the first response comes from the pre-lodge call. Only when
                    // it is non-null and ReqFile.Error is still empty does the file get remapped
                    // as Lodge and sent again. Otherwise Response keeps the pre-lodge answer, or
                    // stays unset when it was null.
                    if (cbValidateViaPrelodge.Checked)
                    {
                        if (response != null)
                        {   
                            ReqFile.Response = response;

                            if (string.IsNullOrEmpty(ReqFile.Error))
                            {                                
                                var requestType = "Lodge";
                                // requestType is a fresh variable because CreateMappingFile may change
                                // it by ref; documentType keeps the first call's value.
                                requestList = elsMapping.CreateMappingFile(eData, ReqFile, ref requestType, forcePeriodStartAndEnd, dontUseXWand, TaxonomyDir);

                                if (elsMapping.sbrValidationErrors.Any())
                                {
                                    throw new SbrMappingException(GetExceptionErrorFromSbrValidationErrors(elsMapping.sbrValidationErrors));
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(sbr2LodgementHelper.AuskeyLocation))
                                    {
                                        sbr2LodgementHelper.AuskeyLocation = _utility.GetAusKeyFile();
                                        sbr2LodgementHelper.CertificateAlias = _utility.GetCertificateAlias("");
                                        sbr2LodgementHelper.AusKeyPassPhrase = _utility.GetPassword();
                                    }

                                    sbr2LodgementHelper.TaxAgentNumber = TaxAgentNumber;
                                    sbr2LodgementHelper.RequestFiles = requestList;
                                    sbr2LodgementHelper.FormType = formType;
                                    sbr2LodgementHelper.SubFormType = formRequest != null ? formRequest.subFormType : null;
                                    sbr2LodgementHelper.RequestType = "Lodge";
                                    // The second send clears Year and keeps the profile chosen for
                                    // the pre-lodge call, copying it into ElsApprovalNumber as
                                    // well.
                                    sbr2LodgementHelper.Year = "";
                                    sbr2LodgementHelper.IsSchedule = "";
                                    sbr2LodgementHelper.IsTest = isTestGateway;
                                    sbr2LodgementHelper.ElsApprovalNumber = sbr2LodgementHelper.ProfileName;
                                    sbr2LodgementHelper.ProfileName = sbr2LodgementHelper.ProfileName;
                                    sbr2LodgementHelper.MessageType = packageMessageType;
                                    sbr2LodgementHelper.AssemblyPath = AssemblyPath;

                                    // The lodge response replaces the pre-lodge response on the
                                    // file, so status and host message reflect the actual
                                    // lodgment.
                                    ReqFile.Response = sbr2LodgementHelper.ClaimRequest();
                                    e.Result = ReqFile;
                                }
                            }                            
                        }
                    }
                    else
                    {
                        // Without pre-lodge, the single response is the final one.
                        ReqFile.Response = response;
                        e.Result = ReqFile;
                    }
                }
                    
            }
            catch (IBM_AS4Client.AS4ClientTooBigDataException ex)
            {
                // IsError makes EndSendRequest show "Error" for this file and send the host (0, 0)
                // instead of a report id.
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientExistsException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientEbMSException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientClosedException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientTooManyProfilesException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientIllegalRequestException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (IBM_AS4Client.AS4ClientRuntimeException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (SBRLibrary.ABNMismatchException ex)
            {
                // ABN mismatch gets its own message, matching the check done at load.
                ReqFile.IsError = true;
                ReqFile.Error = "ABN does not match the AUSkey.";
                Common.Logger.Log.Error(ReqFile.Error, ex);
                ReqFile.Exception = ex;
            }
            catch (SBRLibrary.ConnectionException ex)
            {
                ReqFile.IsError = true;
                ReqFile.Error = "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.";
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                ReqFile.Exception = ex;
            }
            catch (Exception ex)
            {
                // Anything else, including the SbrMappingException thrown for validation errors,
                // ends up with the generic failure text.
                ReqFile.IsError = true;
                ReqFile.Error = "Lodgment failure. Please contact Software Assistant Support.";
                Common.Logger.Log.Error("Lodgment failure. Please contact Software Assistant Support.", ex);
                ReqFile.Exception = ex;
            }
            finally
            {
                // The file is returned even after a caught error, so EndSendRequest reads IsError,
                // Error and Exception from it rather than from e.Error.
                e.Result = ReqFile;

            }
        }

        /// <summary>
        /// Joins one line per validation error, using the detailed description unless it is null
        /// and the short one otherwise. An empty list gives an empty string.
        /// </summary>
        private string GetExceptionErrorFromSbrValidationErrors(List<SBRLibrary.ValidationError> sbrValidationErrors)
        {
            var builder = new StringBuilder();
            foreach (var validationError in sbrValidationErrors)
            {
                if (validationError.ParameterisedDetailedDescription != null)
                {
                    builder.AppendLine(validationError.ParameterisedDetailedDescription);
                }
                else
                {
                    builder.AppendLine(validationError.ParameterisedShortDescription);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// SBRCore path. With pre-lodge on, it lodges only after a pre-lodge answer of Information
        /// or Warning and returns true when it stopped early; without pre-lodge it lodges at once
        /// and returns false. Credentials come straight from _utility on each call, not from the
        /// helper.
        /// </summary>
        private bool GetVLodgeSbrCore(List<SBRLibrary.RequestFileHelper> requestList, string formType, RequestFile reqFile, Mapping elsMapping, string eData, bool dontUseXWand)
        {
            if (cbValidateViaPrelodge.Checked)
            {
                Common.Logger.Log.Debug("Before send request for LodgeSbrCore");
                SBRLibrary.ResponseModel preResponse = new SBRLibrary.RequesterHelper(true, this).SendRequest(_utility.GetAusKeyFile(), _utility.GetABN(),
                                                                    _utility.GetPassword(), requestList, formType,
                                                                    "Prelodge",
                                                                    _utility.IsTestGateway);
                if (preResponse != null)
                {
                    reqFile.Response = preResponse;
                    // Example: "Warning" remaps the file as Lodge and continues. "Error", or any
                    // other severity, keeps the pre-lodge response and sends nothing more.
                    if (reqFile.Response.MaximumSeverityCode == "Information" ||
                        reqFile.Response.MaximumSeverityCode == "Warning")
                    {
                        var forcePeriodStartAndEnd = false;
                        var requestType = "Lodge";
                        // A fresh local passed by ref, so whatever CreateMappingFile writes back
                        // does not affect anything outside this block.
                        requestList = elsMapping.CreateMappingFile(eData, reqFile, ref requestType, forcePeriodStartAndEnd,
                            dontUseXWand, TaxonomyDir);
                        if (elsMapping.sbrValidationErrors.Any())
                        {
                            throw new SbrMappingException(GetExceptionErrorFromSbrValidationErrors(elsMapping.sbrValidationErrors));
                        }
                    }
                    else
                    {
                        // A null list is the signal, checked below, that no lodge call should
                        // follow.
                        requestList = null;
                    }
                }
                else
                {
                    requestList = null;
                }
            }

            if (requestList == null)
            {
                return true;
            }

            SBRLibrary.ResponseModel response = new SBRLibrary.RequesterHelper(true, this).SendRequest(_utility.GetAusKeyFile(), _utility.GetABN(),
                                                                            _utility.GetPassword(), requestList, formType,
                                                                            "Lodge",
                                                                            _utility.IsTestGateway);
            // The lodge response overwrites the pre-lodge one on the file.
            reqFile.Response = response;

            return false;
        }

        /// <summary>
        /// Ens up one single request and update the file status.<br/>
        /// Send next request if there's any unsubmitted request.
        /// </summary>
        /// <param name="e">Error</param>
        private void EndSendRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after each current-year send. It matches the result to the
            // grid entry, derives its status, tells the host, refreshes the grid, opens the report
            // once every file has an answer, and then starts the next send.
            Common.Logger.Log.Debug("EndSendRequest");
            RequestFile resReqFile = null;
            try
            {
                // BeginSendRequest catches its own failures, so e.Error is only set when something
                // escaped it, such as the mapping call placed before its try block.
                if (e.Error == null)
                {
                    resReqFile = (RequestFile)e.Result;
                }
                else
                {
                    resReqFile = ReqFile;
                    resReqFile.IsError = true;
                    resReqFile.Error = e.Error.Message;

                    Common.Logger.Log.Error("EndSendRequest", e.Error);

                    ReqFile.Exception = e.Error;
                }

                // Matched by ID against the current list. A null result yields a throwaway entry
                // flagged IsError, which sends the host (0, 0) without touching any row.
                var reqFile = resReqFile != null ? _requestList.FirstOrDefault(r => r.ID == resReqFile.ID) : new RequestFile() { IsError = true };

                var requestList = _requestList.ToList();
                // Evaluated before this file's status is set, over all files including prior-year
                // ones. Example: with two current-year files, after the first reply the second has
                // neither Response nor Exception, so this is false; after the second reply it
                // becomes true.
                var isCompleted = requestList.All(f => f.Response != null || f.Exception != null);

                if (reqFile != null && !reqFile.IsError)
                {
                    // Example mappings: "Error" or "Exception" becomes "Rejected"; "Information"
                    // or "Warning" becomes "Accepted"; any other severity text is shown unchanged.
                    // With no response the status stays empty.
                    reqFile.Status = "";

                    if (resReqFile != null && resReqFile.Response != null)
                    {
                        reqFile.Status = reqFile.Response.MaximumSeverityCode;
                        if (reqFile.Status == "Error" || reqFile.Status == "Exception")
                            reqFile.Status = "Rejected";
                        else if (reqFile.Status == "Information" || reqFile.Status == "Warning")
                            reqFile.Status = "Accepted";

                        // The host is told about the result only when a severity came back.
                        // PostMessageToAssistant skips pre-lodge requests itself.
                        if (!string.IsNullOrEmpty(resReqFile.Response.MaximumSeverityCode))
                        {
                            Common.Logger.Log.Debug("PostMessageToAssistant");
                            PostMessageToAssistant(reqFile);
                        }
                    }
                }
                else
                {
                    // Failed sends show "Error", and the host gets (0, 0) instead of a report id.
                    if (reqFile != null) reqFile.Status = "Error";
                    _utility.SendMessageToAssistant(0, 0);
                }

                Invoke((MethodInvoker)(() =>
                {
                    BindList();
                    // Once every file has an answer, the controls come back and the report opens
                    // with a null sender, which selects all files and adds the summary block.
                    if (isCompleted)
                    {
                        cbValidateViaPrelodge.Enabled = true;
                        btnViewResponse.Enabled = true;
                        btnCancel.Enabled = true;
                        if (!UnitTesting)
                        {
                            btnViewResponse_Click(null, null);
                        }
                    }
                }));

                // Starts the next unsent current-year file. When none is left, SendRequest clears
                // IsBusy. Lodge itself stays disabled after a run.
                Invoke((MethodInvoker)(SendRequest));
            }
            catch (Exception ex)
            {
                Common.Logger.Log.Error("EndSendRequest", ex);
                IsBusy = false;
                throw;
            }
        }

        /// <summary>
        /// Tells the host about one lodgment outcome. Most files get a report written under DataDir
        /// and (0, report id) sent. Prior-year files instead send their receipt identifier split
        /// into two numbers, falling back to the id when no 13-character receipt came back.
        /// </summary>
        private void PostMessageToAssistant(RequestFile reqFile)
        {
            // Pre-lodge results are not reported to the host, and neither are files without a
            // response.
            if (reqFile.RequestType == "Prelodge")
            {
                return;
            }
            
            if (reqFile.Response == null)
            {
                return;
            }

            // Numeric id built from the current time, month to second so that it fits an int. It
            // is used as the report file suffix and as the value sent to the host.
            var reportId = int.Parse(DateTime.Now.ToString("MMddHHmmss"));
            // Every lodgment type except PriorYear writes a report and sends its id. Worked
            // number: the latest possible id, from 31 December 23:59:59, is 1231235959, which is
            // still below int.MaxValue (2147483647), so the parse cannot overflow.
            if (reqFile.LodgmentType != "PriorYear")
            {
                var message = ResponseReportBuilder.BuildResponseReport(reqFile, true);

                // Without a DataDir registry value no report file is written, but the host is
                // still sent the id.
                var dataDir = Common.CommonUtils.GetRegistryKeyValue("DataDir");

                if (!String.IsNullOrEmpty(dataDir))
                {
                    // Ensures exactly one separator before the "_ELS" folder name, whether or not
                    // the registry value ends with a backslash.
                    dataDir = dataDir.EndsWith("\\") ? dataDir : dataDir + "\\";
                    dataDir = dataDir + "_ELS";
                    Common.Logger.Log.Debug("path " + dataDir);

                    // Single sends answered within the same second would share the id and
                    // overwrite each other's report, so the next free id is taken.
                    while (File.Exists(dataDir + "\\" + "VALID_" + reportId))
                    {
                        // Example: if VALID_703140509 exists, the next try is VALID_703140510, and
                        // so on until a free name is found.
                        reportId++;
                    }
                    var reportPath = dataDir + "\\" + "VALID_" + reportId;
                    Common.Logger.Log.Debug("file " + reportPath);

                    // StreamWriter creates or overwrites the file but not the folder. A missing
                    // _ELS folder throws, and that exception surfaces through EndSendRequest's
                    // catch.
                    using (var writer = new System.IO.StreamWriter(reportPath))
                    {
                        writer.Write(message);
                    }
                }

                Common.Logger.Log.Debug("fileName1 " + reportId);
                _utility.SendMessageToAssistant(0, reportId);
            }
            else
            {
                // Prior-year files never get a report file here. The host receives the receipt or
                // the time-based id.
                if (!String.IsNullOrEmpty(reqFile.Response.ReceiptIdentifier))
                {
                    string wParamText;
                    string lParamText;
                    // Worked example: receipt "1234567890123" gives wParam 123456 from its first
                    // six characters and lParam 7890123 from the last seven. A part that is not
                    // numeric makes Convert.ToInt32 throw FormatException.
                    if (reqFile.Response.ReceiptIdentifier.Length == 13)
                    {
                        lParamText = reqFile.Response.ReceiptIdentifier.Substring(6, 7);
                        wParamText = reqFile.Response.ReceiptIdentifier.Substring(0, 6);
                    }
                    else
                    {
                        // A receipt of any other length sends (0, report id), as the
                        // non-prior-year path does.
                        lParamText = reportId.ToString();
                        wParamText = "0";
                    }

                    _utility.SendMessageToAssistant(Convert.ToInt32(wParamText), Convert.ToInt32(lParamText));
                }
                else
                {
                    _utility.SendMessageToAssistant(0, reportId);
                    Common.Logger.Log.Debug("fileName2 " + reportId);
                }
            }        
        }

        /// <summary>
        /// Shows the selected message item's severity, descriptions and locations. When nothing is
        /// selected the labels keep their previous text.
        /// </summary>
        private void PopulateMessageItem()
        {
            if (cboMessageItem.SelectedItem != null)
            {
                SBRLibrary.ResponseModel.MessageItem item = (SBRLibrary.ResponseModel.MessageItem)cboMessageItem.SelectedItem;

                lblSeverity.Text = item.MessageEventItemSeverityCode;
                lblShortDescription.Text = item.MessageEventItemShortDescription;
                lblDetailedDescription.Text = item.MessageEventItemDetailedDescription;
                lblLocations.Text = item.Locations;
            }
        }

        private void cboMessageItem_SelectedIndexChanged(object sender, EventArgs e)
        {
            PopulateMessageItem();
        }

        /// <summary>
        /// Commits a checkbox edit immediately, so IsSelected on the bound RequestFile changes on
        /// the click rather than when the cell loses focus.
        /// </summary>
        private void gridRequests_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {

            if (gridRequests.CurrentCell is DataGridViewCheckBoxCell)
            {
                gridRequests.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Starts a lodgment run. It resets every file, asks before re-lodging, splits files into
        /// current-year and prior-year groups, and disables the controls. It then starts either the
        /// prior-year batch (with current-year files following it) or the current-year chain
        /// directly.
        /// </summary>
        private void btnSend_Click(object sender, EventArgs e)
        {
            IsBusy = true;
            try
            {
                // Runs Initialize on every file first, so the re-lodge check below reads statuses
                // as they are after that reset.
                ResetAllStatus();
                var hasSubmitted =
                    _requestList.Exists(f => f.Status == "Accepted" || f.Status == "Warning");
                // Answering Yes clears the flag and lodges again. Answering No leaves hasSubmitted
                // true, and the final else below sends nothing.
                if (hasSubmitted && MessageBox.Show("This return has already been lodged with ATO and received a response. Do you want to re-lodge?", "Information ", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    hasSubmitted = false;
                }
                if (!hasSubmitted)
                {
                    // Tells the host that a run is starting before any request goes out.
                    _utility.SendMessageToAssistant(0, 1);
                    // BA and IA files always go individually, as does any file isPriorYear
                    // rejects. Every remaining file joins the prior-year batch, because Except
                    // takes them from the full list.
                    IList<RequestFile> requestToSubmit = _requestList.Where(f => f.FormType == "BA" || f.FormType == "IA" || !ResponseReportBuilder.isPriorYear(f.FormType, f.Year)).ToList();
                    IList<RequestFile> requestToSubmitElsFiles = _requestList.Except(requestToSubmit).ToList();

                    cbValidateViaPrelodge.Enabled = false;
                    btnViewResponse.Enabled = false;
                    btnSend.Enabled = false;
                    btnCancel.Enabled = false;

                    // When prior-year files exist, the batch goes first. The current-year files
                    // are not started here; ElsEndSendRequest calls SendRequest afterward, which
                    // picks up those not yet marked IsSubmit.
                    if (requestToSubmitElsFiles.Any())
                    {
                        // A null sender, meaning a call from code, skips the warning dialog and
                        // sends straight away.
                        if (sender == null || MessageBox.Show("Lodgment might take several minutes, do not close the screen until it’s finished.", @"Information ", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                        {
                            // The batch uses sbr2LodgementHelper, so sending waits until the init
                            // worker has finished building it.
                            CheckInitThread();

                            foreach (var file in requestToSubmitElsFiles)
                            {
                                file.Status = "Sending request ...";
                            }

                            gridRequests.Refresh();
                            _elsWorker.RunWorkerAsync(requestToSubmitElsFiles);
                        }
                        else
                        {
                            // Cancelled: the buttons come back (View Response when a file has a
                            // response), the files stay unsent and the window is no longer busy.
                            btnSend.Enabled = true;
                            btnCancel.Enabled = true;
                            cbValidateViaPrelodge.Enabled = true;
                            btnViewResponse.Enabled = _requestList.Any(f => f.Response != null);
                            IsBusy = false;
                        }
                    }
                        
                    else if (!requestToSubmit.Any() && !requestToSubmitElsFiles.Any())
                    {
                        _utility.SendMessageToAssistant(0, 0);
                        cbValidateViaPrelodge.Enabled = true;
                        IsBusy = false;
                        MessageBox.Show(@"No files selected", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else if (requestToSubmit.Any())
                    {
                        CheckInitThread();
                        // Clearing IsSubmit makes each current-year file eligible for SendRequest,
                        // which marks them one at a time as it sends them.
                        foreach (var file in requestToSubmit)
                        {
                            file.IsSubmit = false;
                        }
                        SendRequest();
                    }
                }
                else
                {
                    // Re-lodging declined: nothing is sent.
                    IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                // Logged, IsBusy cleared, and rethrown to the UI thread's exception handling.
                Common.Logger.Log.Error("btnSend_Click", ex);
                IsBusy = false;
                throw;
            }
        }

        /// <summary>
        /// Blocks the send until the init worker is done, while keeping the window responsive. Rows
        /// show the initialising text, the loop sleeps 500 ms and pumps messages, and every row
        /// becomes "Signed" afterwards. Other events, clicks included, can run inside the loop, and
        /// closing the window ends the wait early.
        /// </summary>
        private void CheckInitThread()
        {
            if (_initWorker.IsBusy)
            {
                foreach (var request in _requestList)
                {
                    request.Status = initializingText;
                }
                gridRequests.Refresh();
                while (_initWorker.IsBusy && !_formClosed)
                {
                    Thread.Sleep(500);
                    Application.DoEvents();
                }
                foreach (var request in _requestList)
                {
                    request.Status = "Signed";
                }
                gridRequests.Refresh();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Runs Initialize on each file before a new run. Whatever Initialize clears decides what
        /// the re-lodge check in btnSend_Click sees.
        /// </summary>
        private void ResetAllStatus()
        {
            foreach (var request in _requestList)
            {
                request.Initialize();
            }
        }

        /// <summary>
        /// Send next request.
        /// </summary>
        private void SendRequest()
        {
            // Picks the first file in list order that is current-year (BA, IA or not prior-year)
            // and not yet sent. BindList keeps that order sorted by file name.
            var request = _requestList.Where(f => (f.FormType == "BA" || f.FormType == "IA" || !ResponseReportBuilder.isPriorYear(f.FormType, f.Year)) && !f.IsSubmit).FirstOrDefault();
            if (request != null)
            {
                // BA and IA go through the SBRCore path in BeginSendRequest; every other
                // current-year file uses Ebms3.
                if (request.FormType == "BA" || request.FormType == "IA") { request.LodgmentType = "SBRCore"; } else { request.LodgmentType = "Ebms3"; }
                request.Status = "Sending request ...";
                // Marked before the worker starts, so the next SendRequest call skips this file
                // even while it is still in flight.
                request.IsSubmit = true;

                _worker.RunWorkerAsync(request);
                BindList();
            }
            else
            {
                BindList();
                // No unsent current-year file is left, so the run is over and the window is no
                // longer busy.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves the document to a new GUID-named .xml file in the temp folder and opens it with
        /// the shell's default program. Nothing happens while there is no document or the list is
        /// empty.
        /// </summary>
        private void btnViewDoc_Click(object sender, EventArgs e)
        {
            if (_doc == null || lbDoc.Items.Count <= 0)
            {
                return;
            }

            var fileName = Path.GetTempPath() + Guid.NewGuid() + ".xml";
            _doc.Save(fileName);

            System.Diagnostics.Process.Start(fileName);
        }

        /// <summary>
        /// Lets the user choose where to write the document, defaulting to XbrlInstance.xml.
        /// </summary>
        private void btnSaveDoc_Click(object sender, EventArgs e)
        {
            var sd = new SaveFileDialog
            {
                FileName = "XbrlInstance.xml",
                DefaultExt = ".xml",
                Filter = @"Xbrl instance (.xml)|*.xml"
            };
            if (sd.ShowDialog() == DialogResult.OK)
            {
                _doc.Save(sd.FileName);
            }
        }

        #endregion

        private void HideReport()
        {

        }

        /// <summary>
        /// The base call raises FormClosing for any subscribers first; the lodgment-in-progress
        /// check then decides whether to cancel.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {

            base.OnFormClosing(e);

            // btnCancel is disabled for the whole send, so its state marks a lodgment in progress,
            // and closing is refused until it is enabled again. UnitTesting skips the check. Mono
            // disables the whole form under a modal dialog, which tells nothing of a send.
            if (Enabled & !btnCancel.Enabled & !UnitTesting)
            {
                MessageBox.Show(@"Form will not close until Lodgment process has completed.", @"Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Every file in a batch shares one outcome, so a single failure marks all of them with the
        /// same message and exception.
        /// </summary>
        private void SetEachRequestElsError(List<RequestFile> elsFiles, Exception e, string errorMessage)
        {
            foreach (var requestFile in elsFiles)
            {
                requestFile.IsError = true;
                requestFile.Error = errorMessage;
                requestFile.Exception = e;
            }
        }

        /// <summary>
        /// Send ELS request.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs" /> instance containing the event data.</param>
        private void ElsBeginSendRequest(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread. It copies every prior-year file into a new timestamped
            // subfolder and adds a TXID header built from ELSTOSBR-REQUEST values. It then zips
            // the folder and sends the zip as one ELS_PRIOR_YEAR batch. The result is always an
            // ELSResponse holding the files and the response, which is null when the send failed.
            IsBusy = true;
            ElsFiles = (List<RequestFile>)e.Argument;
            // File-time ticks from the current clock name the batch subfolder and its zip, giving
            // each run its own folder.
            var dirName = DateTime.Now.ToFileTime().ToString();
            var path = Path.GetTempPath() + "\\AssistantTempDir";
            if (!System.IO.Directory.Exists(dirName))
            {
                System.IO.Directory.CreateDirectory(path + "\\" + dirName);
            }

            foreach (var selectedFile in ElsFiles)
            {
                selectedFile.IsSubmit = true;
                // PriorYear makes PostMessageToAssistant send the receipt identifier instead of a
                // report id. IsSubmit shows the file was sent, which btnViewResponse_Click checks.
                selectedFile.LodgmentType = "PriorYear";
                // File.Copy throws when the target already exists, for example with two files of
                // the same name. That happens outside the try block, so the failure reaches
                // ElsEndSendRequest as e.Error.
                File.Copy(selectedFile.File, path + "\\" + dirName + "\\" + selectedFile.FileName);
            }

            var elsApprovalNo = string.Empty;
            var agentRefNo = string.Empty;
            SBRLibrary.ResponseModel response = null;
            var isError = false;
            var error = string.Empty;

            if (Directory.EnumerateFiles(path + "\\" + dirName).Any())
            {
                var mapHelper = new SBRMapping.MappingHelper();
                // The header file supplies the AAT, AAS, AAR and AAE values. AAS is also reused as
                // the helper's ElsApprovalNumber, and AAE as its TaxAgentNumber.
                var data = mapHelper.ReadElsFile(path + "\\ELSTOSBR-REQUEST");
                var systemDateTime = DateTime.Now.ToString("ddMMyyyy");
                var eTag = mapHelper.MappingHelperService.GetValueFromElsList(data, "AAT");
                elsApprovalNo = mapHelper.MappingHelperService.GetValueFromElsList(data, "AAS");
                var agentName = mapHelper.MappingHelperService.GetValueFromElsList(data, "AAR");
                agentRefNo = mapHelper.MappingHelperService.GetValueFromElsList(data, "AAE");
                // "P" for the production gateway and "T" for the test gateway.
                var envType = !_utility.IsTestGateway ? "P" : "T";
                var softwareVersion = System.Configuration.ConfigurationManager.AppSettings["SOFTWARE_VERSION"];
                // Caret-tagged fields in a fixed order: the date as ddMMyyyy, the header values,
                // the gateway letter, the configured software version, and the file count, ending
                // with ^ZZZ. Example: three files give "...^AAN3^ZZZ".
                var bulkSubmissionData = "^AAW" + systemDateTime + "^AAT" + eTag + "^AAS" + elsApprovalNo + "^AAR" +
                                         agentName + "^AAZ" + envType + "^AAM" + softwareVersion + "^AAN" +
                                         ElsFiles.Count + "^ZZZ";

                // Written inside the batch folder, so the header travels in the zip together with
                // the copied files.
                using (var writer = File.CreateText(path + "\\" + dirName + "\\" + "TXID"))
                {
                    writer.WriteLine(bulkSubmissionData);
                }

                string errMsg;
                // The zip is created beside the folder as "<folder>.zip". If that fails, the batch
                // ends here without sending, and the ELSResponse carries a null Response so every
                // file ends up with status "Error".
                if (!Common.CompressUtil.CreateFromDirectory(path + "\\" + dirName, path + "\\" + dirName + ".zip", out errMsg, false, "", false))
                {
                    Common.Logger.Log.Error(errMsg);
                    var errResponse = new SBRClient.ELSResponse
                                      {
                                          ElsReqFile = ElsFiles,
                                          Response = response,
                                          IsError = true,
                                          Error = "Unable to compress requests."
                                      };
                    e.Result = errResponse;
                    return;
                }   
            }

            try
            {
                // The whole batch is one request entry pointing at the zip file.
                var requestList = new List<SBRLibrary.RequestFileHelper>
                {
                    new SBRLibrary.RequestFileHelper
                    {
                        instanceFilePath = path + "\\" + dirName + ".zip",
                        formType = "ELS_PRIOR_YEAR"                        
                    }
                };

                var profileName = _utility.GetLodgementProfileName(Sbr2LodgementHelper.PackageMessageType.Batch, false);

                // Fills the shared helper for a Batch send of this zip before calling it.
                InitSbr2LodgementHelperForPriorYear(agentRefNo, requestList, elsApprovalNo, profileName);


                response = sbr2LodgementHelper.ClaimRequest();
            }
            catch (IBM_AS4Client.AS4ClientTooBigDataException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientExistsException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientEbMSException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientClosedException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientTooManyProfilesException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientIllegalRequestException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (IBM_AS4Client.AS4ClientRuntimeException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (SBRLibrary.ABNMismatchException ex)
            {
                Common.Logger.Log.Error("ABN does not match the AUSkey.", ex);
                SetEachRequestElsError(ElsFiles, ex, "ABN does not match the AUSkey.");
            }
            catch (SBRLibrary.ConnectionException ex)
            {
                Common.Logger.Log.Error("We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.", ex);
                SetEachRequestElsError(ElsFiles, ex, "We couldn’t connect to the Australian Tax Office." +
                                "Please check your Internet connection and try again." +
                                "If the problem persists, contact support on 1800 555 010.");
            }
            catch (Exception ex)
            {
                Common.Logger.Log.Error("Lodgment failure. Please contact Software Assistant Support.", ex);
                SetEachRequestElsError(ElsFiles, ex, "Lodgment failure. Please contact Software Assistant Support.");
            }
            finally
            {
                // ElsEndSendRequest tells success from failure by whether Response is non-null.
                // The per-file Error fields carry the message; this object's IsError and Error
                // keep the values set at the start.
                var elsResponse = new SBRClient.ELSResponse
                                      {
                                          ElsReqFile = ElsFiles,
                                          Response = response,
                                          IsError = isError,
                                          Error = error
                                      };
                e.Result = elsResponse;
            }
        }

        /// <summary>
        /// Prepares the shared helper for a prior-year batch. It is created if it is still missing,
        /// credentials are loaded only when the key location is empty, and the form type, request
        /// type, batch message type, approval number and profile are set for this send.
        /// </summary>
        private void InitSbr2LodgementHelperForPriorYear(string agentRefNo, List<SBRLibrary.RequestFileHelper> requestFiles, string elsApprovalNo, string profile)
        {
            if (sbr2LodgementHelper == null)
            {
                sbr2LodgementHelper = new Sbr2LodgementHelper(AssistantHandle, AssemblyPath, true, this);
            }
            if (string.IsNullOrEmpty(sbr2LodgementHelper.AuskeyLocation))
            {
                sbr2LodgementHelper.AuskeyLocation = _utility.GetAusKeyFile();
                sbr2LodgementHelper.CertificateAlias = _utility.GetCertificateAlias("");
                sbr2LodgementHelper.AusKeyPassPhrase = _utility.GetPassword();
            }
            sbr2LodgementHelper.TaxAgentNumber = agentRefNo;
            sbr2LodgementHelper.RequestFiles = requestFiles;
            sbr2LodgementHelper.FormType = "ELS_PRIOR_YEAR";
            sbr2LodgementHelper.RequestType = "Lodge";
            sbr2LodgementHelper.Year = "";
            sbr2LodgementHelper.IsSchedule = "";
            sbr2LodgementHelper.IsTest = _utility.IsTestGateway;
            sbr2LodgementHelper.ElsApprovalNumber = elsApprovalNo;
            sbr2LodgementHelper.ProfileName = profile;
            sbr2LodgementHelper.MessageType = Sbr2LodgementHelper.PackageMessageType.Batch;
            sbr2LodgementHelper.AssemblyPath = AssemblyPath;
        }


        /// <summary>
        /// Runs on the UI thread after the batch. It gives every batch file the shared response and
        /// a status, notifies the host once, shows the report when every file has an answer or when
        /// the batch failed, and then hands over to SendRequest for any current-year files.
        /// </summary>
        private void ElsEndSendRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            Common.Logger.Log.Info("ElsEndSendRequest ");
            try
            {
                SBRClient.ELSResponse elsResponse;

                if (e.Error == null)
                {
                    elsResponse = (SBRClient.ELSResponse)e.Result;
                }
                else
                {
                    // An exception escaped the worker, for example from the file copy or the
                    // header read, so every batch file gets its message.
                    SetEachRequestElsError(ElsFiles, e.Error, e.Error.Message);
                    elsResponse = new SBRClient.ELSResponse
                    {
                                    ElsReqFile = ElsFiles,
                                    IsError = true,
                                    Error = e.Error.Message
                    };
                }

                if (elsResponse != null && elsResponse.Response != null)
                {
                    var requestList = _requestList.ToList();                    
                    // Example mappings: "Error" or "Exception" becomes "Rejected", "Information"
                    // becomes "Check response", and any other severity, such as "Warning", is
                    // shown unchanged.
                    foreach (var item in elsResponse.ElsReqFile)
                    {
                        item.Response = elsResponse.Response;
                        item.Status = "";
                        item.Status = elsResponse.Response.MaximumSeverityCode;
                        if (item.Status == "Error" || item.Status == "Exception")
                            item.Status = "Rejected";
                        else if (item.Status == "Information")
                            item.Status = "Check response";
                    }

                    if (!string.IsNullOrEmpty(elsResponse.Response.MaximumSeverityCode))
                    {                        
                        // All batch files share the same response, so the host gets one message,
                        // sent through the first file, for the whole batch.
                        var firstFile = elsResponse.ElsReqFile.FirstOrDefault();
                        if (firstFile != null)
                        {
                            firstFile.Response = elsResponse.Response;
                            Common.Logger.Log.Info("ElsEndSendRequest PostMessageToAssistant");
                            PostMessageToAssistant(firstFile);
                        }

                        gridRequests.Refresh();
                        // Every file in the full list must have a response. With current-year
                        // files still waiting, this stays false, and EndSendRequest opens the
                        // report after the last of them.
                        if (requestList.All(f => f.Response != null))
                            {
                                
                                Invoke((MethodInvoker)(() =>
                                {
                                    btnViewResponse.Enabled = true;
                                    cbValidateViaPrelodge.Enabled = true;
                                    btnCancel.Enabled = true;
                                    // update form.
                                    BindList();

                                    if (!UnitTesting)
                                    {
                                        btnViewResponse_Click(null, null);
                                    }
                                }));
                            }
                    }
                }
                else
                {
                    // Failure path: each batch file shows "Error", the host gets (0, 0), and the
                    // controls and report come back at once, even though current-year files may
                    // still be sent below.
                    if (elsResponse != null)
                    {
                        foreach (var requestFile in elsResponse.ElsReqFile)
                        {
                            requestFile.Status = "Error";
                        }
                    }
                    
                    Invoke((MethodInvoker)(() =>
                    {
                        cbValidateViaPrelodge.Enabled = true;
                        btnViewResponse.Enabled = true;
                        btnCancel.Enabled = true;
                        _utility.SendMessageToAssistant(0, 0);
                        // update form.
                        BindList();

                        if (!UnitTesting)
                        {
                            btnViewResponse_Click(null, null);
                        }
                    }));
                }

                // Starts the current-year files that were held back during the batch. If there are
                // none, this clears IsBusy.
                SendRequest();
            }
            catch (Exception ex)
            {
                Common.Logger.Log.Error("ElsEndSendRequest", ex);
                IsBusy = false;
                throw;
            }
        }

        /// <summary>
        /// Public wrapper returning the report text ResponseReportBuilder builds for one file.
        /// </summary>
        public string ShowResponse(RequestFile reqFile)
        {
            return ResponseReportBuilder.ShowResponse(reqFile);
        }

        /// <summary>
        /// Builds one report from file statuses. Files go into ERROR, REJECTED, ACCEPTED WITH
        /// WARNING, ACCEPTED and PRIOR YEAR sections, and a count summary is added when the call
        /// came from code. A button click reports only the selected rows; a null sender reports
        /// every file.
        /// </summary>
        private void btnViewResponse_Click(object sender, EventArgs e)
        {
            var reportSummary = string.Empty;
            var errString = string.Empty;
            var priorYearString = string.Empty;
            var rejString = string.Empty;
            var success = string.Empty;
            var warning = string.Empty;

            // Nothing has been sent yet, so there is nothing to report.
            if (!_requestList.Any(r => r.IsSubmit))
            {
                MessageBox.Show(@"Please lodge the form before requesting the lodgment report.", @"Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!_requestList.Any(r => r.Response != null) && !_requestList.Any(r => r.Exception != null))
            {
                MessageBox.Show(@"No responses to view.", @"Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int viewNo = 0;
            // Starts at the total number of files and drops by one for each extra prior-year file,
            // since a batch is reported once. Example: two current-year and three prior-year
            // files, all answered, give SENT 3 and PRIOR YEAR SENT 3.
            int countSent = _requestList.Count;
            int countAccept = 0;
            int countReject = 0;
            int countError = 0;

            int priorYearSent = 0;
            bool priorYearReported = false;
            for (var i = 0; i < _requestList.Count; i++)
            {
                // IsSelected mirrors the grid selection (see gridRequests_SelectionChanged), so a
                // button click reports only the highlighted rows.
                if (sender != null){
                    if (!_requestList[i].IsSelected)
                    {
                        continue;
                    }
                }

                if (_requestList[i].Response != null || _requestList[i].Exception != null)
                {
                    bool isPriorYear = ResponseReportBuilder.isPriorYear(_requestList[i].FormType, _requestList[i].Year);

                    // Counted before the skip below, so every answered prior-year file adds to the
                    // prior-year total.
                    if (isPriorYear) { priorYearSent += 1; }

                    // After the first prior-year file is reported, the rest are skipped, because
                    // they share the batch response.
                    if (priorYearReported && isPriorYear) {
                        countSent -= 1;
                        continue;
                    }
                                        
                    switch (_requestList[i].Status)
                    {
                        // "Error" and "Check response" files go into the prior-year section when
                        // prior-year, without counting as errors. Otherwise they go into the error
                        // section and add to the error count.
                        case "Error":
                        case "Check response":
                            if (isPriorYear == true)
                            {
                                if (priorYearString.Trim().Length != 0)  priorYearString += ResponseReportBuilder.AddDelimeter();
                                priorYearString += ShowResponse(_requestList[i]);
                            }
                            else
                            {
                                if (errString.Trim().Length != 0) errString += ResponseReportBuilder.AddDelimeter();
                                errString += ShowResponse(_requestList[i]);
                                countError += 1;
                            }
                            break;
                        case "Accepted":
                            // Accepted files are split by severity into the warning and plain
                            // sections, and both count as accepted.
                            if (_requestList[i].Response.MaximumSeverityCode == "Warning")
                            {
                                if (warning.Trim().Length != 0) warning += ResponseReportBuilder.AddDelimeter();
                                warning += ShowResponse(_requestList[i]);
                            }
                            else
                            {
                                if (success.Trim().Length != 0) success += ResponseReportBuilder.AddDelimeter();
                                success += ShowResponse(_requestList[i]);
                            }
                            countAccept += 1;
                            break;
                        case "Rejected":
                            if (rejString.Trim().Length != 0) rejString += ResponseReportBuilder.AddDelimeter();
                            rejString += ShowResponse(_requestList[i]);
                            countReject += 1;
                            break;
                        // Any other status, such as "Sending request ..." or an empty one, counts
                        // as an error with no text added.
                        default:
                            countError += 1;
                            break;
                    }
                    viewNo++;

                    if (!priorYearReported) {
                        priorYearReported = ResponseReportBuilder.isPriorYear(_requestList[i].FormType, _requestList[i].Year);
                    }
                }
                else
                {
                    // Files without a response or exception count as errors and add nothing to the
                    // text.
                    countError += 1;
                }                
            }

            // The summary block is added only for the automatic report shown at the end of a run.
            if (sender == null)
            {            
                var summary = new StringBuilder();
                summary.AppendLine("PLS Lodgment completed!");
                summary.AppendLine("");
                summary.Append(ResponseReportBuilder.AddDelimeter());
                summary.AppendLine("SENT:" + countSent);
                summary.AppendLine("ACCEPTED:" + countAccept);
                summary.AppendLine("REJECTED:" + countReject);
                summary.AppendLine("ERROR:" + countError);
                if (priorYearSent > 0) {
                    summary.AppendLine("PRIOR YEAR SENT:" + priorYearSent); 
                }                
                summary.AppendLine("");
                reportSummary = summary.ToString();
            }
            // Sections are appended in a fixed order, with a delimiter only when something came
            // before, so the first non-empty part never starts with one.
            if (!String.IsNullOrEmpty(errString))
            {
                errString = "\nERROR\n" + ResponseReportBuilder.AddDelimeter() + errString;
                reportSummary = reportSummary + (String.IsNullOrEmpty(reportSummary) ? "" : ResponseReportBuilder.AddDelimeter()) + errString;
            }            
            if (!String.IsNullOrEmpty(rejString))
            {
                rejString = "\nREJECTED\n" + ResponseReportBuilder.AddDelimeter() + rejString;                
                reportSummary = reportSummary + (String.IsNullOrEmpty(reportSummary) ? "" : ResponseReportBuilder.AddDelimeter()) + rejString;
            }
            if (!String.IsNullOrEmpty(warning))
            {
                warning = "\nACCEPTED WITH WARNING\n" + ResponseReportBuilder.AddDelimeter() + warning; 
                reportSummary = reportSummary + (String.IsNullOrEmpty(reportSummary) ? "" : ResponseReportBuilder.AddDelimeter()) + warning;   
            }
            if (!String.IsNullOrEmpty(success))
            {
                success = "\nACCEPTED\n" + ResponseReportBuilder.AddDelimeter() + success;   
                reportSummary = reportSummary + (String.IsNullOrEmpty(reportSummary) ? "" : ResponseReportBuilder.AddDelimeter()) + success;
            }
            if (!String.IsNullOrEmpty(priorYearString))
            {
                priorYearString = "\nPRIOR YEAR\n" + ResponseReportBuilder.AddDelimeter() + priorYearString;                
                reportSummary = reportSummary + (String.IsNullOrEmpty(reportSummary) ? "" : ResponseReportBuilder.AddDelimeter()) + priorYearString;
            }

            // viewNo counts only files whose response text was considered. A click with no
            // answered rows selected leaves it at zero and shows a prompt instead.
            if (viewNo >= 1)
            {
                var responseView = new SBRClient.ResponseView
                {
                    ATORespondMessage = reportSummary                    
                };
                responseView.Show();
            }
            else
            {
                MessageBox.Show(@"Please select file to view lodgment report.", @"Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Goes through OnFormClosing, which refuses to close while a lodgment is running.
            Close();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Lets the wait loop in CheckInitThread stop once the window is gone.
            _formClosed = true;
        }

        /// <summary>
        /// Copies the row selection into the hidden IsSelected column: every row is cleared first,
        /// then the selected rows are set, so IsSelected always equals the current selection.
        /// </summary>
        private void gridRequests_SelectionChanged(object sender, EventArgs e)
        {
            for (var i = 0; i < gridRequests.Rows.Count; i++)
            {
                gridRequests.Rows[i].Cells["IsSelected"].Value = false;
            }

            for (var i = 0; i < gridRequests.SelectedRows.Count; i++)
            {
                gridRequests.SelectedRows[i].Cells["IsSelected"].Value = true;
            }
        }

        /// <summary>
        /// Releases the designer container's components, then lets the form dispose the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Forms Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SBRLodgmentForm));
            tabException = new TabControl();
            tabPage1 = new TabPage();
            lblMessageType = new Label();
            groupBox8 = new GroupBox();
            groupBox5 = new GroupBox();
            lblMaxSeverity = new Label();
            groupBox6 = new GroupBox();
            lblDetailedDescription = new Label();
            lblShortDescription = new Label();
            lblSeverity = new Label();
            groupBox7 = new GroupBox();
            lblLocations = new Label();
            label12 = new Label();
            label15 = new Label();
            label14 = new Label();
            cboMessageItem = new ComboBox();
            label11 = new Label();
            label10 = new Label();
            label9 = new Label();
            label8 = new Label();
            label7 = new Label();
            label6 = new Label();
            tabPage2 = new TabPage();
            btnSaveDoc = new Button();
            btnViewDoc = new Button();
            lbDoc = new ListBox();
            tabPage3 = new TabPage();
            groupBox9 = new GroupBox();
            txtUserAdvice = new TextBox();
            label16 = new Label();
            txtInerExceptionMessage = new TextBox();
            label13 = new Label();
            txtExceptionMessage = new TextBox();
            label2 = new Label();
            tabPage4 = new TabPage();
            tabPage5 = new TabPage();
            groupBox10 = new GroupBox();
            rtbElsErrors = new RichTextBox();
            btnSend = new Button();
            btnCancel = new Button();
            gridRequests = new DataGridView();
            IsSelected = new DataGridViewCheckBoxColumn();
            datagridcoloum1 = new DataGridViewTextBoxColumn();
            Status = new DataGridViewTextBoxColumn();
            FormName = new DataGridViewTextBoxColumn();
            requestFileBindingSource = new BindingSource(components);
            lblListHeader = new Label();
            cbValidateViaPrelodge = new CheckBox();
            btnViewResponse = new Button();
            tabException.SuspendLayout();
            tabPage1.SuspendLayout();
            groupBox5.SuspendLayout();
            groupBox6.SuspendLayout();
            groupBox7.SuspendLayout();
            tabPage2.SuspendLayout();
            tabPage3.SuspendLayout();
            groupBox9.SuspendLayout();
            tabPage5.SuspendLayout();
            groupBox10.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridRequests).BeginInit();
            ((System.ComponentModel.ISupportInitialize)requestFileBindingSource).BeginInit();
            SuspendLayout();
            // 
            // tabException
            // 
            tabException.Controls.Add(tabPage1);
            tabException.Controls.Add(tabPage2);
            tabException.Controls.Add(tabPage3);
            tabException.Controls.Add(tabPage4);
            tabException.Controls.Add(tabPage5);
            tabException.Location = new Point(6, 19);
            tabException.Name = "tabException";
            tabException.SelectedIndex = 0;
            tabException.Size = new Size(916, 325);
            tabException.TabIndex = 0;
            // 
            // tabPage1
            // 
            tabPage1.BackColor = SystemColors.Control;
            tabPage1.Controls.Add(lblMessageType);
            tabPage1.Controls.Add(groupBox8);
            tabPage1.Controls.Add(groupBox5);
            tabPage1.Controls.Add(label10);
            tabPage1.Controls.Add(label9);
            tabPage1.Controls.Add(label8);
            tabPage1.Controls.Add(label7);
            tabPage1.Controls.Add(label6);
            tabPage1.Location = new Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new System.Windows.Forms.Padding(3);
            tabPage1.Size = new Size(908, 299);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Message";
            // 
            // lblMessageType
            // 
            lblMessageType.AutoSize = true;
            lblMessageType.Location = new Point(113, 15);
            lblMessageType.Name = "lblMessageType";
            lblMessageType.Size = new Size(0, 13);
            lblMessageType.TabIndex = 13;
            // 
            // groupBox8
            // 
            groupBox8.Location = new Point(20, 189);
            groupBox8.Name = "groupBox8";
            groupBox8.Size = new Size(314, 104);
            groupBox8.TabIndex = 12;
            groupBox8.TabStop = false;
            groupBox8.Text = "Timestamps";
            // 
            // groupBox5
            // 
            groupBox5.Controls.Add(lblMaxSeverity);
            groupBox5.Controls.Add(groupBox6);
            groupBox5.Controls.Add(cboMessageItem);
            groupBox5.Controls.Add(label11);
            groupBox5.Location = new Point(340, 6);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new Size(562, 287);
            groupBox5.TabIndex = 11;
            groupBox5.TabStop = false;
            groupBox5.Text = "Message Event";
            // 
            // lblMaxSeverity
            // 
            lblMaxSeverity.AutoSize = true;
            lblMaxSeverity.Location = new Point(92, 29);
            lblMaxSeverity.Name = "lblMaxSeverity";
            lblMaxSeverity.Size = new Size(0, 13);
            lblMaxSeverity.TabIndex = 9;
            // 
            // groupBox6
            // 
            groupBox6.Controls.Add(lblDetailedDescription);
            groupBox6.Controls.Add(lblShortDescription);
            groupBox6.Controls.Add(lblSeverity);
            groupBox6.Controls.Add(groupBox7);
            groupBox6.Controls.Add(label12);
            groupBox6.Controls.Add(label15);
            groupBox6.Controls.Add(label14);
            groupBox6.Location = new Point(9, 87);
            groupBox6.Name = "groupBox6";
            groupBox6.Size = new Size(540, 194);
            groupBox6.TabIndex = 8;
            groupBox6.TabStop = false;
            groupBox6.Text = "Message Event Item";
            // 
            // lblDetailedDescription
            // 
            lblDetailedDescription.AutoSize = true;
            lblDetailedDescription.Location = new Point(134, 80);
            lblDetailedDescription.Name = "lblDetailedDescription";
            lblDetailedDescription.Size = new Size(0, 13);
            lblDetailedDescription.TabIndex = 13;
            // 
            // lblShortDescription
            // 
            lblShortDescription.AutoSize = true;
            lblShortDescription.Location = new Point(117, 56);
            lblShortDescription.Name = "lblShortDescription";
            lblShortDescription.Size = new Size(0, 13);
            lblShortDescription.TabIndex = 12;
            // 
            // lblSeverity
            // 
            lblSeverity.AutoSize = true;
            lblSeverity.Location = new Point(65, 31);
            lblSeverity.Name = "lblSeverity";
            lblSeverity.Size = new Size(0, 13);
            lblSeverity.TabIndex = 11;
            // 
            // groupBox7
            // 
            groupBox7.Controls.Add(lblLocations);
            groupBox7.Location = new Point(9, 117);
            groupBox7.Name = "groupBox7";
            groupBox7.Size = new Size(525, 71);
            groupBox7.TabIndex = 10;
            groupBox7.TabStop = false;
            groupBox7.Text = "Locations";
            // 
            // lblLocations
            // 
            lblLocations.AutoSize = true;
            lblLocations.Location = new Point(6, 16);
            lblLocations.Name = "lblLocations";
            lblLocations.Size = new Size(0, 13);
            lblLocations.TabIndex = 0;
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.Location = new Point(6, 31);
            label12.Name = "label12";
            label12.Size = new Size(48, 13);
            label12.TabIndex = 6;
            label12.Text = "Severity:";
            // 
            // label15
            // 
            label15.AutoSize = true;
            label15.Location = new Point(6, 56);
            label15.Name = "label15";
            label15.Size = new Size(91, 13);
            label15.TabIndex = 9;
            label15.Text = "Short Description:";
            // 
            // label14
            // 
            label14.AutoSize = true;
            label14.Location = new Point(6, 80);
            label14.Name = "label14";
            label14.Size = new Size(105, 13);
            label14.TabIndex = 8;
            label14.Text = "Detailed Description:";
            // 
            // cboMessageItem
            // 
            cboMessageItem.FormattingEnabled = true;
            cboMessageItem.Location = new Point(9, 60);
            cboMessageItem.Name = "cboMessageItem";
            cboMessageItem.Size = new Size(540, 21);
            cboMessageItem.TabIndex = 7;
            cboMessageItem.SelectedIndexChanged += cboMessageItem_SelectedIndexChanged;
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new Point(6, 29);
            label11.Name = "label11";
            label11.Size = new Size(71, 13);
            label11.TabIndex = 5;
            label11.Text = "Max Severity:";
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new Point(17, 158);
            label10.Name = "label10";
            label10.Size = new Size(52, 13);
            label10.TabIndex = 4;
            label10.Text = "Datetime:";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new Point(17, 79);
            label9.Name = "label9";
            label9.Size = new Size(92, 13);
            label9.TabIndex = 3;
            label9.Text = "Lodgment receipt:";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(17, 115);
            label8.Name = "label8";
            label8.Size = new Size(50, 13);
            label8.TabIndex = 2;
            label8.Text = "Identifier:";
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(17, 49);
            label7.Name = "label7";
            label7.Size = new Size(44, 13);
            label7.TabIndex = 1;
            label7.Text = "Sender:";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(17, 15);
            label6.Name = "label6";
            label6.Size = new Size(80, 13);
            label6.TabIndex = 0;
            label6.Text = "Message Type:";
            // 
            // tabPage2
            // 
            tabPage2.BackColor = SystemColors.Control;
            tabPage2.Controls.Add(btnSaveDoc);
            tabPage2.Controls.Add(btnViewDoc);
            tabPage2.Controls.Add(lbDoc);
            tabPage2.Location = new Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new System.Windows.Forms.Padding(3);
            tabPage2.Size = new Size(908, 299);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Business documents";
            // 
            // btnSaveDoc
            // 
            btnSaveDoc.Location = new Point(814, 248);
            btnSaveDoc.Name = "btnSaveDoc";
            btnSaveDoc.Size = new Size(75, 23);
            btnSaveDoc.TabIndex = 2;
            btnSaveDoc.Text = "Save";
            btnSaveDoc.UseVisualStyleBackColor = true;
            btnSaveDoc.Click += btnSaveDoc_Click;
            // 
            // btnViewDoc
            // 
            btnViewDoc.Location = new Point(733, 248);
            btnViewDoc.Name = "btnViewDoc";
            btnViewDoc.Size = new Size(75, 23);
            btnViewDoc.TabIndex = 1;
            btnViewDoc.Text = "View";
            btnViewDoc.UseVisualStyleBackColor = true;
            btnViewDoc.Click += btnViewDoc_Click;
            // 
            // lbDoc
            // 
            lbDoc.FormattingEnabled = true;
            lbDoc.Location = new Point(6, 18);
            lbDoc.Name = "lbDoc";
            lbDoc.Size = new Size(896, 212);
            lbDoc.TabIndex = 0;
            // 
            // tabPage3
            // 
            tabPage3.BackColor = SystemColors.Control;
            tabPage3.Controls.Add(groupBox9);
            tabPage3.Location = new Point(4, 22);
            tabPage3.Name = "tabPage3";
            tabPage3.Padding = new System.Windows.Forms.Padding(3);
            tabPage3.Size = new Size(908, 299);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "Exception";
            // 
            // groupBox9
            // 
            groupBox9.Controls.Add(txtUserAdvice);
            groupBox9.Controls.Add(label16);
            groupBox9.Controls.Add(txtInerExceptionMessage);
            groupBox9.Controls.Add(label13);
            groupBox9.Controls.Add(txtExceptionMessage);
            groupBox9.Controls.Add(label2);
            groupBox9.Location = new Point(6, 6);
            groupBox9.Name = "groupBox9";
            groupBox9.Size = new Size(896, 287);
            groupBox9.TabIndex = 0;
            groupBox9.TabStop = false;
            groupBox9.Text = "Exception Details";
            // 
            // txtUserAdvice
            // 
            txtUserAdvice.Location = new Point(9, 197);
            txtUserAdvice.Name = "txtUserAdvice";
            txtUserAdvice.Size = new Size(874, 20);
            txtUserAdvice.TabIndex = 5;
            // 
            // label16
            // 
            label16.AutoSize = true;
            label16.Location = new Point(6, 168);
            label16.Name = "label16";
            label16.Size = new Size(68, 13);
            label16.TabIndex = 4;
            label16.Text = "User Advice:";
            // 
            // txtInerExceptionMessage
            // 
            txtInerExceptionMessage.Location = new Point(9, 125);
            txtInerExceptionMessage.Name = "txtInerExceptionMessage";
            txtInerExceptionMessage.Size = new Size(874, 20);
            txtInerExceptionMessage.TabIndex = 3;
            // 
            // label13
            // 
            label13.AutoSize = true;
            label13.Location = new Point(6, 107);
            label13.Name = "label13";
            label13.Size = new Size(130, 13);
            label13.TabIndex = 2;
            label13.Text = "Inner Exception Message:";
            // 
            // txtExceptionMessage
            // 
            txtExceptionMessage.Location = new Point(9, 53);
            txtExceptionMessage.Name = "txtExceptionMessage";
            txtExceptionMessage.Size = new Size(874, 20);
            txtExceptionMessage.TabIndex = 1;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(6, 25);
            label2.Name = "label2";
            label2.Size = new Size(53, 13);
            label2.TabIndex = 0;
            label2.Text = "Message:";
            // 
            // tabPage4
            // 
            tabPage4.BackColor = SystemColors.Control;
            tabPage4.Location = new Point(4, 22);
            tabPage4.Name = "tabPage4";
            tabPage4.Padding = new System.Windows.Forms.Padding(3);
            tabPage4.Size = new Size(908, 299);
            tabPage4.TabIndex = 3;
            tabPage4.Text = "Fault Exception";
            // 
            // tabPage5
            // 
            tabPage5.BackColor = SystemColors.Control;
            tabPage5.Controls.Add(groupBox10);
            tabPage5.Location = new Point(4, 22);
            tabPage5.Name = "tabPage5";
            tabPage5.Padding = new System.Windows.Forms.Padding(3);
            tabPage5.Size = new Size(908, 299);
            tabPage5.TabIndex = 4;
            tabPage5.Text = "ELS errors";
            // 
            // groupBox10
            // 
            groupBox10.Controls.Add(rtbElsErrors);
            groupBox10.Location = new Point(3, 6);
            groupBox10.Name = "groupBox10";
            groupBox10.Size = new Size(899, 287);
            groupBox10.TabIndex = 1;
            groupBox10.TabStop = false;
            groupBox10.Text = "Error details";
            // 
            // rtbElsErrors
            // 
            rtbElsErrors.Location = new Point(6, 19);
            rtbElsErrors.Name = "rtbElsErrors";
            rtbElsErrors.Size = new Size(893, 262);
            rtbElsErrors.TabIndex = 0;
            rtbElsErrors.Text = "";
            // 
            // btnSend
            // 
            btnSend.Location = new Point(16, 286);
            btnSend.Margin = new System.Windows.Forms.Padding(4);
            btnSend.Name = "btnSend";
            btnSend.Size = new Size(148, 36);
            btnSend.TabIndex = 6;
            btnSend.Text = "Lodge";
            btnSend.UseVisualStyleBackColor = true;
            btnSend.Click += btnSend_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(386, 286);
            btnCancel.Margin = new System.Windows.Forms.Padding(4);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(148, 36);
            btnCancel.TabIndex = 9;
            btnCancel.Text = "Close";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // gridRequests
            // 
            gridRequests.AllowUserToAddRows = false;
            gridRequests.AllowUserToDeleteRows = false;
            dataGridViewCellStyle1.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            gridRequests.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            gridRequests.AutoGenerateColumns = false;
            gridRequests.BackgroundColor = SystemColors.Window;
            gridRequests.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridRequests.Columns.AddRange(new DataGridViewColumn[] { IsSelected, datagridcoloum1, Status, FormName });
            gridRequests.DataSource = requestFileBindingSource;
            gridRequests.GridColor = System.Drawing.Color.White;
            gridRequests.Location = new Point(16, 39);
            gridRequests.Margin = new System.Windows.Forms.Padding(4);
            gridRequests.Name = "gridRequests";
            gridRequests.RowHeadersVisible = false;
            gridRequests.RowTemplate.DefaultCellStyle.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            gridRequests.ScrollBars = ScrollBars.Vertical;
            gridRequests.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gridRequests.ShowEditingIcon = false;
            gridRequests.Size = new Size(518, 237);
            gridRequests.TabIndex = 0;
            gridRequests.CellClick += gridRequests_CellClick;
            gridRequests.CurrentCellDirtyStateChanged += gridRequests_CurrentCellDirtyStateChanged;
            gridRequests.SelectionChanged += gridRequests_SelectionChanged;
            // 
            // IsSelected
            // 
            IsSelected.DataPropertyName = "IsSelected";
            IsSelected.HeaderText = "";
            IsSelected.Name = "IsSelected";
            IsSelected.Visible = false;
            IsSelected.Width = 50;
            // 
            // datagridcoloum1
            // 
            datagridcoloum1.DataPropertyName = "FileName";
            dataGridViewCellStyle2.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            datagridcoloum1.DefaultCellStyle = dataGridViewCellStyle2;
            datagridcoloum1.HeaderText = "File Name";
            datagridcoloum1.Name = "datagridcoloum1";
            datagridcoloum1.ReadOnly = true;
            datagridcoloum1.Width = 200;
            // 
            // Status
            // 
            Status.DataPropertyName = "Status";
            dataGridViewCellStyle3.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            Status.DefaultCellStyle = dataGridViewCellStyle3;
            Status.HeaderText = "Status";
            Status.Name = "Status";
            Status.ReadOnly = true;
            Status.Width = 130;
            // 
            // FormName
            // 
            FormName.DataPropertyName = "FormName";
            dataGridViewCellStyle4.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            FormName.DefaultCellStyle = dataGridViewCellStyle4;
            FormName.HeaderText = "Form type";
            FormName.Name = "FormName";
            FormName.ReadOnly = true;
            FormName.Width = 300;
            // 
            // lblListHeader
            // 
            lblListHeader.AutoSize = true;
            lblListHeader.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            lblListHeader.Location = new Point(16, 15);
            lblListHeader.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblListHeader.Name = "lblListHeader";
            lblListHeader.Size = new Size(27, 15);
            lblListHeader.TabIndex = 10;
            lblListHeader.Text = "List";
            // 
            // cbValidateViaPrelodge
            // 
            cbValidateViaPrelodge.AutoSize = true;
            cbValidateViaPrelodge.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            cbValidateViaPrelodge.Location = new Point(115, 11);
            cbValidateViaPrelodge.Name = "cbValidateViaPrelodge";
            cbValidateViaPrelodge.Size = new Size(410, 19);
            cbValidateViaPrelodge.TabIndex = 16;
            cbValidateViaPrelodge.Text = "Before lodging, validate my returns with the ATO Pre-lodgment gateway";
            cbValidateViaPrelodge.UseVisualStyleBackColor = true;
            cbValidateViaPrelodge.Visible = false;
            // 
            // btnViewResponse
            // 
            btnViewResponse.Enabled = false;
            btnViewResponse.Location = new Point(172, 286);
            btnViewResponse.Margin = new System.Windows.Forms.Padding(4);
            btnViewResponse.Name = "btnViewResponse";
            btnViewResponse.Size = new Size(148, 36);
            btnViewResponse.TabIndex = 17;
            btnViewResponse.Text = "View Response";
            btnViewResponse.UseVisualStyleBackColor = true;
            btnViewResponse.Click += btnViewResponse_Click;
            // 
            // SBRLodgmentForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(549, 333);
            Controls.Add(btnViewResponse);
            Controls.Add(cbValidateViaPrelodge);
            Controls.Add(lblListHeader);
            Controls.Add(btnCancel);
            Controls.Add(btnSend);
            Controls.Add(gridRequests);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            Margin = new System.Windows.Forms.Padding(4);
            MaximizeBox = false;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "PLS lodgment";
            FormClosed += MainForm_FormClosed;
            Load += MainForm_Load;
            tabException.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage1.PerformLayout();
            groupBox5.ResumeLayout(false);
            groupBox5.PerformLayout();
            groupBox6.ResumeLayout(false);
            groupBox6.PerformLayout();
            groupBox7.ResumeLayout(false);
            groupBox7.PerformLayout();
            tabPage2.ResumeLayout(false);
            tabPage3.ResumeLayout(false);
            groupBox9.ResumeLayout(false);
            groupBox9.PerformLayout();
            tabPage5.ResumeLayout(false);
            groupBox10.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridRequests).EndInit();
            ((System.ComponentModel.ISupportInitialize)requestFileBindingSource).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
        #endregion
    }
}
