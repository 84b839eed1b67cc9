/*
 * Gathers the device address, register address, register width, a value and two flags, and hands
 * them to the I2COperation subscriber when Write or Read is clicked. The handler's return code is
 * shown in the label below the buttons. On a read, the value passed back by reference replaces the
 * value field. The layout is built in code: AddRow places each label and field pair 30 px below
 * the previous one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// The "I2C test" dialog: the user writes a value to, or reads one from, a device register on
    /// the serial bus; the owner does the transfer in its I2COperation handler. Addresses and value
    /// are hexadecimal.
    /// </summary>
    public class nqI2CTestForm : Form
    {
        public event I2COperation I2COperation;

        /// <summary>
        /// The range 0 to 0xFF lets the cast to byte in Execute keep every value.
        /// </summary>
        private readonly NumericUpDown numericUpDownDeviceAdress = HexField(0xFF);
        /// <summary>
        /// The 0xFFFF maximum of this field and the value field keeps the ushort cast in Execute
        /// within range.
        /// </summary>
        private readonly NumericUpDown numericUpDownRegisterAdress = HexField(0xFFFF);
        private readonly ComboBox comboBoxRegisterAdressType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly NumericUpDown numericUpDownValue = HexField(0xFFFF);
        private readonly CheckBox checkBoxWriteDontWait = new CheckBox { Text = "Write don't wait", AutoSize = true };
        private readonly CheckBox checkBoxDisableRewrite = new CheckBox { Text = "Disable rewrite", AutoSize = true };
        private readonly Button buttonWrite = new Button { Text = "Write" };
        private readonly Button buttonRead = new Button { Text = "Read" };
        private readonly Label labelReturnCode = new Label { AutoSize = true };

        public nqI2CTestForm()
        {
            Text = "I2C test";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(300, 250);
            comboBoxRegisterAdressType.Items.AddRange(new object[] { "Byte (no register)", "Short word register", "Word register" });
            // Execute passes the index, not the text, cast to RegisterAdressType, so the order of
            // these items decides what the handler gets. Selecting the first item means the cast
            // never sees -1.
            comboBoxRegisterAdressType.SelectedIndex = 0;

            AddRow(0, "Device address (hex):", numericUpDownDeviceAdress);
            AddRow(1, "Register address (hex):", numericUpDownRegisterAdress);
            AddRow(2, "Register width:", comboBoxRegisterAdressType);
            AddRow(3, "Value (hex):", numericUpDownValue);
            checkBoxWriteDontWait.Location = new Point(10, 130);
            checkBoxDisableRewrite.Location = new Point(150, 130);
            buttonWrite.Location = new Point(10, 165);
            buttonRead.Location = new Point(100, 165);
            labelReturnCode.Location = new Point(10, 205);
            buttonWrite.Click += (sender, e) => Execute(I2COperationType.e_Write);
            buttonRead.Click += (sender, e) => Execute(I2COperationType.e_Read);
            Controls.AddRange(new Control[] { checkBoxWriteDontWait, checkBoxDisableRewrite, buttonWrite, buttonRead, labelReturnCode });
        }

        private static NumericUpDown HexField(int maximum)
        {
            return new NumericUpDown { Hexadecimal = true, Maximum = maximum, Width = 120 };
        }

        private void AddRow(int row, string text, Control field)
        {
            // The label sits 3 px lower than its field so their text lines up; for row 3 the label
            // is at y 103 and the field at y 100.
            Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(10, 13 + 30 * row) });
            field.Location = new Point(160, 10 + 30 * row);
            field.Width = 120;
            Controls.Add(field);
        }

        /// <summary>
        /// Hands the fields to the handler; a read shows the value it returns.
        /// </summary>
        private void Execute(I2COperationType operationType)
        {
            // With no subscriber a click does nothing and the return code label keeps its text.
            if (I2COperation == null)
                return;
            // The field's value is loaded for reads too, so the handler always receives the
            // current field content by reference.
            ushort data = (ushort)numericUpDownValue.Value;
            int returnCode = I2COperation(operationType, (RegisterAdressType)comboBoxRegisterAdressType.SelectedIndex,
                checkBoxWriteDontWait.Checked, (byte)numericUpDownDeviceAdress.Value, (int)numericUpDownRegisterAdress.Value,
                checkBoxDisableRewrite.Checked, ref data);
            // Only a read copies the returned value back, and any ushort fits the field's 0xFFFF
            // maximum; a write leaves the field as typed.
            if (operationType == I2COperationType.e_Read)
                numericUpDownValue.Value = data;
            labelReturnCode.Text = "Return code: " + returnCode;
        }
    }
}
