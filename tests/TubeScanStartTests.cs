/*
 * Checks, one library call at a time, the start-up facts the program relies on: nqDirectory's
 * folders, file-name cleaning, the crash-report dialog, the config upgrade state, the licence, the
 * language, a PDF save and the shutdown window message. Tests that change static state put it back
 * in finally blocks or in Dispose. Dispose clears the config path and deletes the temporary
 * folder, ignoring IO errors. The GD collection keeps this class from overlapping with others that
 * move the same folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TubeBase;
using TubeLog;
using TubeResources;
using TubeSystem;
using Xunit;

namespace Tests
{
  /// <summary>
  /// What TubeScan's start (Program.Main, InitializeAfterGDLoad) reads from the libraries: folders and
  /// file names, the upgrade state, the licence. nqDirectory is static, so the classes that move
  /// its folders run one after the other.
  /// </summary>
  [Collection("GD")]
  public class TubeScanStartTests : IDisposable
  {
    private readonly string dir = Path.Combine(Path.GetTempPath(), "TubeScanStartTests_" + Guid.NewGuid().ToString("N"));

    public TubeScanStartTests() { Directory.CreateDirectory(dir); }

    public void Dispose()
    {
      // The config path is static and would otherwise outlive the test.
      nqDirectory.pathNycamConfig = null;
      // A file still open in the folder makes the delete throw IOException. That is ignored so
      // cleanup can't fail a test that passed.
      try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public void ConfigPathOptionMovesTheConfigFolderUnderBothNames()
    {
      string custom = Path.Combine(dir, "OtherConfig");
      nqDirectory.pathNycamConfig = custom;
      // Setting the Nycam path changes pathRenlatixConfig too, so both names read one folder.
      Assert.Equal(custom, nqDirectory.pathRenlatixConfig);
      Assert.Equal(custom, nqDirectory.pathNycamConfig);
      // The other folders stay below the base folder.
      Assert.Equal(Path.Combine(nqDirectory.BasePath, "Log"), nqDirectory.pathLog);
    }

    [Fact]
    public void MakeSafeFileNameReplacesWhatAWindowsFileNameCannotHold()
    {
      // Colon, slash, asterisk, question mark and backslash each become '_', while spaces stay.
      Assert.Equal("Job_ A_B__c_d", nqFile.MakeSafeFileName("Job: A/B*?c\\d", '_'));
      Assert.Equal("Roll 12.3", nqFile.MakeSafeFileName("Roll 12.3", '_'));
      // A null name comes back as null.
      Assert.Null(nqFile.MakeSafeFileName(null, '_'));
    }

    [Fact]
    public void ThreadCrashReportGoesThroughTheProgramsModalHandler()
    {
      string shown = null;
      // The handler stands in for the modal dialog. It collects the texts of the form's grandchild
      // controls and answers OK, so no window blocks the test.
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
        // It is reset in finally so a failed assert doesn't leave this handler for later tests.
        nqExceptionBox.ShowModalHandler = null;
      }
      Assert.Contains("Crash during task 7", shown);
      Assert.Contains("no buffer", shown);
    }

    [Fact]
    public void UpgradeStateOfCurrentOldAndCorruptConfigFolders()
    {
      nqDirectory.pathNycamConfig = dir;
      string ini = Path.Combine(dir, nqSystemUpdate.IniFileName);
      // A config folder with no ini file at all needs no upgrade.
      Assert.Equal(SystemUpgradeState.nusNo, nqSystemUpdate.GetUpgradeState());

      File.WriteAllText(ini, "<ini><Version>" + nqTubeScanVersion.TubeScanAssemblyVersion + "</Version></ini>");
      Assert.Equal(SystemUpgradeState.nusNo, nqSystemUpdate.GetUpgradeState());

      File.WriteAllText(ini, "<ini><Version>5.0.1</Version></ini>");
      // 5.0.1 is older than the current version, so the state combines three flags: yes, not
      // current and before 5.5.0.
      Assert.Equal(SystemUpgradeState.nusYes | SystemUpgradeState.ConfigurationFilesAreNotCurrent | SystemUpgradeState.before_5_5_0, nqSystemUpdate.GetUpgradeState());

      File.WriteAllText(ini, "<ini><Version>6.0");
      // Unclosed XML gives Error, and so does a folder holding Settings.xml without the ini.
      Assert.Equal(SystemUpgradeState.Error, nqSystemUpdate.GetUpgradeState());
      File.Delete(ini);
      File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<Settings/>");
      Assert.Equal(SystemUpgradeState.Error, nqSystemUpdate.GetUpgradeState());
    }

    [Fact]
    public void LicenceRefusesWhateverTheSerialsAndEveryFeatureStaysOff()
    {
      // Null, empty, one, several and non-numeric serial lists are all tried. None may install the
      // interface or report that none is available.
      foreach (string[] serials in new[] { null, new string[0], new[] { "4102779513" }, new[] { "4102779513", "4102779514", "0" }, new[] { "not a number" } })
      {
        LicenseInstallationCode code = tsLicense.InstallInterface(serials);
        Assert.NotEqual(LicenseInstallationCode.InterfaceInstalledProvider, code);
        Assert.NotEqual(LicenseInstallationCode.NoInterfaceAvailable, code);
      }
      PropertyInfo[] flags = typeof(tsProductionLicense).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(bool)).ToArray();
      Assert.Equal(13, flags.Length);
      // All 13 public static bool flags must be false; each failure names its property.
      Assert.All(flags, p => Assert.False((bool)p.GetValue(null), p.Name));
      Assert.Equal("", tsProductionLicense.LicenseSystemSN);
    }

    [Fact]
    public void LanguageOptionSetsTheThreadsAndTheTextsLanguage()
    {
      string threadLanguage = null, textsLanguage = null;
      // The culture is set on a separate thread so this test thread keeps its own.
      // UserMessages.Culture is static, which is why it is reset in finally.
      var thread = new Thread(() =>
      {
        Thread.CurrentThread.SetThreadLanguage(nqLanguage.German);
        threadLanguage = Thread.CurrentThread.CurrentUICulture.Name;
        textsLanguage = UserMessages.Culture.Name;
      });
      try
      {
        thread.Start();
        thread.Join();
      }
      finally
      {
        UserMessages.Culture = null;
      }
      Assert.Equal("de-DE", threadLanguage);
      Assert.Equal("de-DE", textsLanguage);
    }

    [Fact]
    public void WarmUpDocumentSavesAsAPdfIntoTheOpenStream()
    {
      using (var stream = new MemoryStream())
      {
        new Brilato.Pdf.PdfDocument().SaveToStream(stream);
        // CanRead shows the save left the stream open.
        Assert.True(stream.CanRead);
        stream.Position = 0;
        using (var read = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
          Assert.Equal(1, read.PageCount);
      }
    }

    [Fact]
    public void PowerLossMessageOfTheShutDownHelperIsTheOneTubeScanRegisters()
    {
      // TubeScanShutDown registers and broadcasts it with its own P/Invoke; TubeScan's WndProc compares with TubeInterop's.
      Type shutDown = Type.GetType("TubeScanShutDown.Program, TubeScanShutDown", true);
      int posted = (int)shutDown.GetField("WM_MY_TUBESCANCLOSE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      // RegisterWindowMessage returns the same number for the same string within a session, so
      // equal values show that both programs use one message.
      Assert.Equal((uint)posted, TubeInterop.User32.RegisterWindowMessage("WM_MY_TUBESCANCLOSE"));
      // The workflow editor's message window is not found here, as no window exists.
      Assert.Equal(IntPtr.Zero, TubeInterop.User32.FindWindowEx(TubeInterop.User32.HWND_MESSAGE, IntPtr.Zero, null, "nqWpfMessageOnlyWindow"));
    }
  }
}
