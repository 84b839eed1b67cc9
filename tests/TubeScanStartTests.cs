using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TubeLog;
using TubeSystem;
using Xunit;

namespace Tests
{
  /// <summary>
  /// What 012's start (Program.Main, InitializeAfterGDLoad) reads from the libraries: folders and
  /// file names, the upgrade state, the licence. nqDirectory is static, so the classes that move
  /// its folders run one after the other.
  /// </summary>
  [Collection("nqDirectory")]
  public class TubeScanStartTests : IDisposable
  {
    private readonly string dir = Path.Combine(Path.GetTempPath(), "TubeScanStartTests_" + Guid.NewGuid().ToString("N"));

    public TubeScanStartTests() { Directory.CreateDirectory(dir); }

    public void Dispose()
    {
      nqDirectory.pathNycamConfig = null;
      try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public void ConfigPathOptionMovesTheConfigFolderUnderBothNames()
    {
      string custom = Path.Combine(dir, "OtherConfig");
      nqDirectory.pathNycamConfig = custom;
      Assert.Equal(custom, nqDirectory.pathRenlatixConfig);
      Assert.Equal(custom, nqDirectory.pathNycamConfig);
      // The other folders stay below the base folder.
      Assert.Equal(Path.Combine(nqDirectory.BasePath, "Log"), nqDirectory.pathLog);
    }

    [Fact]
    public void MakeSafeFileNameReplacesWhatAWindowsFileNameCannotHold()
    {
      Assert.Equal("Job_ A_B__c_d", nqFile.MakeSafeFileName("Job: A/B*?c\\d", '_'));
      Assert.Equal("Roll 12.3", nqFile.MakeSafeFileName("Roll 12.3", '_'));
      Assert.Null(nqFile.MakeSafeFileName(null, '_'));
    }

    [Fact]
    public void ThreadCrashReportGoesThroughTheProgramsModalHandler()
    {
      string shown = null;
      nqExceptionBox.ShowModalHandler = form =>
      {
        shown = string.Join("|", form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text));
        return DialogResult.OK;
      };
      try
      {
        nqExceptionHandler.HandleMessageWithExceptionWithID("DataProcessing", "Crash during task 7", new InvalidOperationException("no buffer"), 3);
      }
      finally
      {
        nqExceptionBox.ShowModalHandler = null;
      }
      Assert.Contains("Crash during task 7", shown);
      Assert.Contains("no buffer", shown);
    }
  }
}
