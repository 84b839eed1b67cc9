namespace TubeScanCalib
{
    partial class SerialNumber
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.butOK = new System.Windows.Forms.Button();
            this.txbTextDisplay = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.butESC = new System.Windows.Forms.Button();
            this.cbxCreateCopy = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // butOK
            // 
            this.butOK.BackColor = System.Drawing.Color.Transparent;
            this.butOK.BackgroundImage = global::TubeScanCalib.Properties.Resources.button_ok;
            this.butOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butOK.FlatAppearance.BorderSize = 0;
            this.butOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butOK.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butOK.Location = new System.Drawing.Point(214, 131);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(70, 70);
            this.butOK.TabIndex = 78;
            this.butOK.UseVisualStyleBackColor = false;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // txbTextDisplay
            // 
            this.txbTextDisplay.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txbTextDisplay.Location = new System.Drawing.Point(12, 25);
            this.txbTextDisplay.Name = "txbTextDisplay";
            this.txbTextDisplay.Size = new System.Drawing.Size(270, 24);
            this.txbTextDisplay.TabIndex = 79;
            this.txbTextDisplay.Click += new System.EventHandler(this.txbTextDisplay_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Red;
            this.label1.Location = new System.Drawing.Point(12, 52);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(267, 16);
            this.label1.TabIndex = 80;
            this.label1.Text = "Click textbox to append serial number";
            // 
            // butESC
            // 
            this.butESC.BackColor = System.Drawing.Color.Transparent;
            this.butESC.BackgroundImage = global::TubeScanCalib.Properties.Resources.butCancel;
            this.butESC.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butESC.FlatAppearance.BorderSize = 0;
            this.butESC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butESC.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butESC.Location = new System.Drawing.Point(125, 131);
            this.butESC.Name = "butESC";
            this.butESC.Size = new System.Drawing.Size(70, 70);
            this.butESC.TabIndex = 81;
            this.butESC.UseVisualStyleBackColor = false;
            this.butESC.Click += new System.EventHandler(this.butESC_Click);
            // 
            // cbxCreateCopy
            // 
            this.cbxCreateCopy.AutoSize = true;
            this.cbxCreateCopy.Checked = true;
            this.cbxCreateCopy.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxCreateCopy.Location = new System.Drawing.Point(13, 83);
            this.cbxCreateCopy.Name = "cbxCreateCopy";
            this.cbxCreateCopy.Size = new System.Drawing.Size(187, 17);
            this.cbxCreateCopy.TabIndex = 82;
            this.cbxCreateCopy.Text = "Always create copy to whtbal.bmp";
            this.cbxCreateCopy.UseVisualStyleBackColor = true;
            this.cbxCreateCopy.CheckedChanged += new System.EventHandler(this.cbxCreateCopy_CheckedChanged);
            // 
            // SerialNumber
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(215)))), ((int)(((byte)(222)))), ((int)(((byte)(227)))));
            this.ClientSize = new System.Drawing.Size(296, 213);
            this.ControlBox = false;
            this.Controls.Add(this.cbxCreateCopy);
            this.Controls.Add(this.butESC);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txbTextDisplay);
            this.Controls.Add(this.butOK);
            this.MinimizeBox = false;
            this.Name = "SerialNumber";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Input Serial Number";
            this.Load += new System.EventHandler(this.SerialNumber_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        internal System.Windows.Forms.Button butOK;
        public System.Windows.Forms.TextBox txbTextDisplay;
        private System.Windows.Forms.Label label1;
        internal System.Windows.Forms.Button butESC;
        private System.Windows.Forms.CheckBox cbxCreateCopy;
    }
}
