/*
 * Lets the operator enter a serial number for the white-balance bitmap and confirm or cancel
 * saving it. The text box shows the path of that bitmap in the config folder, with the current
 * serial inserted before ".bmp". Clicking the box opens a numeric keypad, stores the result in
 * Globals.SerialNumber and refreshes the path. OK sets Globals.bSaveImage, Cancel clears the
 * serial, and the checkbox mirrors Globals.bCopyImage, so the caller reads these globals after the
 * dialog closes.
 */
using System;

using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace TubeScanCalib
{
    public partial class SerialNumber : Form
    {
        public SerialNumber()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The keypad always starts from 0, and the integer it returns becomes the serial as text.
        /// </summary>
        private void txbTextDisplay_Click(object sender, EventArgs e)
        {

            // File name with extension
            String pos_defect_file = Path.Combine(Globals.pathRenlatixConfig, Globals.WhiteBalanceFileName);

            // File name with extension
            pos_defect_file = pos_defect_file.Replace(".bmp", Globals.SerialNumber + ".bmp");
            // Serial "12" turns whtbal.bmp into whtbal12.bmp.
            this.txbTextDisplay.Text = pos_defect_file;

            // read serial number from key pad
            Globals.SerialNumber = Convert.ToString(get_int_value_from_numerical_keyboard(0));

            // File name with extension (update new serial number)
            pos_defect_file = Path.Combine(Globals.pathRenlatixConfig, Globals.WhiteBalanceFileName);
            pos_defect_file = pos_defect_file.Replace(".bmp", Globals.SerialNumber + ".bmp");
            txbTextDisplay.Text = pos_defect_file;

        }

        /// <summary>
        /// touch keyboard
        /// </summary>
        /// <param name="old_value"></param>
        public int get_int_value_from_numerical_keyboard(int old_value)
        {
            var sShowDialog = new NumKeyboard();

            //copy actual value
            sShowDialog.old_int_value = old_value;

            //show virtual keyboard
            sShowDialog.ShowDialog();
            //copy actual
            int value = sShowDialog.new_int_value;

            // ShowDialog does not dispose the form when it closes, so it is disposed here.
            sShowDialog.Dispose();

            return value;
        }



        private void butOK_Click(object sender, EventArgs e)
        {
            Globals.bSaveImage = true;
            Close();
        }

        private void SerialNumber_Load(object sender, System.EventArgs e)
        {
            // File name with extension
            String pos_defect_file = Path.Combine(Globals.pathRenlatixConfig, Globals.WhiteBalanceFileName);

            // File name with extension
            pos_defect_file = pos_defect_file.Replace(".bmp", Globals.SerialNumber + ".bmp");
            txbTextDisplay.Text = pos_defect_file;

            cbxCreateCopy.Checked = Globals.bCopyImage;

        }



        private void butESC_Click(object sender, EventArgs e)
        {
            // An empty serial leaves the displayed name as plain whtbal.bmp.
            Globals.SerialNumber = "";
            Close();
        }

        private void cbxCreateCopy_CheckedChanged(object sender, EventArgs e)
        {
            Globals.bCopyImage = cbxCreateCopy.Checked;
        }



    }

}
