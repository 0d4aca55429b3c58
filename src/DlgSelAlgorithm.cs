/*
 * Collects a drawing method and its settings, and exposes them as read-only properties that read
 * the controls each time they are accessed. Option maps the checked radio button to a number.
 * Multiplier stays within the spin box's 1 to 1000. Xc, Yc and Radius parse their text boxes only
 * when read, so bad text throws at that point rather than when OK is pressed. OK carries
 * DialogResult.OK and is the AcceptButton, so pressing Enter also closes the dialog with OK.
 */
using System;
using System.Windows.Forms;

namespace MandelbrotMP
{
    /// <summary>
    /// Asks for the algorithm and the drawing settings. Option stays 0 until a method is picked,
    /// so the caller opens the dialog again.
    /// </summary>
    public class DlgSelAlgorithm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.RadioButton rbSingle;
        private System.Windows.Forms.RadioButton rbParallel;
        private System.Windows.Forms.RadioButton rbParallel2;
        private System.Windows.Forms.RadioButton rbOpenCL;
        private System.Windows.Forms.Label lblMultiplier;
        private System.Windows.Forms.NumericUpDown nudMultiplier;
        private System.Windows.Forms.Label lblRadius;
        private System.Windows.Forms.TextBox txtRadius;
        private System.Windows.Forms.Label lblXc;
        private System.Windows.Forms.TextBox txtXc;
        private System.Windows.Forms.Label lblYc;
        private System.Windows.Forms.TextBox txtYc;
        private System.Windows.Forms.CheckBox chkLog;
        private System.Windows.Forms.CheckBox chkSaveTime;
        private System.Windows.Forms.CheckBox chkTravelling;
        private System.Windows.Forms.CheckBox chkReset;
        private System.Windows.Forms.Button btnOK;

        public DlgSelAlgorithm()
        {
            // Creates the controls; the text boxes filled in below are null until this has run.
            InitializeComponent();
            // The startup centre of Mandelbrot, written in the current culture as the getters parse it.
            txtXc.Text = (-2.3).ToString();
            txtYc.Text = (-1.1).ToString();
        }

        /// <summary>
        /// 1 single thread, 2 parallel pixels, 3 parallel rows, 4 OpenCL; 0 while none is chosen.
        /// </summary>
        public int Option
        {
            get
            {
                // Radio buttons on one form uncheck each other and none starts checked, so at most
                // one of these branches matches.
                if (rbSingle.Checked) return 1;
                if (rbParallel.Checked) return 2;
                if (rbParallel2.Checked) return 3;
                if (rbOpenCL.Checked) return 4;
                return 0;
            }
        }

        /// <summary>
        /// Multiplies the 1786 iterations of the colour table.
        /// </summary>
        public int Multiplier => (int)nudMultiplier.Value;
        public bool Log => chkLog.Checked;
        public bool SaveTime => chkSaveTime.Checked;
        public bool Travelling => chkTravelling.Checked;
        public bool Reset => chkReset.Checked;
        // Parsed in the current culture; a wrong number throws inside the caller's try.
        public double Xc => double.Parse(txtXc.Text);
        public double Yc => double.Parse(txtYc.Text);
        /// <summary>
        /// Accepts only an integer within int's range, starting from the designer's 10000; other
        /// text throws FormatException or OverflowException here.
        /// </summary>
        public int Radius => int.Parse(txtRadius.Text);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// nudMultiplier sits between BeginInit and EndInit so that its bounds and starting value
        /// are applied together.
        /// </summary>
        private void InitializeComponent()
        {
            this.rbSingle = new System.Windows.Forms.RadioButton();
            this.rbParallel = new System.Windows.Forms.RadioButton();
            this.rbParallel2 = new System.Windows.Forms.RadioButton();
            this.rbOpenCL = new System.Windows.Forms.RadioButton();
            this.lblMultiplier = new System.Windows.Forms.Label();
            this.nudMultiplier = new System.Windows.Forms.NumericUpDown();
            this.lblRadius = new System.Windows.Forms.Label();
            this.txtRadius = new System.Windows.Forms.TextBox();
            this.lblXc = new System.Windows.Forms.Label();
            this.txtXc = new System.Windows.Forms.TextBox();
            this.lblYc = new System.Windows.Forms.Label();
            this.txtYc = new System.Windows.Forms.TextBox();
            this.chkLog = new System.Windows.Forms.CheckBox();
            this.chkSaveTime = new System.Windows.Forms.CheckBox();
            this.chkTravelling = new System.Windows.Forms.CheckBox();
            this.chkReset = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudMultiplier)).BeginInit();
            this.SuspendLayout();
            // 
            // rbSingle
            // 
            this.rbSingle.Location = new System.Drawing.Point(12, 12);
            this.rbSingle.Name = "rbSingle";
            this.rbSingle.Size = new System.Drawing.Size(200, 20);
            this.rbSingle.Text = "1 - Single thread";
            // 
            // rbParallel
            // 
            this.rbParallel.Location = new System.Drawing.Point(12, 36);
            this.rbParallel.Name = "rbParallel";
            this.rbParallel.Size = new System.Drawing.Size(200, 20);
            this.rbParallel.Text = "2 - Parallel pixels";
            // 
            // rbParallel2
            // 
            this.rbParallel2.Location = new System.Drawing.Point(12, 60);
            this.rbParallel2.Name = "rbParallel2";
            this.rbParallel2.Size = new System.Drawing.Size(200, 20);
            this.rbParallel2.Text = "3 - Parallel rows";
            // 
            // rbOpenCL
            // 
            this.rbOpenCL.Location = new System.Drawing.Point(12, 84);
            this.rbOpenCL.Name = "rbOpenCL";
            this.rbOpenCL.Size = new System.Drawing.Size(200, 20);
            this.rbOpenCL.Text = "4 - OpenCL GPU";
            // 
            // lblMultiplier
            // 
            this.lblMultiplier.Location = new System.Drawing.Point(12, 116);
            this.lblMultiplier.Name = "lblMultiplier";
            this.lblMultiplier.Size = new System.Drawing.Size(80, 20);
            this.lblMultiplier.Text = "Multiplier";
            // 
            // nudMultiplier
            // 
            this.nudMultiplier.Location = new System.Drawing.Point(100, 114);
            this.nudMultiplier.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.nudMultiplier.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudMultiplier.Name = "nudMultiplier";
            this.nudMultiplier.Size = new System.Drawing.Size(112, 20);
            this.nudMultiplier.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // lblRadius
            // 
            this.lblRadius.Location = new System.Drawing.Point(12, 142);
            this.lblRadius.Name = "lblRadius";
            this.lblRadius.Size = new System.Drawing.Size(80, 20);
            this.lblRadius.Text = "Radius";
            // 
            // txtRadius
            // 
            this.txtRadius.Location = new System.Drawing.Point(100, 140);
            this.txtRadius.Name = "txtRadius";
            this.txtRadius.Size = new System.Drawing.Size(112, 20);
            this.txtRadius.Text = "10000";
            // 
            // lblXc
            // 
            this.lblXc.Location = new System.Drawing.Point(12, 168);
            this.lblXc.Name = "lblXc";
            this.lblXc.Size = new System.Drawing.Size(80, 20);
            this.lblXc.Text = "Xc";
            // 
            // txtXc
            // 
            this.txtXc.Location = new System.Drawing.Point(100, 166);
            this.txtXc.Name = "txtXc";
            this.txtXc.Size = new System.Drawing.Size(112, 20);
            // 
            // lblYc
            // 
            this.lblYc.Location = new System.Drawing.Point(12, 194);
            this.lblYc.Name = "lblYc";
            this.lblYc.Size = new System.Drawing.Size(80, 20);
            this.lblYc.Text = "Yc";
            // 
            // txtYc
            // 
            this.txtYc.Location = new System.Drawing.Point(100, 192);
            this.txtYc.Name = "txtYc";
            this.txtYc.Size = new System.Drawing.Size(112, 20);
            // 
            // chkLog
            // 
            this.chkLog.Location = new System.Drawing.Point(12, 222);
            this.chkLog.Name = "chkLog";
            this.chkLog.Size = new System.Drawing.Size(100, 20);
            this.chkLog.Text = "Log";
            // 
            // chkSaveTime
            // 
            this.chkSaveTime.Location = new System.Drawing.Point(112, 222);
            this.chkSaveTime.Name = "chkSaveTime";
            this.chkSaveTime.Size = new System.Drawing.Size(100, 20);
            this.chkSaveTime.Text = "Save times";
            // 
            // chkTravelling
            // 
            this.chkTravelling.Location = new System.Drawing.Point(12, 246);
            this.chkTravelling.Name = "chkTravelling";
            this.chkTravelling.Size = new System.Drawing.Size(100, 20);
            this.chkTravelling.Text = "Travelling";
            // 
            // chkReset
            // 
            this.chkReset.Location = new System.Drawing.Point(112, 246);
            this.chkReset.Name = "chkReset";
            this.chkReset.Size = new System.Drawing.Size(100, 20);
            this.chkReset.Text = "Reset";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(137, 276);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            // 
            // DlgSelAlgorithm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(224, 311);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.rbSingle, this.rbParallel, this.rbParallel2, this.rbOpenCL,
                this.lblMultiplier, this.nudMultiplier, this.lblRadius, this.txtRadius,
                this.lblXc, this.txtXc, this.lblYc, this.txtYc,
                this.chkLog, this.chkSaveTime, this.chkTravelling, this.chkReset, this.btnOK });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgSelAlgorithm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select algorithm";
            ((System.ComponentModel.ISupportInitialize)(this.nudMultiplier)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
