/*
 * A small Windows Forms tool that takes one location reading when its button is pressed and shows
 * latitude, longitude, accuracy, an outcome word and the time spent. Each click creates a new
 * CTDLocation and calls its blocking GetLocation on the UI thread, so the window stays
 * unresponsive until the reading completes.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
#endregion

namespace TDLoc
{
    public partial class Form1 : Form
    {
        private RichTextBox richTextBox1;
        private Label label1;
        private TextBox textBox_Latitude;
        private Label label2;
        private TextBox textBox_Longitude;
        private Label label3;
        private TextBox textBox_Accuracy;
        private Label label4;
        private TextBox textBox_Status;
        private Label label5;
        private TextBox textBox_Time;
        private Button buttonGet;
        private Container components;

        public Form1()
        {
            var bHandle = false;
            try
            {
                this.InitializeComponent();
                bHandle = true;
            }
            finally
            {
                // If InitializeComponent throws, the partly built form is released before the
                // exception propagates.
                if (!bHandle)
                {
                    base.Dispose(true);
                }
            }
        }

        private void dispose_managed()
        {
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        private void InitializeComponent()
        {
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_Latitude = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox_Longitude = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBox_Accuracy = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBox_Status = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBox_Time = new System.Windows.Forms.TextBox();
            this.buttonGet = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.richTextBox1.CausesValidation = false;
            this.richTextBox1.Font = new System.Drawing.Font("Meiryo UI", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.richTextBox1.Location = new System.Drawing.Point(3, 2);
            this.richTextBox1.Multiline = false;
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(224, 35);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "位置情報 取得ツール";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 62);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "Latitude";
            // 
            // textBox_Latitude
            // 
            this.textBox_Latitude.Location = new System.Drawing.Point(81, 59);
            this.textBox_Latitude.Name = "textBox_Latitude";
            this.textBox_Latitude.Size = new System.Drawing.Size(100, 19);
            this.textBox_Latitude.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 96);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(54, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "Longitude";
            // 
            // textBox_Longitude
            // 
            this.textBox_Longitude.Location = new System.Drawing.Point(81, 93);
            this.textBox_Longitude.Name = "textBox_Longitude";
            this.textBox_Longitude.Size = new System.Drawing.Size(100, 19);
            this.textBox_Longitude.TabIndex = 4;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 133);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 12);
            this.label3.TabIndex = 3;
            this.label3.Text = "Accuracy";
            // 
            // textBox_Accuracy
            // 
            this.textBox_Accuracy.Location = new System.Drawing.Point(81, 130);
            this.textBox_Accuracy.Name = "textBox_Accuracy";
            this.textBox_Accuracy.Size = new System.Drawing.Size(100, 19);
            this.textBox_Accuracy.TabIndex = 4;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 193);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(38, 12);
            this.label4.TabIndex = 3;
            this.label4.Text = "Status";
            // 
            // textBox_Status
            // 
            this.textBox_Status.Location = new System.Drawing.Point(81, 190);
            this.textBox_Status.Name = "textBox_Status";
            this.textBox_Status.ReadOnly = true;
            this.textBox_Status.Size = new System.Drawing.Size(100, 19);
            this.textBox_Status.TabIndex = 4;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 225);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(56, 12);
            this.label5.TabIndex = 3;
            this.label5.Text = "Time(sec)";
            // 
            // textBox_Time
            // 
            this.textBox_Time.Location = new System.Drawing.Point(81, 222);
            this.textBox_Time.Name = "textBox_Time";
            this.textBox_Time.ReadOnly = true;
            this.textBox_Time.Size = new System.Drawing.Size(100, 19);
            this.textBox_Time.TabIndex = 4;
            // 
            // buttonGet
            // 
            this.buttonGet.Location = new System.Drawing.Point(81, 261);
            this.buttonGet.Name = "buttonGet";
            this.buttonGet.Size = new System.Drawing.Size(75, 23);
            this.buttonGet.TabIndex = 5;
            this.buttonGet.Text = "Get location";
            this.buttonGet.UseVisualStyleBackColor = true;
            this.buttonGet.Click += new System.EventHandler(this.buttonGet_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(240, 296);
            this.Controls.Add(this.buttonGet);
            this.Controls.Add(this.textBox_Time);
            this.Controls.Add(this.textBox_Status);
            this.Controls.Add(this.textBox_Accuracy);
            this.Controls.Add(this.textBox_Longitude);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox_Latitude);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.richTextBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "TrustDelete: Location Tool";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// One reading; the user asked for it, so the permission prompt is not suppressed.
        /// </summary>
        private unsafe void buttonGet_Click(object sender, EventArgs e)
        {
            double dLatitude = 0, dLongitude = 0, dAccuracy = 0;
            // A new instance per click starts the timeout and denied flags false, so the status
            // reflects only this click.
            var clsLocation = new CTDLocation();

            this.textBox_Latitude.Text = this.textBox_Longitude.Text = this.textBox_Accuracy.Text = "";
            // This can block for about 25 s with the default retry counts.
            if (clsLocation.GetLocation(false, &dLatitude, &dLongitude, &dAccuracy))
            {
                this.textBox_Latitude.Text = dLatitude.ToString("0.00000");
                this.textBox_Longitude.Text = dLongitude.ToString("0.00000");
                this.textBox_Accuracy.Text = dAccuracy.ToString();
                this.textBox_Status.Text = "OK";
            }
            else if (clsLocation.IsDenied())
            {
                // Checked before timeout, because a denied permission can also leave the poll
                // without an ending status.
                this.textBox_Status.Text = "denied";
            }
            else if (clsLocation.IsTimeOut())
            {
                this.textBox_Status.Text = "time-out";
            }
            else
            {
                // Remaining case: the location service reported Disabled.
                this.textBox_Status.Text = "disabled";
            }
            // Milliseconds are shown as seconds, for example 1234 becomes "1.234".
            this.textBox_Time.Text = (clsLocation.GetSpendTime() / 1000.0).ToString("0.000");
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    dispose_managed();
                }
                finally
                {
                    // Base disposal runs even if releasing components throws.
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
