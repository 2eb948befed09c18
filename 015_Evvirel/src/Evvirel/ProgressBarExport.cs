/*
 * Defines two progress windows, one titled for export and one for import. Each step sets the
 * label, moves the bar forward by its Step of 1, and calls Application.DoEvents. That call lets
 * the window repaint and lets an Abort click set bAbort while the caller's loop keeps the UI
 * thread busy. The export form's PerformStep returns the abort flag. The other form leaves callers
 * to read bAbort themselves.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Evvirel
{
    public class ProgressBarExport : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Set only by the Abort button and never cleared, so one click stays in effect for the
        /// life of the form.
        /// </summary>
        public bool bAbort = false;
        public System.Windows.Forms.ProgressBar progressBarEx;
        public Button buttonAbort;
        public Label Item_lb;

        public ProgressBarExport()
        {
            InitializeComponent();
        }

        private void ProgressBarExport_Shown(object sender, EventArgs e)
        {
        }

        public bool PerformStep(string item)
        {
            Item_lb.Text = item;
            progressBarEx.PerformStep();
            // Pending window messages, including the Abort click, are handled here. Without this
            // call bAbort could not change during a synchronous loop.
            Application.DoEvents();
            // Callers get true after Abort has been clicked and can stop their loop.
            return bAbort;
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            bAbort = true;
        }

        private void Item_lb_Click(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ControlBox is off, so Abort is the only user control. The bar's Minimum and Maximum are
        /// left at the ProgressBar defaults of 0 and 100.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBarEx = new System.Windows.Forms.ProgressBar();
            this.buttonAbort = new System.Windows.Forms.Button();
            this.Item_lb = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBarEx
            // 
            this.progressBarEx.Location = new System.Drawing.Point(12, 12);
            this.progressBarEx.Name = "progressBarEx";
            this.progressBarEx.Size = new System.Drawing.Size(340, 23);
            this.progressBarEx.Step = 1;
            this.progressBarEx.TabIndex = 0;
            // 
            // buttonAbort
            // 
            this.buttonAbort.Location = new System.Drawing.Point(277, 71);
            this.buttonAbort.Name = "buttonAbort";
            this.buttonAbort.Size = new System.Drawing.Size(75, 23);
            this.buttonAbort.TabIndex = 1;
            this.buttonAbort.Text = "Abort";
            this.buttonAbort.UseVisualStyleBackColor = true;
            this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
            // 
            // Item_lb
            // 
            this.Item_lb.AutoSize = true;
            this.Item_lb.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.Item_lb.Location = new System.Drawing.Point(12, 51);
            this.Item_lb.Name = "Item_lb";
            this.Item_lb.Size = new System.Drawing.Size(30, 13);
            this.Item_lb.TabIndex = 2;
            this.Item_lb.Text = "Item:";
            this.Item_lb.Click += new System.EventHandler(this.Item_lb_Click);
            // 
            // ProgressBarExport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(362, 106);
            this.ControlBox = false;
            this.Controls.Add(this.Item_lb);
            this.Controls.Add(this.buttonAbort);
            this.Controls.Add(this.progressBarEx);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressBarExport";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Export progress ...";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.ProgressBarExport_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
    /// <summary>
    /// Has the same layout and controls as the export form, with the title "Import progress ...".
    /// Here PerformStep returns nothing, so callers read bAbort directly.
    /// </summary>
    public class ProgressBarClashes : Form
    {
        private System.ComponentModel.IContainer components = null;
        public bool bAbort = false;
        public System.Windows.Forms.ProgressBar progressBarEx;
        public Button buttonAbort;
        public Label Item_lb;

        public ProgressBarClashes()
        {
            InitializeComponent();
        }

        private void ProgressBarExport_Shown(object sender, EventArgs e)
        {
        }

        public void PerformStep(string item)
        {
           Item_lb.Text = item;
           progressBarEx.PerformStep();
           Application.DoEvents();
        }

        /// <summary>
        /// Sets the bar back to 0 and shows the given text.
        /// </summary>
        public void MakeItEmpty(string item)
        {
            Item_lb.Text = item;
            progressBarEx.Value = 0;
            Application.DoEvents();
        }

        /// <summary>
        /// Changes only the label and leaves the bar where it is.
        /// </summary>
        public void PutMassage(string item)
        {
            Item_lb.Text = item;
            Application.DoEvents();
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            bAbort = true;
        }

        private void Item_lb_Click(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBarEx = new System.Windows.Forms.ProgressBar();
            this.buttonAbort = new System.Windows.Forms.Button();
            this.Item_lb = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBarEx
            // 
            this.progressBarEx.Location = new System.Drawing.Point(12, 12);
            this.progressBarEx.Name = "progressBarEx";
            this.progressBarEx.Size = new System.Drawing.Size(340, 23);
            this.progressBarEx.Step = 1;
            this.progressBarEx.TabIndex = 0;
            // 
            // buttonAbort
            // 
            this.buttonAbort.Location = new System.Drawing.Point(277, 71);
            this.buttonAbort.Name = "buttonAbort";
            this.buttonAbort.Size = new System.Drawing.Size(75, 23);
            this.buttonAbort.TabIndex = 1;
            this.buttonAbort.Text = "Abort";
            this.buttonAbort.UseVisualStyleBackColor = true;
            this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
            // 
            // Item_lb
            // 
            this.Item_lb.AutoSize = true;
            this.Item_lb.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.Item_lb.Location = new System.Drawing.Point(12, 51);
            this.Item_lb.Name = "Item_lb";
            this.Item_lb.Size = new System.Drawing.Size(30, 13);
            this.Item_lb.TabIndex = 2;
            this.Item_lb.Text = "Item:";
            this.Item_lb.Click += new System.EventHandler(this.Item_lb_Click);
            // 
            // ProgressBarExport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(362, 106);
            this.ControlBox = false;
            this.Controls.Add(this.Item_lb);
            this.Controls.Add(this.buttonAbort);
            this.Controls.Add(this.progressBarEx);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressBarExport";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Import progress ...";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.ProgressBarExport_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
