/*
 * Exercises build blocks separately. Native pixel buffers must be locked before their pointer is
 * used, and they copy bitmaps plainly or mirrored. Rotations add with wrap-round. A held repeat
 * button fires clicks with a growing increment. The shutdown executable is run as a child process,
 * with and without a process named TubeScan present, and the test compares what it writes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AccelButton;
using Native;
using TubeContracts.Enums;
using Xunit;

namespace Tests
{
  public class NativeBufferTests
  {
    [Fact]
    public void LockIsExclusiveAndGuardsThePointer()
    {
      using (var buffer = new ExclusiveNativeBuffer(0, 4, 2))
      {
        // The pointer may only be read while the buffer is locked; it comes back 16-byte aligned.
        // Locking twice or unlocking twice throws.
        Assert.Throws<Exception>(() => buffer.MemoryPtr);
        buffer.Lock();
        Assert.NotEqual(IntPtr.Zero, buffer.MemoryPtr);
        Assert.Equal(0, buffer.MemoryPtr.ToInt64() & 15);
        Assert.Throws<Exception>(() => buffer.Lock());
        buffer.Unlock();
        Assert.Throws<Exception>(() => buffer.Unlock());
      }
    }

    [Fact]
    public void FromBitmapToBitmapKeepsOrMirrorsPixels()
    {
      using (var source = new Bitmap(3, 2, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
      using (var buffer = new ExclusiveNativeBuffer(1, 3, 2))
      {
        // Each pixel gets a colour from its own x and y, so a pixel copied to the wrong position
        // would fail the comparison.
        for (int y = 0; y < 2; y++)
          for (int x = 0; x < 3; x++)
            source.SetPixel(x, y, Color.FromArgb(255, 10 * x, 100 + y, 7));

        buffer.FromBitmap(source);
        using (var copy = buffer.ToBitmap())
          Assert.Equal(source.GetPixel(2, 1).ToArgb(), copy.GetPixel(2, 1).ToArgb());

        // With these arguments the copy is mirrored left to right: source x 2 lands at x 0, and x
        // 0 lands at x 2, while rows keep their place.
        buffer.FromBitmap(source, false, true, 0, 0);
        using (var mirrored = buffer.ToBitmap())
        {
          Assert.Equal(3, mirrored.Width);
          Assert.Equal(source.GetPixel(2, 0).ToArgb(), mirrored.GetPixel(0, 0).ToArgb());
          Assert.Equal(source.GetPixel(0, 1).ToArgb(), mirrored.GetPixel(2, 1).ToArgb());
        }
      }
    }
  }

  public class ContractsTests
  {
    [Fact]
    public void Rotation4AddWrapsRound()
    {
      // 270 + 180 = 450 wraps to 90, and 90 + 270 = 360 wraps to no rotation.
      Assert.Equal(Rotation4.Rotation90, Rotation4.Rotation270.Add(Rotation4.Rotation180));
      Assert.Equal(Rotation4.RotationNone, Rotation4.Rotation90.Add(Rotation4.Rotation270));
    }
  }

  public class AccelButtonTests
  {
    /// <summary>
    /// Exposes the protected mouse handlers so the test can hold the button down without real
    /// input.
    /// </summary>
    class HeldButton : NQButton
    {
      public void Press() => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
      public void Release() => OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
    }

    [Fact]
    public void HeldButtonRepeatsClicksWithGrowingIncrementCappedAtFinalInc()
    {
      using (var form = new Form())
      {
        var button = new HeldButton { InitialDelay = 40, StepDelay = 20, StartingInc = 1, FinalInc = 3 };
        form.Controls.Add(button);
        // Application.DoEvents pumps the form's messages so the button's timed repeats can fire
        // while the test thread waits, for at most 600 ms or until six clicks arrive. Each click
        // records the increment it carried: two clicks at the starting increment, then 2, then a
        // cap at FinalInc 3.
        form.Show();
        var increments = new System.Collections.Generic.List<int>();
        button.Click += (s, e) => increments.Add(button.CurrentInc);
        button.Press();
        var until = DateTime.Now.AddMilliseconds(600);
        while (DateTime.Now < until && increments.Count < 6)
        {
          Application.DoEvents();
          Thread.Sleep(5);
        }
        button.Release();
        Assert.True(increments.Count >= 5, "clicks: " + increments.Count);
        Assert.Equal(new[] { 1, 1, 2, 3, 3 }, increments.GetRange(0, 5).ToArray());
      }
    }
  }

  public class ShutDownTests
  {
    static string Bin => Path.GetDirectoryName(typeof(ShutDownTests).Assembly.Location);

    static string RunShutDown()
    {
      // The executable runs from the test output directory with standard output captured. The
      // stubs directory is put first in PATH, so programs found there win over system ones.
      var info = new ProcessStartInfo("mono", Path.Combine(Bin, "TubeScanShutDown.exe"))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        WorkingDirectory = Bin,
      };
      string stubs = Path.GetFullPath(Path.Combine(Bin, "..", "stubs", "shutdown"));
      info.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
      using (var p = Process.Start(info))
      {
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
      }
    }

    [Fact]
    public void ShutsDownWhenTubeScanIsNotRunningElseAsksItToClose()
    {
      // With no TubeScan process running, the output is a forced immediate shutdown command.
      Assert.Equal("shutdown -s -f -t 00", RunShutDown());

      string dir = Path.Combine(Path.GetTempPath(), "tubescan-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      // A copy of sleep named TubeScan stays alive for 30 seconds so the run finds such a process.
      // It is killed and its directory removed even when the match fails.
      string fake = Path.Combine(dir, "TubeScan");
      File.Copy("/bin/sleep", fake);
      using (var tubeScan = Process.Start(new ProcessStartInfo(fake, "30") { UseShellExecute = false }))
      {
        try
        {
          string output = RunShutDown();
          Assert.Matches("^PostMessage hWnd=0xFFFF msg=0x[C-F][0-9A-F]{3} wParam=43520 lParam=52462$", output);
        }
        finally
        {
          tubeScan.Kill();
          Directory.Delete(dir, true);
        }
      }
    }
  }
}
