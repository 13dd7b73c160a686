/*
 * Shows a fixed dialog with a notice built from static licence flags, then closes itself after a
 * timeout or when OK is pressed. The constructor builds the controls and then fills the labels.
 * OnShown starts a one-shot timer whose handler closes the form on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows.Forms;

namespace xDRARIRAWebDaemonLib.Forms
{
    public class frmDemoMessage : Form
    {
        /// <summary>
        /// Created in OnShown, so it stays null until the form is first shown.
        /// </summary>
        private System.Timers.Timer showTimer;
        private IContainer components;
        private Label label1;
        private Label lblLicencedFor;
        private Label lblNotice;
        private Button btnOK;

        public frmDemoMessage()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes to labels that
            // InitializeComponent creates; running it earlier would hit null references.
            SetInfo();
        }

        protected override void OnShown(EventArgs e)
        {
            // The base call raises the Shown event before the countdown starts.
            base.OnShown(e);

            showTimer = new System.Timers.Timer();
            // The timer fires once only.
            showTimer.AutoReset = false;
            showTimer.Elapsed += new ElapsedEventHandler((sender, args) =>
            {
                // Elapsed runs on a thread-pool thread. If the form was already closed or has no
                // handle, Invoke cannot be used, so the timeout does nothing.
                if (!IsHandleCreated || IsDisposed)
                {
                    return;
                }
                // Close has to run on the UI thread, so the call is marshalled there.
                if (InvokeRequired)
                {
                    // Invoke blocks the timer thread until Close has finished on the UI thread.
                    Invoke((MethodInvoker)(() =>
                    {
                        Close();
                    }));
                    return;
                }
                // Reached only when the handler already runs on the UI thread.
                Close();
            });
            // 15 * 1000 = 15000 ms.
            showTimer.Interval = 15 * 1000;
            showTimer.Start();
        }

        private void SetInfo()
        {
            // Demo wins if both flags are set. If neither is set, the labels keep their designer
            // text.
            if (SettingCommon.DRARIRALicenseClass.ms_bIsDemoVersion)
            {
                lblLicencedFor.Text = "DEMO";
                lblNotice.Text = Ressourcen.Localization.WebDaemon.strNoticeDemo;
            }
            else if (SettingCommon.DRARIRALicenseClass.ms_bIsLicenseExpired)
            {
                // In the expired case the licensed-for label shows the company string instead of
                // "DEMO".
                lblLicencedFor.Text = SettingCommon.DRARIRALicenseClass.ms_strCompany;
                lblNotice.Text = Ressourcen.Localization.WebDaemon.strNoticeLicenseExpired;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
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
        /// ApplyResources loads each control's text and layout from the form's resources, keyed by
        /// control name, with "$this" used for the form itself.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmDemoMessage));
            label1 = new Label();
            lblLicencedFor = new Label();
            lblNotice = new Label();
            btnOK = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // lblLicencedFor
            // 
            resources.ApplyResources(lblLicencedFor, "lblLicencedFor");
            lblLicencedFor.Name = "lblLicencedFor";
            // 
            // lblNotice
            // 
            resources.ApplyResources(lblNotice, "lblNotice");
            lblNotice.Name = "lblNotice";
            // 
            // btnOK
            // 
            resources.ApplyResources(btnOK, "btnOK");
            btnOK.Name = "btnOK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += new EventHandler(btnOK_Click);
            // 
            // frmDemoMessage
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(btnOK);
            Controls.Add(lblNotice);
            Controls.Add(lblLicencedFor);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmDemoMessage";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
