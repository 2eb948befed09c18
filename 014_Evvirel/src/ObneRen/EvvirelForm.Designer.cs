using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Tekla.Structures.Dialog;
using Tekla.Structures.Dialog.UIControls;
using ObneRen;
namespace ObneRen
{
    public class EvvirelForm : PluginFormBase
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;

        public UserAction m_action { get; set; }

        public EvvirelForm()
        {
            InitializeComponent();
            this.m_action = UserAction.None;
        }

        void OnExportClick(object sender, System.EventArgs e)
        {
            m_action = UserAction.Expor;
            this.Close();
        }

        void OnIssueTrackerClick(object sender, System.EventArgs e)
        {
            m_action = UserAction.IssueTracker;
            this.Close();
        }

        void OnNewIssueClick(object sender, System.EventArgs e)
        {
            m_action = UserAction.NewIssue;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing && (this.components != null)))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EvvirelForm));
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // button1
            //
            this.structuresExtender.SetAttributeName(this.button1, null);
            this.structuresExtender.SetAttributeTypeName(this.button1, null);
            this.button1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.structuresExtender.SetBindPropertyName(this.button1, null);
            this.button1.Image = global::ObneRen.Resource.export3d;
            this.button1.Location = new System.Drawing.Point(0, 0);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(77, 87);
            this.button1.TabIndex = 0;
            this.button1.Text = "Export to Evvirel";
            this.button1.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.OnExportClick);
            //
            // button2
            //
            this.structuresExtender.SetAttributeName(this.button2, null);
            this.structuresExtender.SetAttributeTypeName(this.button2, null);
            this.structuresExtender.SetBindPropertyName(this.button2, null);
            this.button2.Image = global::ObneRen.Resource.issue_tracker;
            this.button2.Location = new System.Drawing.Point(83, 0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(77, 87);
            this.button2.TabIndex = 1;
            this.button2.Text = "Issue Tracker";
            this.button2.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.OnIssueTrackerClick);
            //
            // button3
            //
            this.structuresExtender.SetAttributeName(this.button3, null);
            this.structuresExtender.SetAttributeTypeName(this.button3, null);
            this.structuresExtender.SetBindPropertyName(this.button3, null);
            this.button3.Image = global::ObneRen.Resource.new_issue;
            this.button3.Location = new System.Drawing.Point(166, 0);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(77, 87);
            this.button3.TabIndex = 2;
            this.button3.Text = "New Issue";
            this.button3.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.OnNewIssueClick);
            //
            // EvvirelForm
            //
            this.structuresExtender.SetAttributeName(this, null);
            this.structuresExtender.SetAttributeTypeName(this, null);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.structuresExtender.SetBindPropertyName(this, null);
            this.ClientSize = new System.Drawing.Size(243, 86);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EvvirelForm";
            this.Text = "Tekla to Evvirel";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
