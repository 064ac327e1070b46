/*
 * Shows the statements of a list response in a read-only grid and turns the chosen one into a
 * prefill request. The caller sets formList and ReqFile before the form loads; a Prefill click or
 * a double-click takes the grid's current row, closes the list, builds the request from ReqFile
 * and that statement, and shows a MessageForm that sends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SBRLodge_Service;

namespace SBRClient
{
    /// <summary>
    /// Lets the user pick one statement of a list response; the pick is sent as a prefill request
    /// through a MessageForm owned by the lodgment window.
    /// </summary>
    public class ListForm : Form
    {
        /// <summary>
        /// Rows are built in this list's order and Load reads it, so it must be set before the form
        /// is shown, and a row index maps straight back to its item.
        /// </summary>
        public List<DocumentItem> formList;
        public RequestFile ReqFile;

        private readonly string AssistantHandle;
        private readonly string AssemblyPath;
        private DataGridView gridList;
        private Button btnPrefill;
        private Button btnCancel;

        public ListForm(string assistantHandle, string assemblyPath)
        {
            InitializeComponent();
            AssistantHandle = assistantHandle;
            AssemblyPath = assemblyPath;
        }

        private void ListForm_Load(object sender, EventArgs e)
        {
            gridList.DataSource = formList.Select(d => new
            {
                Form = d.ReportNameStr,
                d.Period,
                Status = d.StatusStr,
                LodgmentDue = d.LodgmentDueDate,
                PaymentDue = d.PaymentDueDate
            }).ToList();
        }

        // Picks a statement without the user, for unit tests.
        public void TestSelectedRequest()
        {
            // First throws when formList is empty.
            SendPrefill(formList.First());
        }

        private void btnPrefill_Click(object sender, EventArgs e)
        {
            // CurrentRow is null when the grid has no rows, and then nothing is sent.
            if (gridList.CurrentRow != null)
            {
                SendPrefill(formList[gridList.CurrentRow.Index]);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The list closes first and the MessageForm is not modal: the prefill's end closes every
        /// window, and Mono leaves open a window disabled under a modal dialog. The MessageForm's
        /// handlers cast its owner to the lodgment window, so it is shown owned by that window.
        /// </summary>
        private void SendPrefill(DocumentItem item)
        {
            Close();
            // Null when no lodgment window is open; it is passed on as it is.
            var owner = Application.OpenForms.OfType<SBRLodgmentForm>().FirstOrDefault();
            var messageForm = new MessageForm(AssistantHandle, AssemblyPath) { ReqFile = ReqFile };
            messageForm.SendPrefillRequest(new BASPrefillHelper(AssistantHandle, AssemblyPath, true, owner).GetPrefillRequest(ReqFile, item));
            messageForm.Show(owner);
        }

        private void InitializeComponent()
        {
            this.gridList = new System.Windows.Forms.DataGridView();
            this.btnPrefill = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.gridList)).BeginInit();
            this.SuspendLayout();
            // 
            // gridList
            // 
            this.gridList.AllowUserToAddRows = false;
            this.gridList.AllowUserToDeleteRows = false;
            this.gridList.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridList.Location = new System.Drawing.Point(12, 12);
            this.gridList.MultiSelect = false;
            this.gridList.Name = "gridList";
            this.gridList.ReadOnly = true;
            this.gridList.RowHeadersVisible = false;
            this.gridList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridList.Size = new System.Drawing.Size(560, 200);
            this.gridList.TabIndex = 0;
            this.gridList.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler((s, e) => btnPrefill_Click(s, e));
            // 
            // btnPrefill
            // 
            this.btnPrefill.Location = new System.Drawing.Point(12, 222);
            this.btnPrefill.Name = "btnPrefill";
            this.btnPrefill.Size = new System.Drawing.Size(110, 28);
            this.btnPrefill.TabIndex = 1;
            this.btnPrefill.Text = "Prefill";
            this.btnPrefill.Click += new System.EventHandler(this.btnPrefill_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(462, 222);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(110, 28);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ListForm
            // 
            this.ClientSize = new System.Drawing.Size(584, 262);
            this.Controls.Add(this.gridList);
            this.Controls.Add(this.btnPrefill);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ListForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Activity statements";
            this.Load += new System.EventHandler(this.ListForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridList)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
