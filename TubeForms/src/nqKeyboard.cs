using System;
using System.Drawing;
using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// An on-screen keyboard for touch screens: a field over rows of keys, OK and Cancel. A key
    /// replaces the selected text (the value the keyboard opened with is selected), so typing
    /// starts anew; the computer's keyboard types into the field too.
    /// </summary>
    public abstract class nqKeyboard : Form
    {
        private const int KeySize = 56;

        protected readonly TextBox textBox = new TextBox { Font = new Font(FontFamily.GenericSansSerif, 18), Location = new Point(8, 8) };
        private int rows;
        private int columns;

        protected nqKeyboard(string aText, string aCaption)
        {
            Text = aCaption ?? "";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            textBox.Text = aText ?? "";
            textBox.SelectAll();
            Controls.Add(textBox);
        }

        /// <summary>
        /// Adds a row of keys, one for each character of the string.
        /// </summary>
        protected void AddKeyRow(string aKeys)
        {
            for (int i = 0; i < aKeys.Length; i++)
                AddKey(aKeys[i].ToString(), i, key => Type(key));
            rows++;
        }

        protected Button AddKey(string aText, int aColumn, Action<string> aAction)
        {
            var button = new Button
            {
                Text = aText,
                Name = "key" + aText,
                Font = new Font(FontFamily.GenericSansSerif, 14),
                Size = new Size(KeySize - 4, KeySize - 4),
                Location = new Point(8 + aColumn * KeySize, 52 + rows * KeySize),
                TabStop = false,
            };
            button.Click += (sender, e) => aAction(aText);
            Controls.Add(button);
            columns = Math.Max(columns, aColumn + 1);
            return button;
        }

        /// <summary>
        /// The last row: back space, OK and Cancel; the form gets its size.
        /// </summary>
        protected void AddCommandRow()
        {
            // Back, OK and Cancel are two keys wide each; the row is at least six keys wide.
            int okColumn = Math.Max(2, columns - 4);
            AddKey("Back", 0, key => Back()).Width = 2 * KeySize - 4;
            Button ok = AddKey("OK", okColumn, key => Accept());
            Button cancel = AddKey("Cancel", okColumn + 2, key => { DialogResult = DialogResult.Cancel; });
            ok.Width = cancel.Width = 2 * KeySize - 4;
            columns = Math.Max(columns, okColumn + 4);
            rows++;
            CancelButton = cancel;
            textBox.Width = columns * KeySize - 4;
            ClientSize = new Size(16 + columns * KeySize - 4, 52 + rows * KeySize + 4);
        }

        protected virtual void Type(string aKey)
        {
            textBox.SelectedText = aKey;
        }

        private void Back()
        {
            if (textBox.SelectionLength == 0 && textBox.SelectionStart > 0)
                textBox.Select(textBox.SelectionStart - 1, 1);
            textBox.SelectedText = "";
        }

        /// <summary>
        /// The typed text is taken when IsValid says so.
        /// </summary>
        private void Accept()
        {
            if (IsValid(textBox.Text))
                DialogResult = DialogResult.OK;
            else
                textBox.SelectAll();
        }

        protected virtual bool IsValid(string aText)
        {
            return true;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Enter)
            {
                Accept();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// The text typed, or nothing when the keyboard was cancelled.
        /// </summary>
        protected static string Ask(nqKeyboard aKeyboard)
        {
            using (aKeyboard)
                return WindowHelper.ShowModal(aKeyboard) == DialogResult.OK ? aKeyboard.textBox.Text : null;
        }
    }
}
