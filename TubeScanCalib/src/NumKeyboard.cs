/*
 * Shows a borderless on-screen numeric keypad for entering one number. Each digit, point and minus
 * key edits a private text buffer and copies it into the display box. OK parses that buffer as
 * both a float and an int, and a parse that fails keeps the matching old value. ESC copies both
 * old values into the results. Both keys close the form, so old_float_value and old_int_value must
 * be set before it is shown, and the new_ fields are read after it closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using TubeScanCalib.Properties;

namespace TubeScanCalib
{
    public class NumKeyboard : System.Windows.Forms.Form
    {

        /// <summary>
        /// Holds the digits entered so far and starts empty. Every key handler edits it and then
        /// mirrors it into txbTextDisplay. Text typed straight into the box is never read back,
        /// because only this buffer is parsed.
        /// </summary>
        private string textNumericKbd = "";

        /// <summary>
        /// Holds the results. OK fills them by parsing the buffer, and ESC fills them from the old
        /// values.
        /// </summary>
        public float new_float_value;
        /// <summary>
        /// Serves as the fallback for a failed integer parse and for ESC. Left unset, it is 0.
        /// </summary>
        public int old_int_value;
        public int new_int_value;
        public float old_float_value { get; set; }

        System.ComponentModel.IContainer components;
        internal System.Windows.Forms.Button butMinus;
        internal System.Windows.Forms.Button butESC;
        internal System.Windows.Forms.Button butOK;
        internal System.Windows.Forms.Button butDecPoint;
        internal System.Windows.Forms.Button butLet0;
        internal System.Windows.Forms.Button butLet9;
        internal System.Windows.Forms.Button butLet8;
        internal System.Windows.Forms.Button butLet7;
        internal System.Windows.Forms.Button butLet6;
        internal System.Windows.Forms.Button butLetDel;
        public System.Windows.Forms.TextBox txbTextDisplay;
        internal System.Windows.Forms.Button butLet5;
        internal System.Windows.Forms.Button butLet4;
        internal System.Windows.Forms.Button butLet3;
        internal System.Windows.Forms.Button butLet2;
        internal System.Windows.Forms.Button butLet1;

        private void NumKeyboard_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// With the invariant culture, only '.' counts as the decimal separator, whatever the
        /// system locale. An empty buffer, "-" alone or "1.2.3" throws, and the previous value is
        /// kept.
        /// </summary>
        private void convert_to_float()
        {
            try
            {
                new_float_value = float.Parse(textNumericKbd, CultureInfo.InvariantCulture);
            }
            catch
            {
                new_float_value = old_float_value;
            }
        }


        /// <summary>
        /// Parses the same buffer as the float conversion. So "12.5" gives float 12.5 but fails
        /// here, which leaves new_int_value equal to old_int_value.
        /// </summary>
        private void convert_to_int()
        {
            try
            {
                new_int_value = int.Parse(textNumericKbd, CultureInfo.InvariantCulture);
            }
            catch
            {
                new_int_value = old_int_value;               
            }
        }


        public NumKeyboard()
        {
            InitializeComponent();
        }

        // очередная кнопка нажата
        private void butLet1_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "1";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet2_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "2";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet3_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "3";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet4_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "4";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet5_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "5";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet6_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "6";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet7_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "7";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet8_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "8";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet9_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "9";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butLet0_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += "0";
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butDecPoint_Click(object sender, System.EventArgs e)
        {
            textNumericKbd += ".";
            txbTextDisplay.Text = textNumericKbd;
        }


        /// <summary>
        /// Works as backspace and drops the last character. On an empty buffer it only refreshes
        /// the display.
        /// </summary>
        private void butLetDel_Click(object sender, System.EventArgs e)
        {
            int len = textNumericKbd.Length;
            if (len > 0)
            {
                textNumericKbd = textNumericKbd.Remove(len - 1, 1);
            }
            txbTextDisplay.Text = textNumericKbd;
        }

        private void butESC_Click(object sender, System.EventArgs e)
        {
            new_float_value = old_float_value;
            new_int_value = old_int_value;
            Close();
        }

        /// <summary>
        /// Runs both conversions on every OK, so either result field is valid afterwards.
        /// </summary>
        private void butOK_Click(object sender, System.EventArgs e)
        {
            convert_to_float();
            convert_to_int();
            Close();
        }

        /// <summary>
        /// Toggles the sign. Trim strips '-' from both ends, so "-5" becomes "5". Otherwise a
        /// leading '-' is added, even to an empty buffer.
        /// </summary>
        private void butMinus_Click(object sender, System.EventArgs e)
        {
            if (textNumericKbd.StartsWith("-"))
            {
                textNumericKbd = textNumericKbd.Trim(new char[] { '-' });
            }
            else
            {
                textNumericKbd = "-" + textNumericKbd;
            }
            txbTextDisplay.Text = textNumericKbd;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out 40x40 keys in three columns: 1-3 at y 50, 4-6 at 100, 7-9 at 150, then 0, point
        /// and minus at 200. Del sits beside the display, and ESC and OK are 70x70 keys on the
        /// right. Each key's Click goes to its handler above.
        /// </summary>
        private void InitializeComponent()
        {
            this.butMinus = new System.Windows.Forms.Button();
            this.butESC = new System.Windows.Forms.Button();
            this.txbTextDisplay = new System.Windows.Forms.TextBox();
            this.butOK = new System.Windows.Forms.Button();
            this.butDecPoint = new System.Windows.Forms.Button();
            this.butLet0 = new System.Windows.Forms.Button();
            this.butLet9 = new System.Windows.Forms.Button();
            this.butLet8 = new System.Windows.Forms.Button();
            this.butLet7 = new System.Windows.Forms.Button();
            this.butLet6 = new System.Windows.Forms.Button();
            this.butLetDel = new System.Windows.Forms.Button();
            this.butLet5 = new System.Windows.Forms.Button();
            this.butLet4 = new System.Windows.Forms.Button();
            this.butLet3 = new System.Windows.Forms.Button();
            this.butLet2 = new System.Windows.Forms.Button();
            this.butLet1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // butMinus
            // 
            this.butMinus.BackColor = System.Drawing.Color.Transparent;
            this.butMinus.BackgroundImage = Resources.but_minus;
            this.butMinus.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butMinus.FlatAppearance.BorderSize = 0;
            this.butMinus.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butMinus.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butMinus.Location = new System.Drawing.Point(110, 200);
            this.butMinus.Name = "butMinus";
            this.butMinus.Size = new System.Drawing.Size(40, 40);
            this.butMinus.TabIndex = 78;
            this.butMinus.UseVisualStyleBackColor = false;
            this.butMinus.Click += new System.EventHandler(this.butMinus_Click);
            // 
            // butESC
            // 
            this.butESC.BackColor = System.Drawing.Color.Transparent;
            this.butESC.BackgroundImage = Resources.butCancel;
            this.butESC.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butESC.FlatAppearance.BorderSize = 0;
            this.butESC.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butESC.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butESC.Location = new System.Drawing.Point(170, 94);
            this.butESC.Name = "butESC";
            this.butESC.Size = new System.Drawing.Size(70, 70);
            this.butESC.TabIndex = 76;
            this.butESC.UseVisualStyleBackColor = false;
            this.butESC.Click += new System.EventHandler(this.butESC_Click);
            // 
            // txbTextDisplay
            // 
            this.txbTextDisplay.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txbTextDisplay.Location = new System.Drawing.Point(10, 10);
            this.txbTextDisplay.Name = "txbTextDisplay";
            this.txbTextDisplay.Size = new System.Drawing.Size(140, 24);
            this.txbTextDisplay.TabIndex = 68;
            this.txbTextDisplay.TextAlign = HorizontalAlignment.Right;
            // 
            // butOK
            // 
            this.butOK.BackColor = System.Drawing.Color.Transparent;
            this.butOK.BackgroundImage = Resources.button_ok;
            this.butOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butOK.FlatAppearance.BorderSize = 0;
            this.butOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butOK.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butOK.Location = new System.Drawing.Point(170, 170);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(70, 70);
            this.butOK.TabIndex = 77;
            this.butOK.UseVisualStyleBackColor = false;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // butDecPoint
            // 
            this.butDecPoint.BackColor = System.Drawing.Color.Transparent;
            this.butDecPoint.BackgroundImage = Resources.butLetPoint;
            this.butDecPoint.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butDecPoint.FlatAppearance.BorderSize = 0;
            this.butDecPoint.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butDecPoint.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butDecPoint.Location = new System.Drawing.Point(60, 200);
            this.butDecPoint.Name = "butDecPoint";
            this.butDecPoint.Size = new System.Drawing.Size(40, 40);
            this.butDecPoint.TabIndex = 75;
            this.butDecPoint.UseVisualStyleBackColor = false;
            this.butDecPoint.Click += new System.EventHandler(this.butDecPoint_Click);
            // 
            // butLet0
            // 
            this.butLet0.BackColor = System.Drawing.Color.Transparent;
            this.butLet0.BackgroundImage = Resources.but0;
            this.butLet0.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet0.FlatAppearance.BorderSize = 0;
            this.butLet0.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet0.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet0.Location = new System.Drawing.Point(10, 200);
            this.butLet0.Name = "butLet0";
            this.butLet0.Size = new System.Drawing.Size(40, 40);
            this.butLet0.TabIndex = 74;
            this.butLet0.UseVisualStyleBackColor = false;
            this.butLet0.Click += new System.EventHandler(this.butLet0_Click);
            // 
            // butLet9
            // 
            this.butLet9.BackColor = System.Drawing.Color.Transparent;
            this.butLet9.BackgroundImage = Resources.but9;
            this.butLet9.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet9.FlatAppearance.BorderSize = 0;
            this.butLet9.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet9.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet9.Location = new System.Drawing.Point(110, 150);
            this.butLet9.Name = "butLet9";
            this.butLet9.Size = new System.Drawing.Size(40, 40);
            this.butLet9.TabIndex = 73;
            this.butLet9.UseVisualStyleBackColor = false;
            this.butLet9.Click += new System.EventHandler(this.butLet9_Click);
            // 
            // butLet8
            // 
            this.butLet8.BackColor = System.Drawing.Color.Transparent;
            this.butLet8.BackgroundImage = Resources.but8;
            this.butLet8.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet8.FlatAppearance.BorderSize = 0;
            this.butLet8.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet8.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet8.Location = new System.Drawing.Point(60, 150);
            this.butLet8.Name = "butLet8";
            this.butLet8.Size = new System.Drawing.Size(40, 40);
            this.butLet8.TabIndex = 72;
            this.butLet8.UseVisualStyleBackColor = false;
            this.butLet8.Click += new System.EventHandler(this.butLet8_Click);
            // 
            // butLet7
            // 
            this.butLet7.BackColor = System.Drawing.Color.Transparent;
            this.butLet7.BackgroundImage = Resources.but7;
            this.butLet7.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet7.FlatAppearance.BorderSize = 0;
            this.butLet7.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet7.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet7.Location = new System.Drawing.Point(10, 150);
            this.butLet7.Name = "butLet7";
            this.butLet7.Size = new System.Drawing.Size(40, 40);
            this.butLet7.TabIndex = 71;
            this.butLet7.UseVisualStyleBackColor = false;
            this.butLet7.Click += new System.EventHandler(this.butLet7_Click);
            // 
            // butLet6
            // 
            this.butLet6.BackColor = System.Drawing.Color.Transparent;
            this.butLet6.BackgroundImage = Resources.but6;
            this.butLet6.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet6.FlatAppearance.BorderSize = 0;
            this.butLet6.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet6.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet6.Location = new System.Drawing.Point(110, 100);
            this.butLet6.Name = "butLet6";
            this.butLet6.Size = new System.Drawing.Size(40, 40);
            this.butLet6.TabIndex = 70;
            this.butLet6.UseVisualStyleBackColor = false;
            this.butLet6.Click += new System.EventHandler(this.butLet6_Click);
            // 
            // butLetDel
            // 
            this.butLetDel.BackColor = System.Drawing.Color.Transparent;
            this.butLetDel.BackgroundImage = Resources.butLetDel;
            this.butLetDel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLetDel.FlatAppearance.BorderSize = 0;
            this.butLetDel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLetDel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLetDel.Location = new System.Drawing.Point(170, 10);
            this.butLetDel.Name = "butLetDel";
            this.butLetDel.Size = new System.Drawing.Size(40, 25);
            this.butLetDel.TabIndex = 69;
            this.butLetDel.UseVisualStyleBackColor = false;
            this.butLetDel.Click += new System.EventHandler(this.butLetDel_Click);
            // 
            // butLet5
            // 
            this.butLet5.BackColor = System.Drawing.Color.Transparent;
            this.butLet5.BackgroundImage = Resources.but5;
            this.butLet5.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet5.FlatAppearance.BorderSize = 0;
            this.butLet5.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet5.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet5.Location = new System.Drawing.Point(60, 100);
            this.butLet5.Name = "butLet5";
            this.butLet5.Size = new System.Drawing.Size(40, 40);
            this.butLet5.TabIndex = 67;
            this.butLet5.UseVisualStyleBackColor = false;
            this.butLet5.Click += new System.EventHandler(this.butLet5_Click);
            // 
            // butLet4
            // 
            this.butLet4.BackColor = System.Drawing.Color.Transparent;
            this.butLet4.BackgroundImage = Resources.but4;
            this.butLet4.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet4.FlatAppearance.BorderSize = 0;
            this.butLet4.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet4.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet4.Location = new System.Drawing.Point(10, 100);
            this.butLet4.Name = "butLet4";
            this.butLet4.Size = new System.Drawing.Size(40, 40);
            this.butLet4.TabIndex = 66;
            this.butLet4.UseVisualStyleBackColor = false;
            this.butLet4.Click += new System.EventHandler(this.butLet4_Click);
            // 
            // butLet3
            // 
            this.butLet3.BackColor = System.Drawing.Color.Transparent;
            this.butLet3.BackgroundImage = Resources.but3;
            this.butLet3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet3.FlatAppearance.BorderSize = 0;
            this.butLet3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet3.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet3.Location = new System.Drawing.Point(110, 50);
            this.butLet3.Name = "butLet3";
            this.butLet3.Size = new System.Drawing.Size(40, 40);
            this.butLet3.TabIndex = 65;
            this.butLet3.UseVisualStyleBackColor = false;
            this.butLet3.Click += new System.EventHandler(this.butLet3_Click);
            // 
            // butLet2
            // 
            this.butLet2.BackColor = System.Drawing.Color.Transparent;
            this.butLet2.BackgroundImage = Resources.but2;
            this.butLet2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet2.FlatAppearance.BorderSize = 0;
            this.butLet2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet2.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet2.Location = new System.Drawing.Point(60, 50);
            this.butLet2.Name = "butLet2";
            this.butLet2.Size = new System.Drawing.Size(40, 40);
            this.butLet2.TabIndex = 64;
            this.butLet2.UseVisualStyleBackColor = false;
            this.butLet2.Click += new System.EventHandler(this.butLet2_Click);
            // 
            // butLet1
            // 
            this.butLet1.BackColor = System.Drawing.Color.Transparent;
            this.butLet1.BackgroundImage = Resources.but1;
            this.butLet1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.butLet1.FlatAppearance.BorderSize = 0;
            this.butLet1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butLet1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLet1.Location = new System.Drawing.Point(10, 50);
            this.butLet1.Name = "butLet1";
            this.butLet1.Size = new System.Drawing.Size(40, 40);
            this.butLet1.TabIndex = 63;
            this.butLet1.UseVisualStyleBackColor = false;
            this.butLet1.Click += new System.EventHandler(this.butLet1_Click);
            // 
            // NumKeyboard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(215, 222, 227);
            this.ClientSize = new System.Drawing.Size(255, 255);
            this.Controls.Add(this.butMinus);
            this.Controls.Add(this.butESC);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butDecPoint);
            this.Controls.Add(this.butLet0);
            this.Controls.Add(this.butLet9);
            this.Controls.Add(this.butLet8);
            this.Controls.Add(this.butLet7);
            this.Controls.Add(this.butLet6);
            this.Controls.Add(this.butLetDel);
            this.Controls.Add(this.txbTextDisplay);
            this.Controls.Add(this.butLet5);
            this.Controls.Add(this.butLet4);
            this.Controls.Add(this.butLet3);
            this.Controls.Add(this.butLet2);
            this.Controls.Add(this.butLet1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "NumKeyboard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "NumKeyboard";
            this.Load += new System.EventHandler(this.NumKeyboard_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

}
