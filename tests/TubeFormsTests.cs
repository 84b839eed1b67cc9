/*
 * Drives the program's WinForms windows in-process: each test builds a window, sets controls it
 * finds by type, name or text, clicks buttons with PerformClick and checks the events raised, the
 * layout of controls and the global state left behind. Modal windows never block, because
 * WindowHelper.ShowModalFormHandler is replaced, mostly through PressOnShow, by a handler that
 * clicks named keys once the window is shown; every test that sets the handler puts null back in a
 * finally block. The second class points nqDirectory.BasePath at a new temporary folder and
 * reinitialises GD from it in its constructor, then restores the path and production, replaces the
 * settings and deletes the folder in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TubeBase;
using TubeControls;
using TubeForms;
using TubeSystem;
using TubeSystem.Statistic;
using Xunit;

namespace Tests
{
  /// <summary>Run alone: forms drawn on several threads at once crashed libgdiplus here.</summary>
  [Collection("TubeScanCalib")]
  public class TubeFormsTests
  {
    /// <summary>
    /// The transformation doubles the location it is given, yet the last assertion requires the
    /// exclusion shape itself to keep (10, 20), so the manager must not hand the list's own shape
    /// to the transformation.
    /// </summary>
    [Fact]
    public void ZonesOverTheReferenceImageArePanelsOfTheirListsColourAtScreenPlaces()
    {
      var exclusion = new nqShape { ShapeType = nqShapeType.Rectangle, Location = new System.Drawing.Point(10, 20), Size = new System.Drawing.Size(30, 40) };
      var matrix = new nqShape { ShapeType = nqShapeType.Polygon, Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(10, 10) };
      // Doubling (0, 0) leaves (0, 0), so the polygon's panel keeps the bounds (0, 0, 10, 10).
      matrix.PolygonPoints.AddRange(new[] { new System.Drawing.Point(0, 0), new System.Drawing.Point(10, 0), new System.Drawing.Point(0, 10) });
      using (var container = new Panel())
      using (var manager = new nqShapeManager { ContainerControl = container })
      {
        // As TubeScan's transformation: it moves the shape it is given.
        manager.FromShapeList(new[] { new[] { exclusion }.ToList(), new[] { matrix }.ToList() }.ToList(),
          new[] { System.Drawing.Color.Red, System.Drawing.Color.Blue }.ToList(),
          s => { s.Location = new System.Drawing.Point(s.Location.X * 2, s.Location.Y * 2); return s; });

        // Panels follow list order, so the red exclusion comes first: (10, 20) doubled gives (20,
        // 40), while the size 30 x 40 is not touched by the transformation.
        Assert.Equal(new[] { (new System.Drawing.Rectangle(20, 40, 30, 40), System.Drawing.Color.Red), (new System.Drawing.Rectangle(0, 0, 10, 10), System.Drawing.Color.Blue) },
          container.Controls.Cast<Control>().Select(c => (c.Bounds, c.BackColor)));
        Assert.Equal(new System.Drawing.Point(10, 20), exclusion.Location);
      }
    }

    [Fact]
    public void I2CTestDialogHandsItsFieldsToTheOperationAndShowsWhatIsRead()
    {
      using (var form = new nqI2CTestForm())
      {
        var calls = new System.Collections.Generic.List<string>();
        // The handler logs each call's arguments in hexadecimal, and for a read it writes a value
        // back through the ref parameter, which the dialog must show in its data field; the 0 it
        // returns is the code the label must report.
        form.I2COperation += (I2COperationType operation, RegisterAdressType registerType, bool writeDontWait, byte device, int register, bool disableRewrite, ref ushort data) =>
        {
          calls.Add($"{operation} {registerType} {writeDontWait} {device:X} {register:X} {disableRewrite} {data:X}");
          if (operation == I2COperationType.e_Read)
            data = 0xBEEF;
          return 0;
        };
        form.Show();
        // The order of the controls gives device, register and data, as the expected strings 40,
        // 12 and 1234 confirm.
        var fields = form.Controls.OfType<NumericUpDown>().ToArray();
        fields[0].Value = 0x40;
        fields[1].Value = 0x12;
        fields[2].Value = 0x1234;
        // Index 1 is what the expected strings show as e_shortWordRegister.
        form.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
        // The expected strings show that the first check box feeds writeDontWait and the last one
        // feeds disableRewrite.
        form.Controls.OfType<CheckBox>().First().Checked = true;
        Button Find(string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

        Find("Write").PerformClick();
        form.Controls.OfType<CheckBox>().First().Checked = false;
        form.Controls.OfType<CheckBox>().Last().Checked = true;
        Find("Read").PerformClick();

        // The read also passes 1234, the field's value before the handler overwrites it with
        // 0xBEEF.
        Assert.Equal(new[] { "e_Write e_shortWordRegister True 40 12 False 1234", "e_Read e_shortWordRegister False 40 12 True 1234" }, calls);
        Assert.Equal(0xBEEF, fields[2].Value);
        Assert.Contains("Return code: 0", form.Controls.OfType<Label>().Select(l => l.Text));
      }
    }
      /// <summary>Shows each modal window the way the program does, pressing the keys named once it is shown.</summary>
    internal static void PressOnShow(params string[] keys)
    {
      // The handler is one static slot, so each call replaces the previous one; the keys are
      // control names looked up in form.Controls, and the cast throws if a name is not a Button.
      WindowHelper.ShowModalFormHandler = form =>
      {
        // Shown fires while ShowDialog already runs its modal loop, so the clicks can close the
        // window and let ShowDialog return its result.
        form.Shown += (sender, e) => { foreach (string key in keys) ((Button)form.Controls[key]).PerformClick(); };
        return form.ShowDialog();
      };
    }

    [Fact]
    public void NumericKeyboardReturnsTheTypedValueAndNothingOnCancel()
    {
      try
      {
        // The value the keyboard opens with is selected, so the first key replaces it.
        PressOnShow("key1", "key2", "keyOK");
        // "7" is selected when the keyboard opens, so key1 replaces it, key2 appends to give "12",
        // and OK returns 12.
        Assert.Equal(12, nqNumKeyboard.GetIntFromNumericalKeyboard("7"));
        // keyBack clears the selected "3", then "." and "5" give ".5", which OK returns as 0.5.
        PressOnShow("keyBack", "key.", "key5", "keyOK");
        Assert.Equal(0.5, nqNumKeyboard.GetDoubleFromNumericalKeyboard("3"));
        // Cancel returns null even though 4 was typed first.
        PressOnShow("key4", "keyCancel");
        Assert.Null(nqNumKeyboard.GetIntFromNumericalKeyboard());
      }
      finally
      {
        WindowHelper.ShowModalFormHandler = null;
      }
    }
    [Fact]
    public void KeyboardKeysLieInsideTheWindowAndNoneCoversAnother()
    {
      var seen = new System.Collections.Generic.List<(System.Drawing.Rectangle Client, System.Drawing.Rectangle[] Keys)>();
      // The handler never shows the window: it records the client area and the bounds of every
      // ButtonBase, then returns Cancel so both keyboards return at once.
      WindowHelper.ShowModalFormHandler = form =>
      {
        seen.Add((form.ClientRectangle, form.Controls.OfType<ButtonBase>().Select(b => b.Bounds).ToArray()));
        return DialogResult.Cancel;
      };
      try
      {
        nqNumKeyboard.GetIntFromNumericalKeyboard("1");
        nqTextKeyboard.GetStringFromTextKeyboard("a", "Job");
      }
      finally
      {
        WindowHelper.ShowModalFormHandler = null;
      }
      // One entry for the numeric keyboard and one for the text keyboard.
      Assert.Equal(2, seen.Count);
      foreach (var (client, keys) in seen)
        for (int i = 0; i < keys.Length; i++)
        {
          Assert.True(client.Contains(keys[i]), keys[i] + " outside " + client);
          // Starting j at i + 1 checks each pair of keys once.
          for (int j = i + 1; j < keys.Length; j++)
            Assert.False(keys[i].IntersectsWith(keys[j]), keys[i] + " over " + keys[j]);
        }
    }

    [Fact]
    public void CreateReportKeepsARollFieldHoldingNoNumberWhenTheKeyboardIsCancelled()
    {
      using (var window = new nqCreateReportWindow(5, "Job", 2))
      {
        bool accepted = false;
        window.OK = (owner, self) => accepted = true;
        // The roll field is taken to be the last TextBox inside the window's first child control.
        TextBox roll = window.Controls[0].Controls.OfType<TextBox>().Last();
        roll.Text = "";
        try
        {
          PressOnShow("keyCancel");
          // OnClick is protected, so it is invoked through reflection to act as a click that opens
          // the numeric keyboard, which keyCancel then closes.
          typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(roll, new object[] { EventArgs.Empty });
        }
        finally
        {
          WindowHelper.ShowModalFormHandler = null;
        }
        Assert.Equal("", roll.Text);
        // With the roll field still empty, OK must not call the window's OK callback.
        window.Controls[0].Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        Assert.False(accepted);
      }
    }

    [Fact]
    public void CameraErrorFormShowsTheCountersItIsGiven()
    {
      var counters = new tsCameraErrorCounters { IS_TIMED_OUT_Errors = 5 };
      counters.IS_CAP_STATUS_Errors.Total = 3;
      counters.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors = 2;
      var i2c = new tsI2CErrors();
      // Return code 7 must count as one write transfer and one write error, as the last assertion
      // expects.
      i2c.Write.ParseReturnCode(7);
      using (var form = new nqCameraErrorsForm(counters, i2c))
      {
        form.Show();
        var values = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[1].Text);
        Assert.Equal(("5", "2", "6"), (values["IS_TIMED_OUT_Errors"], values["Capture status IS_CAP_STATUS_DEV_TIMEOUT_Errors"], values["Other errors"]));
        Assert.Equal(("1", "1", "0"), (values["I2C write Transfers"], values["I2C write Errors"], values["I2C read Errors"]));
      }
    }
  }

  [Collection("GD")]
  public class TubeFormsGDTests : IDisposable
  {
    /// <summary>
    /// A new GUID per instance gives every test its own folder, since xUnit creates one instance of
    /// the class for each test.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "tubeforms-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The base path and production are kept here so that Dispose can put them back.
    /// </summary>
    readonly string basePath = nqDirectory.BasePath;
    readonly tsProduction production = GD.Production;

    public TubeFormsGDTests()
    {
      nqDirectory.BasePath = dir;
      Directory.CreateDirectory(nqDirectory.pathRenlatixConfig);
      GD.ReInitFromDirectory(nqDirectory.pathRenlatixConfig, false, false, 0, false);
      // Roll histories as short as the tests need.
      GD.SystemSettings.MaximumNumberOfRepeatsPerRoll = 10;
      // A new production, so that job names and exit choices left by another test do not leak in.
      GD.Production = new tsProduction();
    }

    public void Dispose()
    {
      nqDirectory.BasePath = basePath;
      GD.Production = production;
      // The settings are replaced by defaults rather than restored.
      GD.Settings = new tsSettings();
      Directory.Delete(dir, true);
    }

    /// <summary>
    /// Walks the tree depth first, listing each control before its children.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    /// <summary>
    /// Single throws unless exactly one button anywhere in the tree has this text.
    /// </summary>
    static Button Find(Control form, string text) => All(form).OfType<Button>().Single(b => b.Text == text);

    [Fact]
    public void ExitWindowRaisesItsEventWithTheChosenShutdown()
    {
      using (var exit = new ExitWindow())
      {
        var gotoOS = new System.Collections.Generic.List<bool>();
        // The handler reads GotoOSOnExit when the event fires, which captures the choice each
        // button made.
        exit.EventExitProgram += () => gotoOS.Add(GD.Production.GotoOSOnExit);
        exit.Show();
        Find(exit, "Cancel").PerformClick();
        Assert.False(exit.Visible);
        exit.Show();
        Find(exit, "Exit to operating system").PerformClick();
        exit.Show();
        Find(exit, "Shut down system").PerformClick();
        // Cancel raises nothing, exiting to the operating system records true and shutting down
        // records false.
        Assert.Equal(new[] { true, false }, gotoOS);
      }
    }
  
    [Fact]
    public void SettingsWindowOpensOnTheAskedTabAndWritesAChangedValueBackToGD()
    {
      using (var owner = new Form())
      using (var settings = new nqSettingsWindow(owner, 800) { SaveSettingsOnClose = true })
      {
        int feedsChanged = 0;
        settings.NumberOfParallelFeedsInAlgorithmsChanged += () => feedsChanged++;
        settings.SelectTab(nqSettingsWindow.PreSelectableTab.Inspection);
        settings.Show();
        Assert.Equal("Inspection", settings.Controls.OfType<TabControl>().Single().SelectedTab.Text);

        settings.Controls.Find("GridX", true).Single().Text = "9";
        // Text that is not a number must not raise the change event.
        settings.Controls.Find("NumberOfParallelFeedsInAlgorithms", true).Single().Text = "x";
        Assert.Equal(0, feedsChanged);
        settings.Controls.Find("NumberOfParallelFeedsInAlgorithms", true).Single().Text = "3";
        // Valid text is written to GD at once and raises the event exactly once.
        Assert.Equal((9, 3, 1), (GD.Settings.DefectInspectionSetting.GridX, GD.Settings.NumberOfParallelFeedsInAlgorithms, feedsChanged));

        // The main window takes a changed view over (acquisition paused) through the system provider.
        var views = new System.Collections.Generic.List<(bool, bool)>();
        Action<nqWebViewingSetting, bool> view = (setting, leftRight) => views.Add((setting.MirrorLeftRight, leftRight));
        // Subscribed only for the check box change and removed right after, so no other test
        // receives it.
        GD.SystemProvider.ChangeWebViewingSetting += view;
        ((CheckBox)settings.Controls.Find("MirrorLeftRight", true).Single()).Checked = true;
        GD.SystemProvider.ChangeWebViewingSetting -= view;
        Assert.Equal(new[] { (true, true) }, views);
        // The mirror change travels through the system provider only; GD.Settings keeps false.
        Assert.False(GD.Settings.MirrorLeftRight);

        // Closing hides the window and saves the settings into the config folder.
        settings.ExternalClose();
        Assert.False(settings.Visible);
        // Reloading GD from the config folder proves that ExternalClose wrote the settings to
        // disk.
        GD.ReInitFromDirectory(nqDirectory.pathRenlatixConfig, false, false, 0, false);
        Assert.Equal(9, GD.Settings.DefectInspectionSetting.GridX);
        // ReloadData fills the controls again from GD, so the field must come back as "3".
        settings.ReloadData(true, false);
        Assert.Equal("3", settings.Controls.Find("NumberOfParallelFeedsInAlgorithms", true).Single().Text);
      }
    }
  
    [Fact]
    public void RepeatOverflowWindowEndsTheRollByItselfAndCloses()
    {
      var resets = new System.Collections.Generic.List<bool>();
      using (var overflow = new nqRepeatOverflowWindow(1))
      {
        bool closed = false;
        overflow.ResetEvent += changeState => { resets.Add(changeState); return false; };
        overflow.FormClosed += (sender, e) => closed = true;
        overflow.Show();
        // The window closes itself only while its messages are dispatched, so the loop pumps them
        // for at most ten seconds.
        DateTime until = DateTime.Now.AddSeconds(10);
        while (!closed && DateTime.Now < until)
        {
          Application.DoEvents();
          System.Threading.Thread.Sleep(10);
        }
        Assert.True(closed);
        // The window asks for a reset exactly once, with false.
        Assert.Equal(new[] { false }, resets);
      }
    }
  
    [Fact]
    public void AJobIsSavedUnderTheTypedNameListedAndLoaded()
    {
      var saved = new System.Collections.Generic.List<string>();
      var loaded = new System.Collections.Generic.List<string>();
      Action<string> onSaved = saved.Add;
      Action onLoad = () => loaded.Add(GD.Production.CurrentlyLoadedJobName);
      GD.SystemProvider.JobSaved += onSaved;
      GD.SystemProvider.LoadNewJobEvent += onLoad;
      try
      {
        GD.Settings.NumberOfLanes = 5;
        using (var jobs = new nqJobManagementWindow())
        {
          jobs.Show();
          // Set before Save because saving opens the text keyboard modally; the keys type job_1
          // and confirm it.
          TubeFormsTests.PressOnShow("keyj", "keyo", "keyb", "key_", "key1", "keyOK");
          Find(jobs, "Save").PerformClick();
          var list = All(jobs).OfType<ListBox>().Single();
          Assert.Equal(new[] { "job_1" }, list.Items.Cast<string>());
          Assert.Equal(new[] { "job_1" }, saved);
          Assert.Equal(new[] { "job_1" }, nqJobsWindow.JobNames(nqDirectory.pathJobs));
          // The simulation menu lists the simulation jobs, from where the main window loads them.
          string simulation = Directory.CreateDirectory(Path.Combine(nqDirectory.pathInputSim, "sim_1")).FullName;
          // Eight zero bytes in a file named by the stream pattern for index 0 make the folder
          // appear as a simulation job.
          File.WriteAllBytes(Path.Combine(simulation, string.Format(nqFile.InputSimulationStreamFileNamePattern, 0)), new byte[8]);
          using (var menu = new nqJobsWindow())
            Assert.Equal(new[] { "sim_1" }, All(menu).OfType<ListBox>().Single().Items.Cast<string>());

          // Cleared so that the name recorded by the load event can only have been set by the
          // load.
          GD.Production.CurrentlyLoadedJobName = null;
          list.SelectedIndex = 0;
          Find(jobs, "Load").PerformClick();
          Assert.Equal(new[] { "job_1" }, loaded);
        }
        // The job folder holds its own settings, so reading it back must give the five lanes set
        // before saving.
        GD.ReInitFromDirectory(Path.Combine(nqDirectory.pathJobs, "job_1"), false, false, 0, false);
        Assert.Equal(5, GD.Settings.NumberOfLanes);
      }
      finally
      {
        WindowHelper.ShowModalFormHandler = null;
        GD.SystemProvider.JobSaved -= onSaved;
        GD.SystemProvider.LoadNewJobEvent -= onLoad;
      }
    }
  }
}
