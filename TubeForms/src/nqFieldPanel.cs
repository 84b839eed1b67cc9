using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// Edits settings in place: one row per field or property of a settings object, its name
    /// beside a check box (bool), a list (enum) or a text field (numbers, text). A value is
    /// written back as soon as it is valid (numbers in the invariant culture) and ValueChanged
    /// names it. The settings object is asked for anew on each Reload, so a settings tree that
    /// was replaced (a job loaded) is edited from then on.
    /// </summary>
    public class nqFieldPanel : TableLayoutPanel
    {
        private class Row
        {
            public Func<object> Target;
            public MemberInfo Member;
            public Control Editor;
        }

        private readonly List<Row> rows = new List<Row>();
        private bool loading;

        /// <summary>
        /// A value was written; the name of its field or property.
        /// </summary>
        public event Action<string> ValueChanged;

        public nqFieldPanel()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;
            ColumnCount = 2;
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        }

        /// <summary>
        /// A row for each named field or property of the object aTarget gives.
        /// </summary>
        public void Add(Func<object> aTarget, params string[] aNames)
        {
            Type type = aTarget().GetType();
            foreach (string name in aNames)
            {
                MemberInfo member = (MemberInfo)type.GetField(name) ?? type.GetProperty(name);
                if (member == null)
                    throw new ArgumentException(type.Name + " has no member " + name);
                var row = new Row { Target = aTarget, Member = member, Editor = CreateEditor(TypeOf(member)) };
                row.Editor.Name = name;
                row.Editor.Dock = DockStyle.Fill;
                rows.Add(row);
                Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left }, 0, rows.Count - 1);
                Controls.Add(row.Editor, 1, rows.Count - 1);
                Row current = row;
                if (row.Editor is CheckBox checkBox)
                    checkBox.CheckedChanged += (sender, e) => Write(current, checkBox.Checked);
                else if (row.Editor is ComboBox comboBox)
                    comboBox.SelectedIndexChanged += (sender, e) => Write(current, comboBox.SelectedItem);
                else
                    row.Editor.TextChanged += (sender, e) => Write(current, Parse(row.Editor.Text, TypeOf(current.Member)));
            }
            Reload();
        }

        /// <summary>
        /// Shows the settings' values again.
        /// </summary>
        public void Reload()
        {
            loading = true;
            try
            {
                foreach (Row row in rows)
                {
                    object value = GetValue(row);
                    if (row.Editor is CheckBox checkBox)
                        checkBox.Checked = (bool)value;
                    else if (row.Editor is ComboBox comboBox)
                        comboBox.SelectedItem = value;
                    else
                        row.Editor.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                loading = false;
            }
        }

        private static Control CreateEditor(Type aType)
        {
            if (aType == typeof(bool))
                return new CheckBox();
            if (aType.IsEnum)
            {
                var comboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (object value in Enum.GetValues(aType))
                    comboBox.Items.Add(value);
                return comboBox;
            }
            return new TextBox();
        }

        private static Type TypeOf(MemberInfo aMember)
        {
            Type type = aMember is FieldInfo field ? field.FieldType : ((PropertyInfo)aMember).PropertyType;
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        private static object GetValue(Row aRow)
        {
            object target = aRow.Target();
            return aRow.Member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)aRow.Member).GetValue(target);
        }

        /// <summary>
        /// The text as a value of the type; none when it is not one.
        /// </summary>
        private static object Parse(string aText, Type aType)
        {
            if (aType == typeof(string))
                return aText;
            try
            {
                return Convert.ChangeType(aText, aType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return null;
            }
        }

        private void Write(Row aRow, object aValue)
        {
            if (loading || aValue == null || aValue.Equals(GetValue(aRow)))
                return;
            object target = aRow.Target();
            if (aRow.Member is FieldInfo field)
                field.SetValue(target, aValue);
            else
                ((PropertyInfo)aRow.Member).SetValue(target, aValue);
            ValueChanged?.Invoke(aRow.Member.Name);
        }
    }
}
