/*
 * Drives the calibration form end to end through its real controls. Each test writes its settings
 * into the static fields of Globals by reflection, then builds and shows a new TubeScanMain and
 * waits until the capture buttons appear. Helpers find controls by name and poll a condition while
 * pumping the message loop. Windows Forms timers type on the numeric keypad and read and close
 * message boxes while a click is still running. Frames are awaited by watching the image-number
 * text box, and results are read back from Globals, native buffers and the camera object through
 * reflection. Dispose exits the form if it is still open and deletes the temporary config folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Native;
using TubeScanCalib;
using Xunit;

namespace Tests
{
  /// <summary>Run alone: forms drawn on several threads at once crashed libgdiplus (pango) here.</summary>
  [CollectionDefinition("TubeScanCalib", DisableParallelization = true)]
  public class TubeScanCalibCollection { }

  /// <summary>
  /// The calibration program's jobs, each from a freshly loaded TubeScanMain with its capture
  /// thread on the uEye stand-in camera; the config folder is a temporary one.
  /// </summary>
  [Collection("TubeScanCalib")]
  public class TubeScanCalibTests : IDisposable
  {
    /// <summary>
    /// These flags reach private, public, static and instance members alike, so they serve for
    /// Globals as well as for the form's and controls' non-public members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Type Globals = typeof(TubeScanMain).Assembly.GetType("TubeScanCalib.Globals");
    /// <summary>
    /// The name is tried as a field first and then as a property. A name that matches neither gets
    /// null from GetProperty, and calling GetValue on it throws a NullReferenceException.
    /// </summary>
    static object G(string name) => Globals.GetField(name, Any)?.GetValue(null) ?? Globals.GetProperty(name, Any).GetValue(null);
    /// <summary>
    /// This writes fields only. SetValue rejects a boxed value of another type, which is why the
    /// constructor passes float, byte and bool literals.
    /// </summary>
    static void SetG(string name, object value) => Globals.GetField(name, Any).SetValue(null, value);

    /// <summary>
    /// The folder is unique per instance, and xUnit makes a new instance for every test. It is not
    /// created here; the start test checks that the form creates it.
    /// </summary>
    readonly string configDir = Path.Combine(Path.GetTempPath(), "calib-" + Guid.NewGuid().ToString("N"));
    readonly TubeScanMain form;

    public TubeScanCalibTests()
    {
      // The settings are written before the form is constructed, so each form starts from these
      // values and not from whatever the previous test left in the static fields.
      SetG("pathRenlatixConfig_data", configDir);
      // At 0.3125 mm per line, the 10 mm stripe is 10 / 0.3125 = 32 lines, the count the
      // view-height test expects.
      SetG("CameraResolution_mm", 0.3125f);
      SetG("PhysicalStripeHeight_mm", 10f);
      // The frame tests expect images of 1280 by this many rows.
      SetG("CameraViewHeight", 120);
      // Mode 0 is also what the stop test expects after butStop.
      SetG("CalibMode", 0);
      SetG("bWhiteBalance", false);
      SetG("bLeftRightMirror", false);
      SetG("bUpDownMirror", false);
      SetG("I2C_IO", (byte)0);
      form = new TubeScanMain();
      form.Show();
      // The wait pumps messages until butStop is visible, so no test clicks before the capture
      // buttons are on screen.
      WaitFor(() => Ctl<Button>("butStop").Visible, "capture buttons");
    }

    public void Dispose()
    {
      // The stop-and-exit test has already closed the form, and a disposed form's button can't be
      // clicked.
      if (!form.IsDisposed)
        Ctl<Button>("butExitProgram").PerformClick();
      // A recursive delete; it throws if the folder was never created.
      Directory.Delete(configDir, true);
    }

    /// <summary>
    /// Controls are searched at any depth. Single throws unless exactly one control has the name,
    /// so a renamed or duplicated control fails the test at once.
    /// </summary>
    T Ctl<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    static void WaitFor(Func<bool> condition, string what)
    {
      // The condition is polled for up to 15 seconds, with messages pumped between checks so the
      // form's timers and painting run on this thread. The final assert checks again, so a success
      // that comes late still passes.
      var until = DateTime.Now.AddSeconds(15);
      while (!condition() && DateTime.Now < until)
      {
        Application.DoEvents();
        Thread.Sleep(10);
      }
      Assert.True(condition(), "waited for " + what);
    }

    /// <summary>
    /// A TextBox has no PerformClick, so the protected OnClick is invoked to run its Click
    /// handlers.
    /// </summary>
    static void RaiseClick(Control control) =>
      typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>Types the keys on the next keypad that opens, then presses OK.</summary>
    static System.Windows.Forms.Timer TypeOnKeypad(string keys)
    {
      // The timer ticks through the UI thread's message loop, including a modal loop entered by
      // the click that opens the keypad. That way the keys get typed while RaiseClick has not yet
      // returned.
      var timer = new System.Windows.Forms.Timer { Interval = 50 };
      timer.Tick += (s, e) =>
      {
        var pad = Application.OpenForms.OfType<NumKeyboard>().FirstOrDefault(f => f.Visible);
        if (pad == null) return;
        // The timer is stopped before typing, so a later tick can't type the keys a second time.
        timer.Stop();
        // Each digit maps to butLet plus the character and '.' maps to butDecPoint. For example,
        // "0.3" presses butLet0, butDecPoint and butLet3, then OK.
        foreach (char c in keys)
          ((Button)pad.Controls.Find(c == '.' ? "butDecPoint" : "butLet" + c, false).Single()).PerformClick();
        ((Button)pad.Controls.Find("butOK", false).Single()).PerformClick();
      };
      timer.Start();
      // It is returned so the caller's using disposes it once the click returns, even if no keypad
      // ever appeared.
      return timer;
    }

    /// <summary>Runs the action and returns the text of the message box it leads to, closing it.</summary>
    static string CloseMessageBoxOf(Action action)
    {
      string message = null;
      using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
      {
        closer.Tick += (s, e) =>
        {
          // The box is matched by its type name, since its form class is not referenced here.
          var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
          if (box == null) return;
          // The msgbox_text field is used when the form has one, otherwise the window title.
          // Closing the box lets the action that showed it return.
          message = (string)box.GetType().GetField("msgbox_text", Any)?.GetValue(box) ?? box.Text;
          box.Close();
        };
        closer.Start();
        action();
        // This wait also covers a box that opens only after the action has returned.
        WaitFor(() => message != null, "the message box");
      }
      return message;
    }

    /// <summary>
    /// An empty box counts as frame 0.
    /// </summary>
    long ShownFrame => long.Parse(Ctl<TextBox>("tbxImageNo").Text == "" ? "0" : Ctl<TextBox>("tbxImageNo").Text);

    Bitmap NextImage()
    {
      long after = ShownFrame;
      var box = Ctl<tsPictureBox>("UserControlWindow");
      // The wait asks for more than one frame past the current one, so a frame already being drawn
      // when the call began is skipped.
      WaitFor(() => ShownFrame > after + 1 && box.Image != null, "a new frame");
      return (Bitmap)box.Image;
    }

    void WriteWhiteImage(Color color)
    {
      Directory.CreateDirectory(configDir);
      // One colour fills a full 1280 by 1024 image, saved under the whtbal.bmp name that the save
      // test checks.
      using (var white = new Bitmap(1280, 1024, PixelFormat.Format32bppRgb))
      {
        using (var g = Graphics.FromImage(white))
          g.Clear(color);
        white.Save(Path.Combine(configDir, "whtbal.bmp"), ImageFormat.Bmp);
      }
    }

    [Fact]
    public void StartShowsSdkVersionCameraCountAndCaptureButtons()
    {
      // The pattern requires the label to end with exactly one connected camera.
      Assert.Matches(@"SDK Version \d+\.\d+\.\d+ +Connected cameras: 1$", Ctl<Label>("lblCopyright").Text);
      Assert.True(Ctl<Button>("butStartCameraCalibration").Visible);
      Assert.True(Ctl<Button>("butStartWhiteBalance").Visible);
      Assert.True(Directory.Exists(configDir));
    }

    [Fact]
    public void CalibrationShowsTheViewHeightStripeAndRefreshesIt()
    {
      Ctl<Button>("butStartCameraCalibration").PerformClick();
      Bitmap first = NextImage();
      Assert.Equal(new Size(1280, 120), first.Size);
      // The AOI starts at row (1024 - 120) / 2 = 452, so its row 60 is the scene's grid row 512.
      Assert.Equal(Color.FromArgb(60, 60, 60).ToArgb(), first.GetPixel(5, 60).ToArgb());
      // Row 59 maps to grid row 452 + 59 = 511, which is off the grid line. This shows the AOI
      // offset rather than a uniform image.
      Assert.NotEqual(Color.FromArgb(60, 60, 60).ToArgb(), first.GetPixel(5, 59).ToArgb());
      Assert.Equal(120, Ctl<tsPictureBox>("UserControlWindow").Height);
      // A new Bitmap object per frame shows that the view keeps refreshing.
      Assert.NotSame(first, NextImage());
    }

    [Fact]
    public void SaveImageWritesWhiteBalanceFileAndSerialCopyAndSaysSo()
    {
      Ctl<Button>("butStartWhiteBalance").PerformClick();
      // The live view shows the 120-line stripe, while the file saved below is the full 1280 by
      // 1024.
      Assert.Equal(new Size(1280, 120), NextImage().Size);
      Ctl<Button>("butSaveImage").PerformClick();
      var dialog = Application.OpenForms.OfType<SerialNumber>().Single();
      using (TypeOnKeypad("42"))
        RaiseClick(dialog.txbTextDisplay);
      // Typing 42 turns the default file name into whtbal42.bmp in the config folder.
      Assert.Equal(Path.Combine(configDir, "whtbal42.bmp"), dialog.txbTextDisplay.Text);

      string message = CloseMessageBoxOf(() => ((Button)dialog.Controls.Find("butOK", false).Single()).PerformClick());
      Assert.True(File.Exists(Path.Combine(configDir, "whtbal.bmp")));
      Assert.True(File.Exists(Path.Combine(configDir, "whtbal42.bmp")));
      using (var saved = new Bitmap(Path.Combine(configDir, "whtbal.bmp")))
        Assert.Equal(new Size(1280, 1024), saved.Size);
      Assert.Contains("whtbal42.bmp", message);
    }

    [Fact]
    public void RedBoxRebuildsTheWhiteBalanceTableThatThenScalesTheFrames()
    {
      // Grey 200 in every channel; the expected gains below divide by this 200.
      WriteWhiteImage(Color.FromArgb(200, 200, 200));
      using (TypeOnKeypad("100"))
        RaiseClick(Ctl<TextBox>("tbxRedCorr"));
      Assert.Equal("100", Ctl<TextBox>("tbxRedCorr").Text);

      var table = (ExclusiveNativeBuffer)G("WhiteBalBuffer");
      table.Lock();
      // The table holds one 32-bit entry per pixel of a 1280-wide image, so offset 4 * (1280 * 500
      // + 640) reads row 500, column 640.
      int gains = Marshal.ReadInt32(table.MemoryPtr, 4 * (1280 * 500 + 640));
      table.Unlock();
      int green = (int)G("WhiteBalGreenAverage") * 128 / 200, blue = (int)G("WhiteBalBlueAverage") * 128 / 200;
      // Each gain is a channel value times 128 over the white image's 200, capped at 255. Red sits
      // in bits 16 to 23, green in 8 to 15 and blue in 0 to 7. The typed red 100 gives 100 * 128 /
      // 200 = 64.
      Assert.Equal((64 << 16) | (Math.Min(255, green) << 8) | Math.Min(255, blue), gains);

      Ctl<Button>("butStartCameraCalibration").PerformClick();
      Bitmap raw = NextImage();
      // Unbalanced, some pixel of row 30 has red above 200.
      Assert.Contains(Enumerable.Range(0, 1280).Select(x => raw.GetPixel(x, 30).R), r => r > 200);
      Ctl<CheckBox>("cbxWhiteBalance").Checked = true;
      Assert.True((bool)G("bWhiteBalance"));
      Bitmap balanced = NextImage();
      // A red gain of 64 out of 128 halves red, so no pixel may exceed 255 / 2 = 127.
      Assert.All(Enumerable.Range(0, 1280), x => Assert.True(balanced.GetPixel(x, 30).R <= 127));
    }

    [Fact]
    public void KeypadResolutionRecomputesEvenLineCountsAndResetsTheAoi()
    {
      using (TypeOnKeypad("0.3"))
        RaiseClick(Ctl<TextBox>("tbxCameraResolution"));
      Assert.Equal(0.3f, (float)G("CameraResolution_mm"));
      // 10 mm / 0.3 mm is 33.3 lines, shown as the even count 34.
      Assert.Equal("34", Ctl<TextBox>("tbxStripeHeight_Lines").Text);
      Assert.Equal("124", Ctl<TextBox>("tbxViewHeight_Lines").Text);
      long after = ShownFrame;
      var buffers = (ExclusiveNativeBuffer[])G("StripedBitmapBuffer");
      // The wait is for a frame whose buffer has the shown frame number as PosIndex and uses 124
      // rows, so the AOI really was reset to the new view height.
      WaitFor(() => ShownFrame > after && buffers.Any(b => b.PosIndex == ShownFrame && b.RowsInUse == 124), "a 124-line frame");
    }

    [Fact]
    public void ViewHeightIsHeldAtTheStripeHeightAndAnAoiBeyondTheSensorIsRefusedWithAMessage()
    {
      using (TypeOnKeypad("1"))
        RaiseClick(Ctl<TextBox>("tbxViewHeight_mm"));
      // 1 mm would be 1 / 0.3125 = 3.2 lines, but the view is held at the stripe's 32 lines.
      Assert.Equal("32", Ctl<TextBox>("tbxViewHeight_Lines").Text);

      string message = CloseMessageBoxOf(() =>
      {
        using (TypeOnKeypad("400"))
          RaiseClick(Ctl<TextBox>("tbxViewHeight_mm"));
      });
      // 400 / 0.3125 = 1280 lines, more than the image's 1024 rows. The count still reads 1280,
      // while setting the AOI fails with the message.
      Assert.Equal("1280", Ctl<TextBox>("tbxViewHeight_Lines").Text);
      Assert.Equal("Set Stripe AOI not successful, please initialize camera", message);
    }

    [Fact]
    public void FlashDurationGoesToTheIoBitsAndMirrorAndGainChangeTheImage()
    {
      var camera = ((uEyeThreadClass)typeof(TubeScanMain).GetField("mEyeThreadClass", Any).GetValue(form)).m_uEye;
      var io = new byte[1];
      Ctl<ComboBox>("cbxFlashDuration").SelectedIndex = 1;
      camera.ReadI2C(0x40, 0x00, ref io);
      // Register 0 at 0x40 is read back and its top two bits masked: index 1 leaves only bit 7
      // (128), and index 0 sets bits 7 and 6 (192).
      Assert.Equal(128, io[0] & 0xC0);
      Ctl<ComboBox>("cbxFlashDuration").SelectedIndex = 0;
      camera.ReadI2C(0x40, 0x00, ref io);
      Assert.Equal(192, io[0] & 0xC0);

      WriteWhiteImage(Color.White);
      Ctl<Button>("butStartCameraCalibration").PerformClick();
      Bitmap before = NextImage();
      Color left = before.GetPixel(5, 30), right = before.GetPixel(1274, 30);
      // The left and right pixels of row 30 must differ, or swapping them would prove nothing.
      Assert.NotEqual(left, right);
      Ctl<CheckBox>("cbxLeftRightMirror").Checked = true;
      Bitmap mirrored = NextImage();
      Assert.Equal(left, mirrored.GetPixel(1274, 30));
      Assert.Equal(right, mirrored.GetPixel(5, 30));

      var gain = Ctl<TrackBar>("tbrHardwareGain");
      gain.Value = 60;
      // Setting Value does not raise Scroll, so OnScroll is invoked to run the gain handler. After
      // mirroring, pixel 5 shows the old right edge, so its green must rise above right.G.
      typeof(TrackBar).GetMethod("OnScroll", Any).Invoke(gain, new object[] { EventArgs.Empty });
      Assert.True(NextImage().GetPixel(5, 30).G > right.G);
    }

    [Fact]
    public void StopThenExitJoinsTheCaptureThreadAndClosesTheCamera()
    {
      Ctl<Button>("butStartCameraCalibration").PerformClick();
      NextImage();
      var thread = (Thread)typeof(TubeScanMain).GetField("mEyeThread", Any).GetValue(form);
      var camera = ((uEyeThreadClass)typeof(TubeScanMain).GetField("mEyeThreadClass", Any).GetValue(form)).m_uEye;
      Ctl<Button>("butStop").PerformClick();
      Assert.Equal(0, (int)G("CalibMode"));
      Ctl<Button>("butExitProgram").PerformClick();
      // All three are checked as soon as the exit click returns, so exiting must have joined the
      // thread and closed the camera by then.
      Assert.False(thread.IsAlive);
      Assert.False(camera.IsOpen());
      Assert.True(form.IsDisposed);
    }
  }
}
