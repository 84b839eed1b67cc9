/*
 * Checks two groups of helpers. An ini-file wrapper writes to a temporary file, and a second
 * instance reads the same file back; the test compares the values and the exact lines on disk.
 * Text-to-number parsing runs under a German culture that is restored afterwards, and integer
 * clamping is checked in both call forms.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using Xunit;

namespace Tests
{
  public class AuxiliaryFunctionsTests
  {
    /// <summary>The gains TubeCalibration keeps in a camera's parameter file: written into its [Gain] section, read back, the rest left alone.</summary>
    [Fact]
    public void GainsGoIntoTheCameraIniAndComeBack()
    {
      string file = Path.GetTempFileName();
      try
      {
        // The section is stored as "[gain]" and holds a spaced "master = 3", so the writes below
        // must match section and key without regard to case or spacing. Master ends up rewritten
        // in its old place as Master=55.
        File.WriteAllLines(file, new[] { "[Timing]", "PixelClock=40", "", "[gain]", "master = 3", "", "[Image size]", "Width=1280" });
        var ini = new IniFile(file);
        ini.IniWriteValue("Gain", "Red", "12");
        ini.IniWriteValue("Gain", "Green", "0");
        ini.IniWriteValue("Gain", "Blue", "7");
        ini.IniWriteValue("Gain", "GainBoost", "1");
        ini.IniWriteValue("Gain", "Master", "55");

        // A fresh instance rereads the file, so these values come from disk.
        var again = new IniFile(file);
        Assert.Equal("12", again.IniReadValue("Gain", "Red"));
        Assert.Equal("1", again.IniReadValue("GAIN", "gainboost"));
        Assert.Equal("55", again.IniReadValue("Gain", "Master"));
        Assert.Equal("40", again.IniReadValue("Timing", "PixelClock"));
        // An absent key, an absent section and an absent file all read as an empty string.
        Assert.Equal("", again.IniReadValue("Gain", "Gamma"));
        Assert.Equal("", again.IniReadValue("Colour", "Red"));
        Assert.Equal("", new IniFile(file + ".missing").IniReadValue("Gain", "Red"));
        // New keys follow the section's last entry; other sections stay where they were.
        Assert.Equal(new[] { "[Timing]", "PixelClock=40", "", "[gain]", "Master=55", "Red=12", "Green=0", "Blue=7", "GainBoost=1", "", "[Image size]", "Width=1280" },
          File.ReadAllLines(file));

        // A write to a file that does not exist creates the file, with the section header in the
        // case given to the write.
        new IniFile(file + ".new").IniWriteValue("Gain", "Red", "1");
        Assert.Equal(new[] { "[Gain]", "Red=1" }, File.ReadAllLines(file + ".new"));
      }
      finally
      {
        File.Delete(file);
        File.Delete(file + ".new");
      }
    }

    /// <summary>Numbers typed or read from a file (TubeCalibration's resolution and stripe height), and the brightness clamp.</summary>
    [Fact]
    public void NumbersAreReadInEitherWritingAndClamped()
    {
      CultureInfo culture = Thread.CurrentThread.CurrentCulture;
      try
      {
        // German culture uses a comma as the decimal separator, yet the point form must parse too.
        // Empty or unit-suffixed text yields the given default.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        Assert.Equal(0.3125, "0,3125".ToDouble(0.1111));
        Assert.Equal(0.3125, "0.3125".ToDouble(0.1111));
        Assert.Equal(0.1111, "".ToDouble(0.1111));
        Assert.Equal(0.1111, "0.3 mm".ToDouble(0.1111));
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = culture;
      }
      // 101 is cut down to the upper bound of 100, and -1 is raised to 0.
      Assert.Equal(100, 101.LimitValue(0, 100));
      Assert.Equal(0, AuxMath.LimitValue(-1, 0, 100));
      Assert.Equal(37, 37.LimitValue(0, 100));
    }
  }
}
