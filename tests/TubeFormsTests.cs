using System.Linq;
using System.Windows.Forms;
using TubeForms;
using Xunit;

namespace Tests
{
  /// <summary>Run alone: forms drawn on several threads at once crashed libgdiplus here.</summary>
  [Collection("TubeScanCalib")]
  public class TubeFormsTests
  {
    [Fact]
    public void I2CTestDialogHandsItsFieldsToTheOperationAndShowsWhatIsRead()
    {
      using (var form = new nqI2CTestForm())
      {
        var calls = new System.Collections.Generic.List<string>();
        form.I2COperation += (I2COperationType operation, RegisterAdressType registerType, bool writeDontWait, byte device, int register, bool disableRewrite, ref ushort data) =>
        {
          calls.Add($"{operation} {registerType} {writeDontWait} {device:X} {register:X} {disableRewrite} {data:X}");
          if (operation == I2COperationType.e_Read)
            data = 0xBEEF;
          return 0;
        };
        form.Show();
        var fields = form.Controls.OfType<NumericUpDown>().ToArray();
        fields[0].Value = 0x40;
        fields[1].Value = 0x12;
        fields[2].Value = 0x1234;
        form.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
        form.Controls.OfType<CheckBox>().First().Checked = true;
        Button Find(string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

        Find("Write").PerformClick();
        form.Controls.OfType<CheckBox>().First().Checked = false;
        form.Controls.OfType<CheckBox>().Last().Checked = true;
        Find("Read").PerformClick();

        Assert.Equal(new[] { "e_Write e_shortWordRegister True 40 12 False 1234", "e_Read e_shortWordRegister False 40 12 True 1234" }, calls);
        Assert.Equal(0xBEEF, fields[2].Value);
        Assert.Contains("Return code: 0", form.Controls.OfType<Label>().Select(l => l.Text));
      }
    }
  }
}
