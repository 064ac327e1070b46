/*
 * Shows the lodgment response text in a read-only box and prints it through a print preview.
 * Before printing, the text is copied into an off-screen RichTextBox of fixed width and broken at
 * that box's display lines, so printed lines follow its wrapping. A shared StringReader holds that
 * text, and each PrintPage call continues reading from where the last one stopped. BeginPrint
 * resets currentPageIndex, so a page range picked in the replacement print button's dialog is
 * honoured by skipping pages outside it.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;

namespace SBRClient
{
    /// <summary>
    /// Summary description for ResponseView.
    /// </summary>
    public class ResponseView : Form
    {
        /// <summary>
        /// Text shown on load. Set it before the form is shown, because ResponseView_Load appends
        /// it once.
        /// </summary>
        public string ATORespondMessage { get; set; }
        private PrintDocument printDoc = new PrintDocument();
        /// <summary>
        /// Shared with printDoc_PrintPage, which keeps reading where the last page stopped. It is
        /// recreated before the preview and again before a real print, so each starts from the
        /// first line.
        /// </summary>
        private System.IO.StringReader myReader;
        /// <summary>
        /// Never added to Controls. Its 8.25 pt Courier New font and 669-pixel width decide where
        /// getTextToPrint breaks lines, and that font is also used on the page.
        /// </summary>
        private RichTextBox richTextBox1 = new RichTextBox();
        /// <summary>
        /// One-based number of the page being laid out, counted across PrintPage calls within one
        /// print job.
        /// </summary>
        private int currentPageIndex;
        private System.ComponentModel.IContainer components;
        private RichTextBox rtbMessage;
        private Button btnClose;
        private Button btnPrint;

        public ResponseView()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Runs after InitializeComponent, so DocumentName picks up the designer title. The
            // left margin is in hundredths of an inch.
            printDoc.DefaultPageSettings.Margins.Left = 100;
            printDoc.DocumentName = this.Text;
            printDoc.BeginPrint += new PrintEventHandler(printDoc_BeginPrint);
            printDoc.PrintPage +=new System.Drawing.Printing.PrintPageEventHandler(printDoc_PrintPage);
            richTextBox1.Font = new Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular,
                            System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            richTextBox1.Size = new Size(669, 274);
        }

        private void ResponseView_Load(object sender, EventArgs e)
        {
            // The caret is moved to the start so the form opens scrolled to the top rather than to
            // the end of the appended text.
            rtbMessage.AppendText(ATORespondMessage);
            rtbMessage.SelectionStart = 0;
            rtbMessage.ScrollToCaret();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                myReader = new System.IO.StringReader(getTextToPrint());
                // A page range chosen for an earlier print is not kept: the preview shows every
                // page.
                printDoc.PrinterSettings.PrintRange = PrintRange.AllPages;

                PrintPreviewDialog printPreviewDialog = new PrintPreviewDialog();
                printPreviewDialog.Document = printDoc;

                ToolStripButton printButton = new ToolStripButton();
                // This relies on the preview's ToolStrip being its second control and the print
                // button being its first item. That button is swapped for one that opens a
                // PrintDialog, so a page range can be chosen, and the new button reuses the
                // original icon. Mono's preview has no ToolStrip there and keeps its own button.
                if (printPreviewDialog.Controls[1] is ToolStrip)
                {
                    printButton.Image = ((ToolStrip)printPreviewDialog.Controls[1]).ImageList.Images[0];
                    printButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
                    printButton.Click += new EventHandler(print_Click);

                    ((ToolStrip)printPreviewDialog.Controls[1]).Items.RemoveAt(0);
                    ((ToolStrip)printPreviewDialog.Controls[1]).Items.Insert(0, printButton);
                }
                printPreviewDialog.WindowState = FormWindowState.Maximized;

                // Zoom 1 shows the preview at actual size in the maximised window.
                printPreviewDialog.PrintPreviewControl.Zoom = 1;
                
                printPreviewDialog.ShowDialog();
                // ShowDialog blocks until the preview closes, so the dialog is disposed only
                // afterwards.
                printPreviewDialog.Dispose();
            }

            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        #region Printing

        private void printDoc_BeginPrint(object sender, PrintEventArgs e)
        {
            currentPageIndex = 0;
        }

        private void print_Click(object sender, System.EventArgs ev)
        {

            PrintDialog pdial = new PrintDialog();
            pdial.AllowCurrentPage = true;
            pdial.AllowSelection = false;
            pdial.AllowCurrentPage = false;
            pdial.AllowSomePages = true;
            // The dialog edits printDoc's own PrinterSettings, so the range chosen here is what
            // printDoc_PrintPage reads back.
            pdial.Document = printDoc;
            if (pdial.ShowDialog() == DialogResult.OK)
            {
                // A fresh reader is needed because building the preview already read the previous
                // one to the end.
                myReader = new System.IO.StringReader(getTextToPrint());
                printDoc.Print();
            }
            pdial.Dispose();

        }

        private void printDoc_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ev)
        {
            float linesPerPage = 0;
            float yPos = 0;
            String line = null;

            Font myFont = richTextBox1.Font;
            SolidBrush myBrush = new SolidBrush(Color.FromArgb(0, 0, 0));

            // This is how many whole lines fit between the top and bottom margins, e.g. 1000 /
            // 12.5 = 80, or 80 for 1000 / 12.4.
            linesPerPage = (int)(ev.MarginBounds.Height / myFont.GetHeight(ev.Graphics));

            bool moreText = true;
            // Pages before FromPage are counted and their lines read without drawing, so one call
            // can skip several pages before drawing the first wanted one. For example, FromPage 3
            // and ToPage 4 reads pages 1 and 2 silently and draws 3 on the first call, then draws
            // 4 on the next call and stops.
            while (moreText)
            {
                ++currentPageIndex;

                yPos = 0;
                int linesprinted = 0;
                float leftMargin = ev.MarginBounds.Left;
                float topMargin = ev.MarginBounds.Top;
                bool printThisPage = ev.PageSettings.PrinterSettings.PrintRange == PrintRange.AllPages ||
                    (currentPageIndex >= ev.PageSettings.PrinterSettings.FromPage && currentPageIndex <= ev.PageSettings.PrinterSettings.ToPage);
                // Lines are drawn at steps of one font height below the top margin. Reading stops
                // at the page's line count or at the end of the text.
                while (linesprinted < linesPerPage && ((line = myReader.ReadLine()) != null))
                {
                    if (printThisPage)
                    {
                        yPos = topMargin + (linesprinted * myFont.GetHeight(ev.Graphics));
                        ev.Graphics.DrawString(line, myFont, myBrush, leftMargin, yPos,
                            new StringFormat());
                    }
                    linesprinted++;
                }
                if (printThisPage)
                {
                    moreText = false;
                    // There are more pages only if text is left to read and either all pages are
                    // wanted or ToPage is not yet reached.
                    if (myReader.Peek() != -1 &&
                        (ev.PageSettings.PrinterSettings.PrintRange == PrintRange.AllPages
                        || currentPageIndex < ev.PageSettings.PrinterSettings.ToPage))
                        ev.HasMorePages = true;
                    else
                        ev.HasMorePages = false;
                }
                else
                {
                    // Skipped pages keep the loop going until text runs out, and the loop then
                    // ends with HasMorePages left false.
                    if (myReader.Peek() == -1) moreText = false;
                }
            }
            myBrush.Dispose();
        }

        #endregion

        /// <summary>
        /// Get rid of the extra lines that Rich Text box adds
        /// </summary>
        private String getTextToPrint()
        {
            StringBuilder myBuilder = new StringBuilder();
            // Copying into the fixed-width box keeps the wrapping independent of how wide the
            // visible box is after the form is resized.
            richTextBox1.Text = rtbMessage.Text;
            bool more = true;
            int lineNo = 1;
            int firstIndex = 0;
            // lineNo starts at 1, the second display line. Each pass appends the text from the
            // previous line start up to where the next display line begins, and the last pass
            // appends the rest. Wrapped lines count as display lines, so a long paragraph becomes
            // several printed lines.
            while (more)
            {
                int sPos = richTextBox1.GetFirstCharIndexFromLine(lineNo);
                if (sPos != -1)
                {
                    myBuilder.AppendLine(richTextBox1.Text.Substring(firstIndex, (sPos - firstIndex)));
                    firstIndex = sPos;
                    lineNo++;
                }
                else
                {
                    myBuilder.AppendLine(richTextBox1.Text.Substring(firstIndex, (richTextBox1.Text.Length - firstIndex)));
                    more = false;
                }
            }

            return myBuilder.ToString();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // The off-screen print box is not in Controls, so it is disposed here.
                richTextBox1.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// In the designer layout, the message box is anchored on all sides so it grows with the
        /// form, and both buttons stay at the bottom right.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ResponseView));
            this.rtbMessage = new System.Windows.Forms.RichTextBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnPrint = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // rtbMessage
            // 
            this.rtbMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbMessage.Location = new System.Drawing.Point(9, 17);
            this.rtbMessage.Margin = new System.Windows.Forms.Padding(2);
            this.rtbMessage.Name = "rtbMessage";
            this.rtbMessage.ReadOnly = true;
            this.rtbMessage.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.rtbMessage.Size = new System.Drawing.Size(727, 589);
            this.rtbMessage.TabIndex = 0;
            this.rtbMessage.Text = "";
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Font = new System.Drawing.Font("Arial", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new System.Drawing.Point(613, 619);
            this.btnClose.Margin = new System.Windows.Forms.Padding(2);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(122, 28);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "&Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnPrint
            // 
            this.btnPrint.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnPrint.Font = new System.Drawing.Font("Arial", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnPrint.Location = new System.Drawing.Point(472, 619);
            this.btnPrint.Margin = new System.Windows.Forms.Padding(2);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new System.Drawing.Size(122, 28);
            this.btnPrint.TabIndex = 2;
            this.btnPrint.Text = "&Print";
            this.btnPrint.UseVisualStyleBackColor = true;
            this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
            // 
            // ResponseView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(746, 658);
            this.Controls.Add(this.btnPrint);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.rtbMessage);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "ResponseView";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Lodgment Details ";
            this.Load += new System.EventHandler(this.ResponseView_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
