/*
 * Builds the settings window from four nqFieldPanel pages, plus diagnosis, FI timing and debug
 * tabs that other code fills. Each field page is given getters for settings objects and the names
 * of the properties it edits. Every edit on a field page comes back through ValueChanged to
 * OnValueChanged, which marks the window as changed and passes some names on as events or
 * GD.SystemProvider calls. A user close is turned into hiding, and HideAndSave saves only when
 * SaveSettingsOnClose is set and something changed. ReloadData makes the pages show GD's current
 * values again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TubeBase;
using TubeSystem;

namespace TubeForms
{
    /// <summary>
    /// The settings window behind the setup code: tabs with the general, stripe camera
    /// (Vision), inspection and traversing camera settings of GD, written back as they are
    /// edited, and the diagnosis, fine inspection timing and debug tabs the main window fills.
    /// Closing hides the window (it is shown again), and saves the settings when
    /// SaveSettingsOnClose is set and a value was changed.
    /// </summary>
    public partial class nqSettingsWindow : Form
    {
        /// <summary>
        /// The tabs the main window's hot keys open.
        /// </summary>
        public enum PreSelectableTab
        {
            Inspection,
            TraversingCamera,
            Vision
        }

        /// <summary>
        /// The pages are fields so that SelectTab and the Updateable properties can compare the
        /// selected tab with them by reference.
        /// </summary>
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly TabPage inspectionPage = new TabPage("Inspection");
        private readonly TabPage traversingCameraPage = new TabPage("Traversing camera");
        private readonly TabPage visionPage = new TabPage("Vision");
        private readonly TabPage diagnosisPage = new TabPage("Diagnosis");
        private readonly TabPage fiTimingPage = new TabPage("FI timing");
        private readonly nqFieldPanel generalFields = new nqFieldPanel();
        private readonly nqFieldPanel visionFields = new nqFieldPanel();
        private readonly nqFieldPanel inspectionFields = new nqFieldPanel();
        private readonly nqFieldPanel traversingCameraFields = new nqFieldPanel();
        /// <summary>
        /// Filled by UpdateInfos and docked at the bottom of the General page.
        /// </summary>
        private readonly Label labelInfos = new Label { Dock = DockStyle.Bottom, Height = 60 };
        /// <summary>
        /// Set by every field edit and cleared only after HideAndSave has saved. Edits made while
        /// SaveSettingsOnClose was off are therefore still saved by a later close with it on.
        /// </summary>
        private bool changed;
        // The stripe camera view as edited: the main window takes it over through GD.SystemProvider,
        // with acquisition paused.
        private nqWebViewingSetting webViewing;

        /// <summary>
        /// The window only raises these events and leaves the work to the subscribers. Nothing is
        /// raised when there are no subscribers.
        /// </summary>
        public event Action NumberOfParallelFeedsInAlgorithmsChanged;
        public event Action EventCatchLiveAverageImage;
        public event Action EventLiveAverageImage;
        public event Action EventChangeLeftRightMirrorMode;
        public event Action EventTerminateSystemThreads;

        /// <summary>
        /// Kept as a public field, unlike the other buttons, which FormHelper.AddButton creates.
        /// </summary>
        public readonly Button butLiveAverageImage = new Button { Text = "Show Average Image", AutoSize = true };
        public readonly nqUCDebug UCDebug = new nqUCDebug { Dock = DockStyle.Fill };
        /// <summary>
        /// Created by its initializer before the constructor body runs, so CreateFITimingTable can
        /// place it.
        /// </summary>
        public readonly nqUCFITimingDetails UCFITimingDetails1 = new nqUCFITimingDetails();

        /// <summary>
        /// Shown over aOwner; aReferenceImageWidth is the width of the owner's reference view.
        /// </summary>
        public nqSettingsWindow(Form aOwner, int aReferenceImageWidth)
        {
            Text = "Settings";
            // Setting Owner keeps this window above the main window and minimizes it along with
            // the main window.
            Owner = aOwner;
            ClientSize = new Size(640, 600);
            StartPosition = FormStartPosition.CenterScreen;

            TabPage generalPage = new TabPage("General");
            // Each Add passes a getter for a settings object and the names of the properties of
            // that object to show on this page.
            generalFields.Add(() => GD.Settings, "SettingsDlgCode", "AskToCreateAndShowPdfReport", "UseLabelCountInsteadOfRepeatCount",
                "ShowGoodCounterInsteadOfDefectiveCounter", "ShowLengthInsteadOfRepeatCount", "CountLabelsAsBadWhenInspectionIsOff",
                "UseDefectSignalControl", "UseRewinderControl", "DefectStopEnabled", "GoodCountStopEnabled", "TotalRepeatCountStopEnabled",
                "TotalRepeatCountStop", "GenerateDebugImages");
            generalFields.Add(() => GD.SystemSettings, "bMetric", "CurrentLanguage", "LogTraceWarnings", "LogTraceInfos", "LogTraceDebugs",
                "LogTraceTimings", "ShutDownCommandString", "MaximumNumberOfRepeatsPerRoll", "MaximumNumberOfRepeatsOverflowAutoreset_sec");
            // AddPage adds the General fields and returns the button row under them. This button
            // only raises EventTerminateSystemThreads.
            FormHelper.AddButton(AddPage(generalPage, generalFields), "Terminate system threads", () => EventTerminateSystemThreads?.Invoke());
            generalPage.Controls.Add(labelInfos);

            // webViewing is filled from GD.Settings before the vision panel is given a getter for
            // it.
            CopyWebViewing();
            visionFields.Add(() => webViewing, "MirrorLeftRight", "MirrorUpDown", "RotateLiveImage", "InvertEncoderDirection");
            visionFields.Add(() => GD.Settings, "CameraResolution_mm",
                "StripeCamera_StaticStripeCorrectionFactor", "ColorSaturationU", "ColorSaturationV", "bWhiteBalance", "WhiteBalRedAverage",
                "WhiteBalGreenAverage", "WhiteBalBlueAverage", "bDeSkew", "FlashDurationIndex", "LRDefectWindowReferenceImageOpacityInPercent");
            visionFields.Add(() => GD.SystemSettings, "EnableStripeCamerasMissingTriggerDetection", "NumberOfMissingTriggerAsEmergencyError");
            visionFields.Add(() => GD.SystemSettings.StripeCameraConfiguration, "ReconnectTimeout_ms", "CameraHShift", "CameraVShift");
            // Wired here instead of through FormHelper.AddButton because the button is a public
            // field created with the window.
            butLiveAverageImage.Click += (sender, e) => EventLiveAverageImage?.Invoke();
            FlowLayoutPanel visionButtons = AddPage(visionPage, visionFields);
            visionButtons.Controls.Add(butLiveAverageImage);
            FormHelper.AddButton(visionButtons, "Catch Average Image", () => EventCatchLiveAverageImage?.Invoke());

            // These fields and the defect inspection grid below them are disabled while the
            // inspection is on.
            inspectionFields.Add(() => GD.Settings, "NumberOfParallelFeedsInAlgorithms", "DefectRepeatAccumulation", "ResumeAfterStart_repeats",
                "DefectSignalDuration_stripes", "AlarmSignalDuration_ms", "HoldBeforeStop_lines", "DefectsAfterGlowTime", "DefectBlinkingOnTime",
                "DefectBlinkingOffTime", "CameraToDefect_mm", "CameraToTarget_mm", "ManualDefectConfirmation", "FreezeLiveViewDuringDefectsAfterGlowTime",
                "EnableRegistrationFineTuning", "DisableXSynchronisation", "DisableYSynchronisation");
            inspectionFields.Add(() => GD.Settings.DefectInspectionSetting, "GridX", "GridY", "SearchRadius", "DefectsInRadius");
            AddPage(inspectionPage, inspectionFields);

            traversingCameraFields.Add(() => GD.SystemSettings, "TraversingCameraExpected", "TraversingCamera_EncoderResolution_mm",
                "TraversingCameraSyncLedsResolution_mm", "InspectionInactiveOnTraversingMotorRunning_ms");
            traversingCameraFields.Add(() => GD.Settings, "TraversingCamera_IsHardwareFullResolutionMode", "TraversingCameraCameraMasterGainFactor");
            traversingCameraFields.Add(() => GD.SystemSettings.TraversingCameraConfiguration.ViewWindow, "ViewEnabled", "ViewZoom", "AoiZoom", "MaxFps");
            traversingCameraFields.Add(() => GD.SystemSettings.TraversingCameraConfiguration.SyncLeds, "LedX", "LedY", "BrightnessThreshold");
            traversingCameraFields.Add(() => GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization, "MinRegistrationQuality",
                "NumberOfColumns", "ReferencePatternHeight", "SearchWindowHeight");
            traversingCameraFields.Add(() => GD.SystemSettings.TraversingCameraConfiguration.StepperMotor, "TraverseResolution_mm", "MaxPositionX",
                "SafetyDistanceFromLimitsInSteps");
            AddPage(traversingCameraPage, traversingCameraFields);

            // The diagnosis, FI timing and debug pages have no field panel, so nothing on them
            // sets changed.
            diagnosisPage.Controls.Add(CreateDiagnosisTable());
            tabs.TabPages.Add(diagnosisPage);
            fiTimingPage.Controls.Add(CreateFITimingTable());
            tabs.TabPages.Add(fiTimingPage);
            TabPage debugPage = new TabPage("Debug");
            debugPage.Controls.Add(UCDebug);
            tabs.TabPages.Add(debugPage);

            Controls.Add(tabs);
            // Subscribed once all pages exist. Each panel reports the name of the edited property.
            foreach (nqFieldPanel fields in new[] { generalFields, visionFields, inspectionFields, traversingCameraFields })
                fields.ValueChanged += OnValueChanged;
            // Sets the initial enabled state. Later changes of the inspection state need the
            // caller to call this again.
            ChangeControlsAfterInspectionStateChanged();
        }

        public bool SaveSettingsOnClose { get; set; }

        /// <summary>
        /// The window is open on the desktop (not hidden, not minimized).
        /// </summary>
        public bool OnDesktop
        {
            get { return Visible && WindowState != FormWindowState.Minimized; }
        }

        /// <summary>
        /// The diagnosis tab is seen, so its values are worth writing.
        /// </summary>
        public bool DiagnosisUpdateable
        {
            // Lets callers skip formatting values that no one can see.
            get { return OnDesktop && tabs.SelectedTab == diagnosisPage; }
        }

        public bool FITimingUpdateable
        {
            // Works like DiagnosisUpdateable, for the FI timing page.
            get { return OnDesktop && tabs.SelectedTab == fiTimingPage; }
        }

        public void SelectTab(PreSelectableTab aTab)
        {
            // Any value other than Inspection and TraversingCamera, including an out-of-range
            // cast, selects the Vision page.
            tabs.SelectedTab = aTab == PreSelectableTab.Inspection ? inspectionPage
                : aTab == PreSelectableTab.TraversingCamera ? traversingCameraPage : visionPage;
        }

        /// <summary>
        /// The editors show GD's values again; the flags say that the user settings (a job) or
        /// the system settings were loaded anew. Every page reads its settings objects anew.
        /// </summary>
        public void ReloadData(bool aUserSettingsReloaded, bool aSystemSettingsReloaded)
        {
            // The copy is renewed before the panels reload, so the vision page reads the view
            // flags of the GD.Settings just loaded.
            CopyWebViewing();
            foreach (nqFieldPanel fields in new[] { generalFields, visionFields, inspectionFields, traversingCameraFields })
                fields.Reload();
            UpdateInfos();
        }

        /// <summary>
        /// The inspection settings can't be changed while the inspection runs.
        /// </summary>
        public void ChangeControlsAfterInspectionStateChanged()
        {
            // Disables the whole inspection panel, which covers both settings objects added to it.
            inspectionFields.Enabled = !GD.Production.InspectionEnabled;
        }

        public void UpdateInfos()
        {
            // Three lines in the label: the version; then the job name and roll count; then the
            // camera state.
            labelInfos.Text = string.Format("TubeScan {0}\nJob: {1}, roll {2}\nCameras: {3}", nqTubeScanVersion.TubeScanVersion,
                GD.Production.CurrentlyLoadedJobNameOrNoName, GD.Production.RollCounter,
                GD.Production.CameraInitializedOK ? "initialized" : "not initialized");
        }

        /// <summary>
        /// Closed by the program: hidden as by the user.
        /// </summary>
        public void ExternalClose()
        {
            // Goes through HideAndSave, so the window stays alive to be shown again and saves
            // under the same condition as a user close.
            HideAndSave();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is cancelled. Other close reasons let the form close without
            // HideAndSave, so pending edits are not saved here.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideAndSave();
            }
            // The base call raises FormClosing with Cancel already set, so subscribers see the
            // close as cancelled.
            base.OnFormClosing(e);
        }

        private void HideAndSave()
        {
            // Hidden before saving, so the window is gone even when the save takes time or throws.
            Hide();
            // changed is reset only after a save, so a save that throws leaves it set.
            if (SaveSettingsOnClose && changed)
            {
                GD.SaveSettings();
                changed = false;
            }
        }

        /// <summary>
        /// Settings that others follow are announced.
        /// </summary>
        private void OnValueChanged(string aName)
        {
            // Set for every name before the switch, including names that nothing else follows.
            changed = true;
            switch (aName)
            {
                case "NumberOfParallelFeedsInAlgorithms":
                    NumberOfParallelFeedsInAlgorithmsChanged?.Invoke();
                    break;
                case "MirrorLeftRight":
                case "MirrorUpDown":
                case "RotateLiveImage":
                case "InvertEncoderDirection":
                    // The whole copy goes to GD.SystemProvider for any of the four flags. The
                    // second argument is true only for MirrorLeftRight.
                    GD.SystemProvider.RaiseChangeWebViewingSetting(webViewing, aName == "MirrorLeftRight");
                    break;
                case "CameraToDefect_mm":
                    // The two distances are announced without their values.
                    GD.SystemProvider.RaiseCameraToDefectChanged();
                    break;
                case "CameraToTarget_mm":
                    GD.SystemProvider.RaiseTargetPositionChanged();
                    break;
            }
        }

        private void CopyWebViewing()
        {
            // A new object is made each time, so a reference handed to
            // RaiseChangeWebViewingSetting earlier is not changed by a reload.
            webViewing = new nqWebViewingSetting { MirrorLeftRight = GD.Settings.MirrorLeftRight, MirrorUpDown = GD.Settings.MirrorUpDown,
                RotateLiveImage = GD.Settings.RotateLiveImage, InvertEncoderDirection = GD.Settings.InvertEncoderDirection };
        }

        /// <summary>
        /// Adds the page with its fields; the row for its buttons under them is returned.
        /// </summary>
        private FlowLayoutPanel AddPage(TabPage aPage, nqFieldPanel aFields)
        {
            // The fields go on the page before the button row, which FormHelper.AddButtonRow adds
            // to the same page.
            aPage.Controls.Add(aFields);
            tabs.TabPages.Add(aPage);
            return FormHelper.AddButtonRow(aPage);
        }

        /// <summary>
        /// A table of read-only fields: a row name over its minimum, average and maximum.
        /// </summary>
        internal static TableLayoutPanel TimingTable(params object[] aRows)
        {
            // Column 0 holds the row names and row 0 the Min, Avg and Max heads, so data cells
            // start at row 1, column 1. The top-left cell gets an empty label.
            var table = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Top };
            table.Controls.Add(new Label(), 0, 0);
            string[] heads = { "Min", "Avg", "Max" };
            for (int i = 0; i < heads.Length; i++)
                table.Controls.Add(new Label { Text = heads[i], AutoSize = true }, i + 1, 0);
            // Integer division: 28 items give 7 rows, and one to three items left over are
            // ignored. An item of the wrong type in a slot makes the string or TextBox cast throw
            // InvalidCastException.
            for (int row = 0; row < aRows.Length / 4; row++)
            {
                // Anchor Left keeps the name at the left of its cell when the row is taller than
                // the label.
                table.Controls.Add(new Label { Text = (string)aRows[4 * row], AutoSize = true, Anchor = AnchorStyles.Left }, 0, row + 1);
                for (int column = 1; column < 4; column++)
                    table.Controls.Add((TextBox)aRows[4 * row + column], column, row + 1);
            }
            return table;
        }
    }
}
