using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// The keyboard for text: digits, letters (capitals while Shift is down), space, '-' and '_'.
    /// </summary>
    public class nqTextKeyboard : nqKeyboard
    {
        private readonly CheckBox shift = new CheckBox { Text = "Shift", Appearance = Appearance.Button, AutoSize = false };

        private nqTextKeyboard(string aText, string aCaption)
            : base(aText, aCaption)
        {
            AddKeyRow("1234567890");
            AddKeyRow("qwertyuiop");
            AddKeyRow("asdfghjkl-");
            AddKeyRow("zxcvbnm_ ");
            AddCommandRow();
            Button space = (Button)Controls["key "];
            space.Text = "Space";
            shift.Bounds = Controls["key_"].Bounds;
            shift.Left = space.Right + 4;
            Controls.Add(shift);
        }

        /// <summary>
        /// The text typed (aText shown first), or nothing when cancelled.
        /// </summary>
        public static string GetStringFromTextKeyboard(string aText, string aCaption)
        {
            return Ask(new nqTextKeyboard(aText, aCaption));
        }

        protected override void Type(string aKey)
        {
            base.Type(shift.Checked ? aKey.ToUpperInvariant() : aKey);
        }
    }
}
