/*
 * Runs a WPF calibration window for a set of stripe cameras. On load it reads system types and
 * resolutions from an ini file, reinitialises the shared GD state, opens the cameras through a
 * uEyeCalibrationThreadClass, sends controller-board settings over I2C and starts the camera
 * thread in software-trigger mode. Each frame the thread reports is marshalled onto the UI thread
 * and handled by dispatcher, which shows the selected camera's image or an average of several,
 * marks saturated pixels, redraws an overlay of stripe edges and user-placed measuring lines, and
 * measures edge gradients and stripe distances under those lines. UI handlers change gains,
 * triggers, strobe and flash settings, stripe geometry and zoom; most only set fields or flags
 * such as clearAccumulatedCameraImages or stripeHeightChanged, which the next frame picks up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using TubeBase;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeForms;
using TubeHardware;
using TubeHardware.StepperMotor.Parameters;
using TubeLog;
using TubeSystem;

namespace TubeCalibration
{
	public partial class MainWindow : Window
	{
		#region Constructor

		/// <summary>
		/// Registers this window as the application's main window so that closing it ends the
		/// process; the lists that track measuring lines and their labels start empty.
		/// </summary>
		public MainWindow()
		{
			this.InitializeComponent();

			this.gradientLinePositions
				= new List<int>();
			this.gradientLabels = new List<System.Windows.Controls.Label>();
			this.inflectionPointLabels = new List<System.Windows.Controls.Label>();
			this.distanceLinePositions
				= new List<int>();
			this.distanceLabels = new List<System.Windows.Controls.Label>();

			this.systemTypesAndResolutions
				= new Dictionary<string, double>();

			Application.Current.MainWindow = this;
			// Application is shut down when MainWindow is closed
			Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		#endregion

		#region Fields

		static nqAssemblyResolver assemblyResolver;

		/// <summary>
		/// Runs before the first MainWindow is created, so the resolver handles assembly loads from
		/// that point on, including any triggered while the window is built.
		/// </summary>
		static MainWindow()
		{
			MainWindow.assemblyResolver = new nqAssemblyResolver();
			AppDomain.CurrentDomain.AssemblyResolve +=
				MainWindow.assemblyResolver.CurrentDomainAssemblyResolve;
		}

		private const long dispatcherTimerInterval_ticks = 10 * 100_000;
		/// <summary>
		/// Maps each system name read in Window_Loaded to its resolution; the keys are also the
		/// items of ComboBox_SystemType, so a selection can be looked up directly.
		/// </summary>
		private Dictionary<string, double> systemTypesAndResolutions;
		/// <summary>
		/// Chooses which list a click on the overlay edits; it starts as Gradient, the enum's first
		/// value.
		/// </summary>
		private ClickModes clickMode;

		/* Uses belogw fields */
		private uEyeCalibrationThreadClass cameraThreadClass;
		private const int CameraFreezeVideoTimeout_10_ms = 100;

		/// <summary>
		/// Image size of each stripe camera, indexed like ComboBox_DeviceID and StripeCameras, so
		/// CurrentDeviceID selects the same camera in all of them.
		/// </summary>
		private nqEye.Resolution[] cameraImageSizes;
		/// <summary>
		/// Per-camera gains, indexed like cameraImageSizes; it stays null until InitializeCameras
		/// finds cameras, and several methods test it for null before touching cameras.
		/// </summary>
		private GainSetting[] gainSettings;

		/// <summary>
		/// Counts completed averages; shown before the hyphen in Label_ImageCounterValue.
		/// </summary>
		private int imageCounter;
		/// <summary>
		/// How many frames dispatcher sums before it shows and measures one result; 1 shows every
		/// frame as it arrives.
		/// </summary>
		private int numberOfCameraImagesToAverage = 1;

		private uint[,] redSumImage;
		private uint[,] greenSumImage;
		private uint[,] blueSumImage;
		/// <summary>
		/// Running per-pixel sum of the frames being averaged, indexed [row, column]; it is sized
		/// and reset together with the channel sum arrays.
		/// </summary>
		private ulong[,] sumImage;
		/// <summary>
		/// Frames added since the last reset; compared with numberOfCameraImagesToAverage to decide
		/// when an average is complete.
		/// </summary>
		private int numberOfAccumulatedCameraImages;
		/// <summary>
		/// Set by anything that changes exposure, gain or averaging count so the next frame starts
		/// a new sum instead of mixing frames taken under different settings; dispatcher clears it.
		/// </summary>
		private bool clearAccumulatedCameraImages;
		/// <summary>
		/// Holds the displayed average; gradient and centre-colour measurements read its back
		/// buffer.
		/// </summary>
		private WriteableBitmap averagedCameraImageBitmap;
		/// <summary>
		/// Copy of the average in which saturated pixels are marked, so the marks never alter the
		/// data that gradients are measured on.
		/// </summary>
		private WriteableBitmap averagedCameraImageBitmapWithSaturationInformation;
		/// <summary>
		/// Bgra32 layer drawn over the camera image with stripe edges, centre lines and
		/// measuring-line markers.
		/// </summary>
		private WriteableBitmap lineOverlayImageBitmap;
		/// <summary>
		/// Full-frame rectangle of the current camera image, used for every pixel copy and dirty
		/// region.
		/// </summary>
		private Int32Rect cameraAoi;

		/// <summary>
		/// Millimetres per encoder pulse, used to turn the stripe height into pulses and as the
		/// fallback when a resolution in the ini file cannot be parsed.
		/// </summary>
		private const double encoderResolution = 0.1111; //  [mm/pulse]
		/// <summary>
		/// Millimetres per camera pixel; set through CameraResolution so the overlay is redrawn.
		/// </summary>
		private double cameraResolution = 0.3125;
		private double desiredStripeHeight_mm = 10;
		/// <summary>
		/// Tells dispatcher to redraw the overlay because the stripe height in pixels may have
		/// changed.
		/// </summary>
		private bool stripeHeightChanged;

		private const int defaultCameraBrightness = 50;
		private const int maxCameraBrightness = 100;
		/// <summary>
		/// True while dispatcher runs the brightness search; the two bounds below narrow the master
		/// gain range and are reset to 0 and 100 when the search ends.
		/// </summary>
		private bool autoFindBrightness;
		private int saturationBrightnessLowerBound;
		private int saturationBrightnessUpperBound = 100;

		/// <summary>
		/// Requests that the next completed average be saved as a white balance file; dispatcher
		/// clears it after saving.
		/// </summary>
		private bool saveWhiteBalanceFile;

		/// <summary>
		/// Passed to DetectAndWritePixelsSaturation as the limit for unsaturated channel values.
		/// </summary>
		private const byte maxUnsaturatedValue = 247;
		private static readonly SolidColorBrush orangeBrush =
			new SolidColorBrush(Color.FromRgb(255, 128, 0));
		/// <summary>
		/// Spacing in pixels between the dots of the dotted overlay lines.
		/// </summary>
		private const int dotDistance = 4;
		/// <summary>
		/// Marker geometry in pixels: each measuring marker spans 17 rows, from 8 above to 8 below
		/// its anchor row, and 3 columns, one either side of its x position; the same values are
		/// passed to GetGradient so the measured region matches the drawn one.
		/// </summary>
		private const int gradientAndDistanceLineRadiusY = 8;
		private const int gradientAndDistanceLineLength = 17;
		private const int gradientAndDistanceLineRadiusX = 1;
		private const int gradientAndDistanceLineWidth = 3;
		/// <summary>
		/// Half of the 72 px label width: labels are shifted left by this so they centre on their
		/// line, and a click closer than this to an existing line removes that line instead of
		/// adding one.
		/// </summary>
		private const int gradientAndDistanceLinesMinDistanceRadius = 36;
		private const int gradientAndDistanceLabelWidth = 72;
		/// <summary>
		/// Bottom margins that stack each gradient label above the inflection point and distance
		/// labels in grid row 1.
		/// </summary>
		private const int gradientLabelMarginBottom = 181;
		private const int inflectionPointAndDistanceLabelMarginBottom = 134;
		/// <summary>
		/// Parallel lists: gradientLinePositions[i] owns gradientLabels[i] and
		/// inflectionPointLabels[i], and distanceLinePositions[i] owns distanceLabels[i]; positions
		/// are x coordinates in image pixels, and every add or remove must keep the lists aligned.
		/// </summary>
		private List<int> gradientLinePositions;
		private List<System.Windows.Controls.Label> gradientLabels;
		private List<System.Windows.Controls.Label> inflectionPointLabels;
		private List<int> distanceLinePositions;
		private List<System.Windows.Controls.Label> distanceLabels;
		/// <summary>
		/// Set after a click adds or removes a line so the overlay is redrawn with the next frame.
		/// </summary>
		private bool gradientOrDistanceLinePositionsChanged;

		/// <summary>
		/// Source of the results returned by the simulated I2C operation.
		/// </summary>
		private Random rnd = new Random((int)DateTime.Now.Ticks);
		/// <summary>
		/// Index of the camera chosen in ComboBox_DeviceID; the camera thread numbers devices from
		/// 1, so calls to it pass CurrentDeviceID + 1.
		/// </summary>
		int CurrentDeviceID;
		/// <summary>
		/// Per-camera stripe offsets passed to InitCameras and InitStripeAOIs; all entries start at
		/// 0.
		/// </summary>
		int[] StripeOffsets16 = new int[16];
		private const int GD_Settings_NumberOfTubeScanImageBuffersForTraversingCamera = 4;
		private const int GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera = 16;
		private int GD_Settings_CameraSensorHeightOfStripeCameras;
		private int GD_Settings_StripeWidthPerCamera;
		/// <summary>
		/// Starts true so the first frame draws the overlay.
		/// </summary>
		private bool globalStripeOffsetChanged = true;
		/// <summary>
		/// Rows by which the stripe centre is shifted from the image centre; the buttons change it
		/// in steps of 2.
		/// </summary>
		private int GlobalStripeOffset;
		/// <summary>
		/// Suppresses textBoxChannelGainChanged while UpdateGainValues fills the channel boxes.
		/// </summary>
		private bool updating;

		// Creates object for calculating a Gauss convolution effect on a WriteableBitmap.
		private BlurEffect blurEffect =
			new BlurEffect()
			{
				KernelType = KernelType.Gaussian,
				Radius = 3.0,
				RenderingBias = RenderingBias.Quality
			};

		/// <summary>
		/// Set at the end of Window_Loaded; the flash duration handler checks it so that filling
		/// the list during setup sends no I2C commands.
		/// </summary>
		private bool isInitialized;

		#endregion

		#region Properties

		/// <summary>
		/// Changing the resolution marks the overlay for redraw, because the stripe height in
		/// pixels is derived from it.
		/// </summary>
		private double CameraResolution
		{
			get => this.cameraResolution;
			set
			{
				this.cameraResolution = value;
				this.stripeHeightChanged = true;
			}
		}

		/// <summary>
		/// Like CameraResolution, the setter flags the overlay for redraw.
		/// </summary>
		private double DesiredCameraStripeHeight_mm
		{
			get => this.desiredStripeHeight_mm;
			set
			{
				this.desiredStripeHeight_mm = value;
				this.stripeHeightChanged = true;
			}
		}

		/// <summary>
		/// Stripe height in pixels: desired millimetres divided by resolution, rounded up, then the
		/// lowest bit is cleared to make it even, capped at 200. Example: 10 mm at 0.3125 mm/px
		/// gives 32; at 0.29 mm/px, 34.48 rounds up to 35 and becomes 34. A zero resolution yields
		/// 0 instead of dividing by zero. The even value lets the stripe split into two equal
		/// halves.
		/// </summary>
		private int RealCameraStripeHeight_px
		{
			get
			{
				if (this.CameraResolution == 0)
				{ return 0; }

				return Math.Min(val1: (int)Math.Ceiling(
								a: this.DesiredCameraStripeHeight_mm / this.CameraResolution)
							>> 1 << 1,
						val2: 200);
			}
		}

		/// <summary>
		/// Exact half because the height is even; used as the distance from stripe centre to each
		/// edge.
		/// </summary>
		private int RealCameraStripeHeightDiv2_px => this.RealCameraStripeHeight_px / 2;

		/// <summary>
		/// Height actually covered by the even pixel stripe, e.g. 32 px × 0.3125 = 10 mm.
		/// </summary>
		private double RealCameraStripeHeight_mm
			=> this.RealCameraStripeHeight_px * this.CameraResolution;

		/// <summary>
		/// Stripe height in encoder pulses for the controller board, e.g. 10 mm / 0.1111 = 90.01,
		/// rounded to 90.
		/// </summary>
		private int EncoderStripeHeight_EncoderPulses
			=> (int)Math.Round(a: this.RealCameraStripeHeight_mm / encoderResolution);

		/// <summary>
		/// Returns 0 while the combo box does not exist yet or has no selection (SelectedIndex −1).
		/// </summary>
		private int FlashDurationIndex
		{
			get
			{
				if (this.ComboBox_FlashDuration != null)
				{ return Math.Max(0, this.ComboBox_FlashDuration.SelectedIndex); } else
				{ return 0; }
			}
		}

		private int StrobeModeIndex => this.ComboBox_StrobeMode.SelectedIndex;

		/// <summary>
		/// Both checkbox properties return false until their controls exist, so they can be read
		/// from handlers that run while the window is built.
		/// </summary>
		private bool InvertEncoderDirection
		{
			get
			{
				if (this.Checkbox_InvertEncoderDirection != null)
				{
					return this.Checkbox_InvertEncoderDirection.IsChecked
							.GetValueOrDefault();
				}

				return false;
			}
		}

		private bool BackingBarIsAngled
		{
			get
			{
				if (this.Checkbox_BackingBarIsAngled != null)
				{
					return this.Checkbox_BackingBarIsAngled.IsChecked
							.GetValueOrDefault();
				}

				return false;
			}
		}

		/// <summary>
		/// Display pixels per image pixel, e.g. 2 after one zoom-in from the 1:1 size set in
		/// dispatcher.
		/// </summary>
		private double ZoomFactor => this.Image_CameraImage.Width / this.cameraAoi.Width;

		/// <summary>
		/// Left edge of the image within the window: when the image is narrower than its scroll
		/// viewer it is centred, so half the spare width is added.
		/// </summary>
		private double GradientAndDistanceLabelMarginDefaultLeft
			=> this.ScrollViewer_Image_CameraImage.Margin.Left
				+ Math.Max(
					val1: this.ScrollViewer_Image_CameraImage.ActualWidth - this.Image_CameraImage.Width,
					val2: 0) / 2;

		#endregion

		#region Methods

		#region Non-GUI

		/// <summary>
		/// Stops the camera thread only once InitializeCameras has found cameras, which is when
		/// gainSettings is created.
		/// </summary>
		private void ExitAllCameras()
		{
			if (this.gainSettings != null)
			{
				this.cameraThreadClass.StopCameraThread(out bool _,
						out bool _,
						true);
			}
		}

		/// <summary>
		/// Switches all stripe cameras to trigger mode 0x1001; callers pause the camera thread
		/// around this.
		/// </summary>
		private void SetHardwareTrigger()
		{
			// Hardware trigger, falling edge
			int trgMode = 0x1001;
			this.cameraThreadClass.SetTriggerForStripeCameras(trgMode);
		}

		/// <summary>
		/// The 250000 µs delay (0.25 s) is set before the trigger mode changes; callers pause the
		/// camera thread around the pair.
		/// </summary>
		private void SetSoftwareTrigger()
		{
			// Here all cameras

			int triggerDelay_us = 250000;
			this.cameraThreadClass.SetTriggerDelayForStripeCameras(
					triggerDelay_us);

			// Software trigger
			const int trgMode = 0x1008;
			this.cameraThreadClass.SetTriggerForStripeCameras(trgMode);
		}

		/// <summary>
		/// Maps strobe mode index 1 to shutter mode 64 and any other index to 2, the same pair
		/// InitializeCameras picks for Expert and other strobe modes; does nothing before the
		/// camera thread exists.
		/// </summary>
		private void ChangeStrobeMode()
		{
			if (this.cameraThreadClass != null)
			{
				int _StrobeModeIndex = this.StrobeModeIndex;
				uint illuminationMode
						= _StrobeModeIndex == 1
						? 64u
						: 2u;

				this.cameraThreadClass.SetShutterModeForStripeCameras(
						illuminationMode);
			}
		}

		/// <summary>
		/// Stores the boost flag for the selected camera and applies it, then discards the running
		/// average because its frames used the old gain.
		/// </summary>
		private void ChangeGainBoost(bool enable)
		{
			if (this.gainSettings != null)
			{
				int deviceID = this.CurrentDeviceID;
				this.gainSettings[deviceID].boost = enable;
				this.cameraThreadClass.SetGainBoost(deviceID + 1,
						enable);
				this.clearAccumulatedCameraImages = true;
			}
		}

		/// <summary>
		/// Applies the stored master gain of the selected camera after
		/// Textbox_Brightness_TextChanged has clamped it to 0–100, and restarts the average.
		/// </summary>
		private void ChangeHardwareGain()
		{
			if (this.gainSettings != null)
			{
				int deviceID = this.CurrentDeviceID;
				this.cameraThreadClass.SetMasterGain(deviceID + 1,
						this.gainSettings[deviceID].master);
				this.clearAccumulatedCameraImages = true;
			}
		}

		/// <summary>
		/// Sends flash duration, encoder direction and stripe height to the controller board.
		/// Boards with the 5M570 FPGA get the duration as a time parsed from the combo box text, 0
		/// for the OFF entry at index 0, followed by an IO refresh; others select a duration by
		/// combo box index. Skipped until the camera thread exists, which covers calls triggered by
		/// text changes during loading.
		/// </summary>
		private void SendI2CCommands()
		{
			if (this.cameraThreadClass != null)
			{
				bool isFpgaType5M570 = GD.SystemSettings.HardwareDefinition.HasFpgaType5M570;
				int retVal = -1;
				if (isFpgaType5M570)
				{
					double flashDuration = 0;
					if (this.ComboBox_FlashDuration.SelectedIndex != 0)
					{
						flashDuration = nqIlluminationSetting.RoundedToPreciseDuration(
								uint.Parse(this.ComboBox_FlashDuration.SelectedValue.ToString()));
					}

					GD.Vision.SendFlashDurationOverI2C_5M570(
							IlluminationDevice.FrontLight,
							flashDuration,
							false);
					GD.Vision.MasterCamera.I2C.RefreshIO(writeDontWait: true);
				} else
				{
					retVal = GD.Vision.MasterCamera.I2C.SelectFlashDuration_5M240(
							anIndex: this.FlashDurationIndex);
				}
				uEyeThreadClass.CheckUEyeReturnCode(retVal);

				// Re-sent on every call so that changes to resolution or desired height, which
				// alter EncoderStripeHeight_EncoderPulses, reach the board.
				retVal = GD.Vision.MasterCamera.I2C.SelectEncoderDirection(
						aSetEncoderReverse: this.InvertEncoderDirection);
				uEyeThreadClass.CheckUEyeReturnCode(retVal);

				retVal = GD.Vision.MasterCamera.I2C.SendPhysicalStripeHeight(
						this.EncoderStripeHeight_EncoderPulses);
				uEyeThreadClass.CheckUEyeReturnCode(retVal);
			}
		}

		/// <summary>
		/// Enables the brightness buttons only outside a brightness search and within the 0–100
		/// gain range, and blocks a second white balance request until dispatcher has saved the
		/// pending one. It indexes gainSettings, so it can run only after cameras are initialised.
		/// </summary>
		private void ConfigureComponents()
		{
			bool isIdle = !this.autoFindBrightness;
			this.Button_AutoBrightness.IsEnabled = isIdle;
			this.Button_DecreaseBrightness.IsEnabled = (isIdle)
					&& (this.gainSettings[this.CurrentDeviceID].master > 0);
			this.Button_IncreaseBrightness.IsEnabled = (isIdle)
					&& (this.gainSettings[this.CurrentDeviceID].master < 100);

			this.Button_SaveWhiteBalanceFile.IsEnabled = !this.saveWhiteBalanceFile;
		}

		#endregion

		#region GUI

		/// <summary>
		/// Doubles or halves the displayed size of both images while keeping the same image point
		/// at the centre of the view. Width minus ScrollableWidth is the viewport width, so offset
		/// plus half of it is the visible centre; the centre scales with the image, and the new
		/// offset is the scaled centre minus half the viewport. Example: offset 100, viewport 400,
		/// image 800 gives centre 300; zooming in gives image 1600, centre 600, new offset 400.
		/// </summary>
		private void Zoom(bool zoomIn)
		{
			double visibleOffsetX = this.ScrollViewer_Image_LineOverlayImage
					.HorizontalOffset
					+ (this.Image_CameraImage.Width
						- this.ScrollViewer_Image_LineOverlayImage.ScrollableWidth)
					/ 2;
			double visibleOffsetY = this.ScrollViewer_Image_LineOverlayImage.VerticalOffset
					+ (this.Image_CameraImage.Height
						- this.ScrollViewer_Image_LineOverlayImage.ScrollableHeight)
					/ 2;

			if (zoomIn)
			{
				this.Image_CameraImage.Width *= 2;
				this.Image_CameraImage.Height *= 2;
				visibleOffsetX *= 2;
				visibleOffsetY *= 2;
			} else
			{
				this.Image_CameraImage.Width /= 2;
				this.Image_CameraImage.Height /= 2;
				visibleOffsetX /= 2;
				visibleOffsetY /= 2;
			}
			this.Image_LineOverlayImage.Width = this.Image_CameraImage.Width;
			this.Image_LineOverlayImage.Height = this.Image_CameraImage.Height;

			// Layout must update here so ScrollableWidth and ScrollableHeight reflect the new size
			// before the new offsets are computed.
			this.ScrollViewer_Image_CameraImage.UpdateLayout();
			this.ScrollViewer_Image_LineOverlayImage.UpdateLayout();

			int newHorizontalOffset
					= (int)Math.Round(
							a: visibleOffsetX
								- (this.Image_CameraImage.Width
										- this.ScrollViewer_Image_LineOverlayImage.ScrollableWidth)
									/ 2);
			int newVerticalOffset
					= (int)Math.Round(
							a: visibleOffsetY
								- (this.Image_CameraImage.Height
										- this.ScrollViewer_Image_LineOverlayImage.ScrollableHeight)
									/ 2);

			this.ScrollViewer_Image_LineOverlayImage.ScrollToHorizontalOffset(
					offset: newHorizontalOffset);
			this.ScrollViewer_Image_LineOverlayImage.ScrollToVerticalOffset(
					offset: newVerticalOffset);

			// Labels sit in window coordinates, so they must follow the new zoom and scroll
			// position.
			this.UpdateGradientAndDistanceLabelsPositions();
		}

		/// <summary>
		/// Places each label centred over its line: image left edge, plus the line's x scaled by
		/// the zoom, minus the horizontal scroll offset, minus half the label width. Example:
		/// default left 10, zoom 2, line at 100, offset 50 gives a left margin of 10 + 200 − 50 −
		/// 36 = 124. Inflection point labels share the gradient line positions by index.
		/// </summary>
		private void UpdateGradientAndDistanceLabelsPositions()
		{
			for (var i = 0; i < this.gradientLabels.Count; i++)
			{
				this.gradientLabels[i].Margin
						= new Thickness(left: this.GradientAndDistanceLabelMarginDefaultLeft
									+ this.ZoomFactor * this.gradientLinePositions[i]
									- this.ScrollViewer_Image_LineOverlayImage.HorizontalOffset
									- gradientAndDistanceLinesMinDistanceRadius,
								top: 0,
								right: 0,
								bottom: gradientLabelMarginBottom);
			}

			for (var i = 0; i < this.inflectionPointLabels.Count; i++)
			{
				this.inflectionPointLabels[i].Margin
						= new Thickness(left: this.GradientAndDistanceLabelMarginDefaultLeft
									+ this.ZoomFactor * this.gradientLinePositions[i]
									- this.ScrollViewer_Image_LineOverlayImage.HorizontalOffset
									- gradientAndDistanceLinesMinDistanceRadius,
								top: 0, right: 0,
								bottom: inflectionPointAndDistanceLabelMarginBottom);
			}

			for (var i = 0; i < this.distanceLabels.Count; i++)
			{
				this.distanceLabels[i].Margin
						= new Thickness(left: this.GradientAndDistanceLabelMarginDefaultLeft
									+ this.ZoomFactor * this.distanceLinePositions[i]
									- this.ScrollViewer_Image_LineOverlayImage.HorizontalOffset
									- gradientAndDistanceLinesMinDistanceRadius,
								top: 0,
								right: 0,
								bottom: inflectionPointAndDistanceLabelMarginBottom);
			}
		}

		/// <summary>
		/// Fills the system type list from the calibration ini file, reinitialises GD from the
		/// config directory, fills the flash duration list, then opens the cameras and brings up
		/// the camera thread. Selecting index 0 in each combo box runs its SelectionChanged handler
		/// at once, which sets the resolution text or the current device and its gains.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			string iniFilePathName = Path.Combine(path1: nqDirectory.pathRenlatixConfig,
					path2: nqFile.TubeCalibrationIniFileName);
			if (File.Exists(path: iniFilePathName))
			{
				string[] systemNamesAndResolutions = File.ReadAllLines(
						path: iniFilePathName);
				// Each line is "name;resolution" and reading stops at the first empty line. An
				// unparsable resolution falls back to encoderResolution, and a repeated name makes
				// Dictionary.Add throw.
				for (int i = 0; i < systemNamesAndResolutions.Length
						&& systemNamesAndResolutions[i] != ""; i++)
				{
					string[] tmpSystemNameAndResolution
							= systemNamesAndResolutions[i].Split(';');

					string systemName = tmpSystemNameAndResolution[0];
					double resolution  // [mm/pulse]
							= tmpSystemNameAndResolution[1].ToDouble(
									defaultValue: encoderResolution);

					this.systemTypesAndResolutions.Add(key: systemName,
							value: resolution);
					this.ComboBox_SystemType.Items.Add(systemName);
				}
			}

			// Without entries from the file, a single Default type keeps the current resolution,
			// so the selection below always has an item.
			if (this.systemTypesAndResolutions.Count == 0)
			{
				this.systemTypesAndResolutions.Add(key: "Default",
						value: this.CameraResolution);
				this.ComboBox_SystemType.Items.Add("Default");
			}

			this.ComboBox_SystemType.SelectedIndex = 0;

			GD.ReInitFromDirectory(aDirPath: nqDirectory.pathRenlatixConfig,
					reInitCameraAndMemory: true,
					aLogToTextBufferIfErrorsInConfigFiles: false,
					aMemoryImageBufferHeight: 1024,
					aDoPreAllocateCalibrationImageBuffers: true);
			GD.SystemSettings.TraversingCameraExpected = false;

			this.FillFlashDurationComboBox();

			int numberOfCameras = this.InitializeCameras();
			if (numberOfCameras > 0)
			{
				// Selecting device 0 runs ComboBox_DeviceID_SelectionChanged, which relies on the
				// gainSettings filled by InitializeCameras.
				this.ComboBox_DeviceID.SelectedIndex = 0;

				// Nearest-neighbour scaling keeps single pixels sharp when zoomed, so overlay
				// markers line up with image pixels.
				RenderOptions.SetBitmapScalingMode(this.Image_CameraImage,
						BitmapScalingMode.NearestNeighbor);
				RenderOptions.SetBitmapScalingMode(
						this.Image_LineOverlayImage,
						BitmapScalingMode.NearestNeighbor);

				/* Start Camera Threads */
				this.StartCameraThreadClassObject(aEyeThreadClassObject: this.cameraThreadClass);
				// The thread is held paused while the I2C settings and the software trigger are
				// applied, then waits 5 s before it is set running.
				this.cameraThreadClass.ChangeStripeCameraUndefinedStateSync(
					uEyeThreadClass.State.Paused);

				this.SendI2CCommands();

				this.SetSoftwareTrigger();

				Thread.Sleep(millisecondsTimeout: 5000);
				this.cameraThreadClass.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);
			}

			// Enables the flash duration handler only now, so selections made while the list was
			// filled sent no I2C commands.
			this.isInitialized = true;
		}

		/// <summary>
		/// On 5M570 boards the list holds OFF followed by multiples of 6.4 up to
		/// WhiteLightMaxDuration_us, each rounded to a whole number: 6.4 gives "6", 12.8 "13", 19.2
		/// "19", 25.6 "26", and index 4 preselects the fourth of these. Other boards get four fixed
		/// entries whose position is the index passed to SelectFlashDuration_5M240.
		/// </summary>
		private void FillFlashDurationComboBox()
		{
			ComboBox cb = this.ComboBox_FlashDuration;
			cb.Items.Clear();

			if (GD.SystemSettings.HardwareDefinition.HasFpgaType5M570)
			{
				cb.Items.Add("OFF");

				double defaultDurationFactor = 6.4;
				uint maxDuration = GD.Settings.IlluminationSettingsDigitalStrobe
						.WhiteLightMaxDuration_us;
				for (double duration = defaultDurationFactor;
						duration <= maxDuration;
						duration += defaultDurationFactor)
				{
					cb.Items.Add(Math.Round(a: duration).ToString());
				}

				cb.SelectedIndex = 4;
			} else
			{
				cb.Items.Add("Software");
				cb.Items.Add("30 µs");
				cb.Items.Add("20 µs");
				cb.Items.Add("10 µs");
			}
		}

		/// <summary>
		/// Opens the first stripe camera just long enough to read its resolution, builds the camera
		/// thread object, initialises all cameras with settings taken from GD, sizes GD.Memory,
		/// then configures each camera and loads its gains. Returns the configured number of stripe
		/// cameras; for a count below 1 nothing is opened.
		/// </summary>
		private int InitializeCameras()
		{
			int numberOfCameras = nqEye.GetNumberOfCameras(true,
					0);
			// The count used from here on is the configured number of stripe cameras from
			// GD.Settings.
			numberOfCameras = GD.Settings.NumberOfStripeCamerasExpected;
			if (numberOfCameras >= 1)
			{
				nqEye firstCamera = nqEye.CreateRealCamera(
						nqEye.CameraModes.Stripe,
						1, // the first device
						0,
						0,
						0,
						nqEye
								.DefaultPortTypeAssociation,
						false);
				nqEye.Resolution camRes = firstCamera.GetResolution();
				firstCamera.ExitCamera();

				// Initialize camera thread
				this.cameraThreadClass = new uEyeCalibrationThreadClass(
						numberOfCameras,
						false,
						false,
						false,
						(IStepperMotorConfiguration)GD
							.SystemSettings.TraversingCameraConfiguration.StepperMotor);

				int portToBeReset = 0;
				string[] devicesToRewriteInitialRegisters = new string[numberOfCameras];

				this.GD_Settings_StripeWidthPerCamera = camRes.X;
				int aImageHeight = camRes.Y;
				int numberOfStripeCamerasExpected = numberOfCameras;

				// Memory width is one camera's stripe width times the camera count, e.g. 1280 × 3
				// = 3840; the memory height is one camera's image height.
				int requiredImageHeight = this.GD_Settings_StripeWidthPerCamera
						* numberOfStripeCamerasExpected;
				uint stripeCameraIlluminationMode;
				if (GD.SystemSettings.StrobeMode == nqStrobeMode.Expert)
				{
					stripeCameraIlluminationMode = 64u;
				} else
				{
					stripeCameraIlluminationMode = 2u;
				}

				nqEye.nqEyeColorConverter colorConversionMode
						= ((nqBayerFilter)GD.SystemSettings.BayerFilter)
								.ColorConversionMode;
				nqEye.nqEyeColorConverter traversingCameraColorConversionMode
						= ((nqBayerFilter)GD.SystemSettings.TraversingCameraConfiguration
								.CameraImage.BayerFilter).ColorConversionMode;

				this.cameraThreadClass.InitCameras(
					nqEye.DefaultPortTypeAssociation,
					GD.SystemSettings.StripeCameraConfiguration
						.ReconnectTimeout_ms,
					new CameraSettings(),
					GD.Settings.IlluminationSettingsDigitalStrobe,
					GD.Settings.IlluminationSettingsEagleView,
					GD.SystemSettings.HardwareDefinition
						.HasFpgaType5M570,
					GD.Settings.ScanModeInspectionSetting
						.StripeCamera_EncoderStripeOffset_pulses,
					GD.Settings
						.StripeCamera_EncoderStripeHeightWithOffset_pulses,
					stripeCameraIlluminationMode,
					colorConversionMode,
					traversingCameraColorConversionMode,
					uint.MaxValue,
					10,
					false,
					false,
					GD.Production
						.SoftwareTriggerForStripeCamerasEnabled,
					GD.Settings
						.NumberOfStripeCamerasExpected,
					GD.Settings
						.GetFullNumberOfCamerasExpected(),
					out GD.Settings.StripeWidthPerCamera,
					portToBeReset,
					0,
					StripeOffsets16,
					0,
					0,
					out uint memoryLOE_Symbols,
					GD.StartParams.UseSimulation,
					GD.StartParams
						.ForceUseRealTraversingCameraDuringSimulation,
					GD.SystemSettings
						.TraversingCameraExpected,
					GD.StartParams.TcGuiSimulation,
					GD.Settings
						.CameraSerialNumberOfTraversingCamera,
					ref GD.Settings
						.cameraSerialNumberOfTraversingCamera,
					GD.Settings
						.CameraSerialNumberOfCameraIDMinus1,
					GD.SystemSettings.CameraMasterGains,
					GD.SystemSettings.CameraGainBoosts,
					out GD.Settings
						.CameraSensorHeightOfStripeCameras,
					GD.Settings
						.NumberOfCameraDriverImageBuffersForTraversingCamera,
					out GD.SystemSettings
						.TraversingCameraConfiguration.CameraImage.ImageWidth,
					out GD.SystemSettings
						.TraversingCameraConfiguration.CameraImage.ImageHeight,
					GD.Settings.StripeWidthTotal,
					GD.Settings.MaxCameraRepeatHeight_lines,
					GD.Settings
						.NumberOfTubeScanImageBuffersForTraversingCamera,
					GD.Settings.ColorSaturationU,
					GD.Settings.ColorSaturationV,
					GD.TCProduction
						.SoftwareTriggerEnabled,
					false,
					false,
					GD.SystemSettings
						.TraversingCameraConfiguration.CameraImage.ColorSaturationU,
					GD.SystemSettings
						.TraversingCameraConfiguration.CameraImage.ColorSaturationV,
					GD.Settings
						.TraversingCameraCameraMasterGainFactor,
					(nqIStepperMotorParameters)GD.SystemSettings
						.TraversingCameraConfiguration.StepperMotor,
					GD.SystemSettings.StripeCameraConfiguration
						.CameraHShift,
					GD.SystemSettings.StripeCameraConfiguration
						.CameraVShift,
					GD.StartParams.InputSimulationDelayMS,
					GD.Settings
						.CameraStripeHeight_lines,
					GD.StartParams.InputSimulationPixelWidth,
					GD.StartParams
						.InputSimulationStreamFileNamePattern);

				int maxDistanceBetweenTraversingCameraImages_StripeCameraLines = 1;
				this.uEyeThread_ReinitMainMemory(aRequiredWidth: requiredImageHeight,
					aRequiredHeight: aImageHeight,
					aNumberOfStripeCamerasExpected: numberOfStripeCamerasExpected,
					aStripeWidthPerCamera: this.GD_Settings_StripeWidthPerCamera,
					aCameraSensorHeightOfStripeCameras: GD.Settings
						.CameraSensorHeightOfStripeCameras,
					maxDistanceBetweenTraversingCameraImages_StripeCameraLines:
						maxDistanceBetweenTraversingCameraImages_StripeCameraLines,
					traversingCameraImagesLength: GD_Settings_NumberOfTubeScanImageBuffersForTraversingCamera,
					traversingCameraImageWidth: GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth,
					traversingCameraImageHeight: GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight);

				// Gives the thread a circular snapshot covering the full height of the ring buffer
				// in the newly sized memory, so it must follow the memory reinitialisation.
				this.cameraThreadClass.stripedBitmapRingBufferSnapshot =
					GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(
						startY: 0, sizeY: GD.Memory.StripedBitmapRingBuffer.Height);

				this.cameraImageSizes = new nqEye.Resolution[numberOfCameras];
				this.gainSettings = new GainSetting[numberOfCameras];
				// Per camera: reads its serial number for the device list, records its resolution,
				// sets a trigger timeout of uint.MaxValue / 10 and a full-sensor AOI, then loads
				// gains from its ini file and applies them. Items are added in camera order, so a
				// combo box index is also an index into StripeCameras, cameraImageSizes and
				// gainSettings.
				for (int i = 0; i < numberOfCameras; i++)
				{
					nqEye camera = this.cameraThreadClass.StripeCameras[i];

					string s_No = camera.GetSerialNumber();

					nqEye.Resolution r = camera.GetResolution();
					this.cameraImageSizes[i] = r;

					uEyeThreadClass.CheckUEyeReturnCode(camera.SetTriggerTimeout(uint.MaxValue / 10));
					uEyeThreadClass.CheckUEyeReturnCode(camera.SetAoi(x: 0, y: 0, width: r.X,
							height: r.Y));

					GainSetting tmpGains = this.gainSettings[i] = new GainSetting();
					tmpGains.Load(camera);
					camera.SetHardwareGain(tmpGains.master, tmpGains.r,
							tmpGains.g, tmpGains.b);
					camera.SetGainBoost(tmpGains.boost);

					this.ComboBox_DeviceID.Items.Add(s_No);
				}
			}
			return numberOfCameras;
		}

		/// <summary>
		/// Writes the current gains of every stripe camera to that camera's own ini file.
		/// </summary>
		private void SaveIniFiles()
		{
			int numberOfCameras = this.cameraThreadClass.StripeCameras.Length;
			for (int i = 0; i < numberOfCameras; i++)
			{
				nqEye camera = this.cameraThreadClass.StripeCameras[i];
				this.gainSettings[i].Save(currentCamera: camera);
			}
		}

		/// <summary>
		/// Re-initialises the main memory if it does not exist yet or if its
		/// dimensions do not fit the required ones.
		/// </summary>
		/// <param name="aRequiredWidth">The required width for a new memory object.</param>
		/// <param name="aRequiredHeight">The required height for a new memory object.</param>
		/// <param name="aStripeWidthPerCamera">The width of a snapshot of a single camera.</param>
		private void uEyeThread_ReinitMainMemory(int aRequiredWidth, int aRequiredHeight,
			int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera,
			int aCameraSensorHeightOfStripeCameras,
			int maxDistanceBetweenTraversingCameraImages_StripeCameraLines,
			int traversingCameraImagesLength, int traversingCameraImageWidth,
			int traversingCameraImageHeight)
		{
			// check whether memory needs to reinit
			bool isMemoryNull = GD.Memory == null;

			// Memory is rebuilt when it is missing, when any size is smaller than required, or
			// when a traversing camera value differs at all; a larger existing memory is reused.
			// Example: an existing width of 4096 with 3840 required is kept, while 5120 required
			// rebuilds it.
			bool reinitRequired = isMemoryNull
					|| (GD.Memory.CurrentWidth < aRequiredWidth
						|| GD.Memory.CurrentHeight < aRequiredHeight
						|| GD.Memory.CurrentNumberOfCameras
								< aNumberOfStripeCamerasExpected
						|| GD.Memory.CurrentStripeWidthPerCamera
								< aStripeWidthPerCamera
						|| GD.Memory.CurrentCameraSensorHeightOfStripeCameras
								< aCameraSensorHeightOfStripeCameras
						|| GD.Memory
								.CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines
							< maxDistanceBetweenTraversingCameraImages_StripeCameraLines
						|| GD.Memory.CurrentTraversingCameraImagesLength
							!= traversingCameraImagesLength
						|| GD.Memory.CurrentTraversingCameraImageWidth
							!= traversingCameraImageWidth
						|| GD.Memory.CurrentTraversingCameraImageHeight
							!= traversingCameraImageHeight);

			// do nothing if no reinit necessary
			if (reinitRequired && !isMemoryNull)
			{
				// The old memory is disposed before the replacement is allocated, so both are
				// never held at once.
				Termination.SafeDispose(ref GD.Memory);
			}

			if (reinitRequired)
			{
				GD.Memory = new tsMemory(requiredWidth: aRequiredWidth,
						requiredHeight: aRequiredHeight,
						anzCamera: aNumberOfStripeCamerasExpected,
						stripeWidthPerCamera: aStripeWidthPerCamera,
						cameraSensorHeight: aCameraSensorHeightOfStripeCameras,
						maxDistanceBetweenTraversingCameraImages_StripeCameraLines:
							maxDistanceBetweenTraversingCameraImages_StripeCameraLines,
						traversingCameraImagesLength: traversingCameraImagesLength,
						traversingCameraImageWidth: traversingCameraImageWidth,
						traversingCameraImageHeight: traversingCameraImageHeight);
			}
		}

		/// <summary>
		/// Hooks the frame handler and registers the object with GD before talking to the board,
		/// because the I2C calls go through GD.Vision.MasterCamera; the thread starts last, so no
		/// frame arrives before the handler is attached. A null object throws
		/// ArgumentNullException.
		/// </summary>
		private void StartCameraThreadClassObject(uEyeCalibrationThreadClass aEyeThreadClassObject)
		{
			if (aEyeThreadClassObject != null)
			{
				nqLog.LogInfo(logMessage: "TubeScanMain.StartCameraThreadClassObject: Initializing controller board. (Sending initial I2C instructions.)");

				aEyeThreadClassObject.CameraFrameEvent +=
						this.aEyeThreadClassObject_CameraFrameEvent;
				GD.SetThreadClassObject(threadClassObject: aEyeThreadClassObject);

				GD.Vision.MasterCamera.I2C.SendMasterInitialI2CInstructions(
						flashDuration_index: this.FlashDurationIndex,
						aReverseEncoder: this.InvertEncoderDirection,
						isFpgaType5M570: GD.SystemSettings.HardwareDefinition
								.HasFpgaType5M570);

				// Change distance between images to non-zero value, for matching simulation functionality.
				if (GD.SystemSettings.TraversingCameraExpected
						&& (aEyeThreadClassObject.TraversingCameraExpected))
				{
					aEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses(
							GD.Settings
								.TraversingCamera_DistanceBetweenImages_EncoderImpulses,
							GD.Settings
								.TraversingCamera_IsHardwareFullResolutionMode,
							ResetTriggerOffsetControl
								.AlwaysTransmitIfGreaterThanZero);
				}

				nqLog.LogInfo(logMessage: "TubeScanMain.StartCameraThreadClassObject: Controller board initialized.");

				aEyeThreadClassObject.StartCameraThread();
			} else
			{
				throw new ArgumentNullException(
						paramName: "aEyeThreadClassObject",
						message: "aEyeThreadClassObject can't be null value");
			}
		}

		/// <summary>
		/// Frame callback from the camera thread. Off the UI thread it re-invokes itself
		/// synchronously through the Dispatcher, so dispatcher always runs on the UI thread and the
		/// camera thread waits until the frame has been handled.
		/// </summary>
		private void aEyeThreadClassObject_CameraFrameEvent(IntPtr[] lastStripes)
		{
			if (this.Dispatcher.CheckAccess())
			{
				this.dispatcher(lastStripes);
			} else
			{
				//Invoke the event handler on the target dispatcher thread:
				this.Dispatcher.Invoke(priority: DispatcherPriority.Normal,
						method: new Action(() =>
						{
							this.aEyeThreadClassObject_CameraFrameEvent(lastStripes);
						}));
			}
		}

		/// <summary>
		/// Stops the camera thread as the window closes.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			this.ExitAllCameras();
		}

		/// <summary>
		/// Handles one frame for the selected camera: reallocates bitmaps and sums when the image
		/// size changes, shows or accumulates the frame, redraws the overlay when flagged, and once
		/// enough frames are collected shows the average with saturation marks, drives the
		/// brightness search, saves a pending white balance file and updates the gradient and
		/// distance labels. All pointer work uses 4 bytes per pixel with rows imageWidth pixels
		/// long.
		/// </summary>
		unsafe private void dispatcher(IntPtr[] aCameraImages)
		{
			IntPtr imagesToAverage = aCameraImages[this.CurrentDeviceID];

			// Quarter of the stripe height, e.g. 32 px gives 16 then 8; distance markers and their
			// measurements are offset sideways by this many pixels.
			int hStripeHeight2_Nquarter = this.RealCameraStripeHeightDiv2_px / 2;

			int imageWidth = this.cameraImageSizes[this.CurrentDeviceID].X;
			int imageHeight = this.cameraImageSizes[this.CurrentDeviceID].Y;
			// Bgr32 uses 4 bytes per pixel.
			int stride = 4 * imageWidth;
			int bufferSize = stride * imageHeight;

			// Reallocation happens on the first frame and whenever the selected camera's size
			// differs from the current bitmap.
			bool resetGraphics = (this.averagedCameraImageBitmap == null)
					|| (this.averagedCameraImageBitmap.PixelWidth != imageWidth)
					|| (this.averagedCameraImageBitmap.PixelHeight != imageHeight);
			if (resetGraphics)
			{
				this.averagedCameraImageBitmap
						= new WriteableBitmap(pixelWidth: imageWidth,
								pixelHeight: imageHeight,
								dpiX: GD.SystemParametersDpiX,
								dpiY: GD.SystemParametersDpiY,
								pixelFormat: PixelFormats.Bgr32,
								palette: null);

				this.averagedCameraImageBitmapWithSaturationInformation
						= new WriteableBitmap(pixelWidth: imageWidth,
								pixelHeight: imageHeight,
								dpiX: GD.SystemParametersDpiX,
								dpiY: GD.SystemParametersDpiY,
								pixelFormat: PixelFormats.Bgr32,
								palette: null);

				// lineOverlayImageBitmap instantiate below after receiving event

				this.cameraAoi = new Int32Rect(x: 0,
						y: 0,
						width: imageWidth,
						height: imageHeight);

				this.redSumImage = new uint[imageWidth, imageHeight];
				this.greenSumImage = new uint[imageWidth, imageHeight];
				this.blueSumImage = new uint[imageWidth, imageHeight];
				this.sumImage = new ulong[imageHeight, imageWidth];

				// Gradient lines and their labels are discarded with the old size; distance lines
				// are kept.
				this.gradientLinePositions.Clear();
				foreach (var label in this.gradientLabels)
				{ this.Grid_MainGrid.Children.Remove(element: label); }
				foreach (var label in this.inflectionPointLabels)
				{ this.Grid_MainGrid.Children.Remove(element: label); }
				this.gradientLabels.Clear();
				this.inflectionPointLabels.Clear();
			}

			if (this.clearAccumulatedCameraImages)
			{
				Array.Clear(array: this.redSumImage, index: 0,
						length: this.redSumImage.Length);
				Array.Clear(array: this.greenSumImage, index: 0,
						length: this.greenSumImage.Length);
				Array.Clear(array: this.blueSumImage, index: 0,
						length: this.blueSumImage.Length);
				Array.Clear(array: this.sumImage, index: 0,
						length: this.sumImage.Length);
				this.numberOfAccumulatedCameraImages = 0;
				this.clearAccumulatedCameraImages = false;
			}

			// With no averaging the frame is copied straight into the displayed bitmap; otherwise
			// it is only added to sumImage and shown once the average is complete.
			if (this.numberOfCameraImagesToAverage == 1)
			{
				this.averagedCameraImageBitmap.Lock();
				this.averagedCameraImageBitmap.WritePixels(this.cameraAoi,
						imagesToAverage,
						bufferSize,
						stride);
				this.averagedCameraImageBitmap.AddDirtyRect(dirtyRect: this.cameraAoi);
				this.averagedCameraImageBitmap.Unlock();

				this.Image_CameraImage.Source = this.averagedCameraImageBitmap;
			} else
			{
				nqCalibrationCode.much_faster_ImageAdd(
						this.sumImage,
						imagesToAverage,
						imageWidth,
						imageHeight);
			}

			this.numberOfAccumulatedCameraImages++;

			// Shows completed averages and frames in the current one, e.g. "5-003".
			this.Label_ImageCounterValue.Content = this.imageCounter
					+ "-" + this.numberOfAccumulatedCameraImages.ToString(format: "000");

			// The overlay is rebuilt from scratch only when something it depends on has changed,
			// not on every frame.
			if (resetGraphics || this.stripeHeightChanged ||
					this.gradientOrDistanceLinePositionsChanged
					|| this.globalStripeOffsetChanged)
			{
				// Create stripe line image (100% transparent background)
				this.lineOverlayImageBitmap
						= new WriteableBitmap(pixelWidth: imageWidth,
								pixelHeight: imageHeight,
								dpiX: GD.SystemParametersDpiX,
								dpiY: GD.SystemParametersDpiY,
								pixelFormat: PixelFormats.Bgra32,
								palette: null);
				this.Label_RealCameraStripeHeight_px.Content = this.RealCameraStripeHeight_px;
				this.Label_RealCameraStripeHeight_mm.Content = this.RealCameraStripeHeight_mm;

				// write pixel color information into image
				this.lineOverlayImageBitmap.Lock();
				// Get a pointer to the back buffer.
				IntPtr pBackBuffer = this.lineOverlayImageBitmap.BackBuffer;
				// Find the address of the pixel to draw.
				byte* pixels = (byte*)pBackBuffer.ToPointer();

				long bufferStride = this.lineOverlayImageBitmap.BackBufferStride;
				long bufferPerPixelCount
						= (this.lineOverlayImageBitmap.Format.BitsPerPixel + 7)
								/ 8;
				int cameraAoiWidth__DividedBy2_2 = imageWidth / 2;
				// Row of the stripe centre: image centre plus GlobalStripeOffset, clamped so the
				// half stripe plus the 8-row marker radius stays inside the image. Example: height
				// 480, half stripe 16, offset 0 gives 240; offset 300 gives 540, clamped to 480 −
				// 1 − 16 − 8 = 455.
				int cameraAoiHeight__DividedBy2_2 = Math.Min(
						Math.Max(imageHeight / 2 + this.GlobalStripeOffset,
							this.RealCameraStripeHeightDiv2_px + gradientAndDistanceLineRadiusY),
						imageHeight - 1 - this.RealCameraStripeHeightDiv2_px
							- gradientAndDistanceLineRadiusY);
				uint* pointerFirst;
				uint* pointerSecond;
				uint* pointerThird;
				uint* pointerFourth;
				uint* pointerFifth;
				uint* pointerSixth;
				uint* pointerSixthEnd;

				// Zentrale Hoehe
				pointerFirst = (uint*)(pixels
						+ (cameraAoiHeight__DividedBy2_2 - 1) * bufferStride);
				// Dotted horizontal centre line: starting at row centre − 1 and running over two
				// image widths, every fourth pixel is set on that row and the next.
				for (var x = 0; x < imageWidth * 2; x += dotDistance)
				{
					pointerFirst[x] = 0xFFFF_0000;
				}

				// Zentrale Breite
				pointerSecond = (uint*)(pixels
						+ (cameraAoiWidth__DividedBy2_2 - 1)
								* bufferPerPixelCount);
				// Dotted vertical centre line, two pixels wide at columns width / 2 − 1 and width
				// / 2, on every fourth row.
				for (var y = 0; y < imageHeight; y += dotDistance)
				{
					int Y_times_cameraAoiWidth = y * imageWidth;
					pointerSecond[Y_times_cameraAoiWidth] = 0xFFFF_0000;
					pointerSecond[Y_times_cameraAoiWidth + 1] = 0xFFFF_0000;
				}

				// Stripe edges: the top edge row is centre − half height and the bottom one centre
				// − 1 + half height, so with centre 240 and half 16 they are rows 224 and 255,
				// enclosing exactly 32 rows.
				pointerThird
						= (uint*)(pixels
							+ (cameraAoiHeight__DividedBy2_2
									- this.RealCameraStripeHeightDiv2_px
									// Need to position midlle of line on pixel
									)
									* bufferStride);
				pointerFourth
						= (uint*)(pixels
							+ (cameraAoiHeight__DividedBy2_2
									- 1
									+ this.RealCameraStripeHeightDiv2_px
									// Need to position midlle of line on pixel
									)
									* bufferStride);
				for (var x = 0; x < imageWidth; x += dotDistance)
				{
					pointerThird[x] = 0xFF00_FF00;
					pointerFourth[x] = 0xFF00_FF00;
				}

				// Gradient markers start 8 rows above the centre row and run 17 rows down, 3
				// columns wide around each line's x.
				pointerFifth = (uint*)(pixels + ((cameraAoiHeight__DividedBy2_2 - gradientAndDistanceLineRadiusY) * bufferStride));
				foreach (var linePosition in this.gradientLinePositions)
				{
					for (var y = 0; y < gradientAndDistanceLineLength; y++)
					{
						for (var x = -gradientAndDistanceLineRadiusX; x <= gradientAndDistanceLineRadiusX; x++)
						{
							pointerFifth
									[y * imageWidth + linePosition + x]
									= 0xFF00_00FF;
						}
					}
				}

				// Distance markers are drawn at both stripe edges, 17 rows each, the top one
				// starting 8 rows above row centre − half height and the bottom one 8 rows above
				// row centre + half height; the top one is shifted left and the bottom one right
				// by a quarter stripe height, matching where their gradients are measured below.
				pointerSixth = (uint*)(pixels
						+ (cameraAoiHeight__DividedBy2_2
								- this.RealCameraStripeHeightDiv2_px
								- gradientAndDistanceLineRadiusY
								// Need to position midlle of line on pixel
								) * bufferStride);
				pointerSixthEnd = (uint*)(pixels
						+ (cameraAoiHeight__DividedBy2_2
								+ this.RealCameraStripeHeightDiv2_px
								- gradientAndDistanceLineRadiusY
								) * bufferStride);
				foreach (var linePosition in this.distanceLinePositions)
				{
					for (var y = 0; y < gradientAndDistanceLineLength; y++)
					{
						for (var x = -gradientAndDistanceLineRadiusX; x <= gradientAndDistanceLineRadiusX; x++)
						{
							// Need to position midlle of line on pixel
							pointerSixth[y * imageWidth + linePosition + x - hStripeHeight2_Nquarter] = 0xFF80_80FF;
							pointerSixthEnd[y * imageWidth + linePosition + x + hStripeHeight2_Nquarter] = 0xFF80_80FF;
						}
					}
				}

				this.lineOverlayImageBitmap.AddDirtyRect(dirtyRect: this.cameraAoi);
				this.lineOverlayImageBitmap.Unlock();

				this.Image_LineOverlayImage.Source = this.lineOverlayImageBitmap;

				// All three flags are cleared together because one redraw covers every change.
				this.stripeHeightChanged = false;
				this.globalStripeOffsetChanged = false;
				this.gradientOrDistanceLinePositionsChanged = false;
			}

			if (resetGraphics)
			{
				// After a size change both images are shown at 1:1, so ZoomFactor is 1 again, and
				// the view is scrolled to the middle.
				this.Image_CameraImage.Width = this.cameraAoi.Width;
				this.Image_CameraImage.Height = this.cameraAoi.Height;
				this.Image_LineOverlayImage.Width = this.cameraAoi.Width;
				this.Image_LineOverlayImage.Height = this.cameraAoi.Height;

				this.ScrollViewer_Image_CameraImage.UpdateLayout();
				this.ScrollViewer_Image_LineOverlayImage.UpdateLayout();

				int centerX = (int)Math.Round(this.ScrollViewer_Image_LineOverlayImage.ScrollableWidth / 2);
				int centerY = (int)Math.Round(this.ScrollViewer_Image_LineOverlayImage.ScrollableHeight / 2);
				this.ScrollViewer_Image_LineOverlayImage.ScrollToHorizontalOffset(offset: centerX);
				this.ScrollViewer_Image_LineOverlayImage.ScrollToVerticalOffset(offset: centerY);
			}

			// An average is complete once enough frames are collected; with averaging at 1 this
			// holds on every frame.
			if (this.numberOfAccumulatedCameraImages
					>= this.numberOfCameraImagesToAverage)
			{
				// Laengere Belichtung
				if (this.numberOfCameraImagesToAverage > 1)
				{
					// Divides the accumulated sums by the frame count into the displayed bitmap's
					// back buffer.
					this.averagedCameraImageBitmap.Lock();
					nqCalibrationCode.much_faster_ImageDivide(
							this.averagedCameraImageBitmap.BackBuffer,
							this.sumImage,
							imageWidth,
							imageHeight,
							this.numberOfAccumulatedCameraImages);
					this.averagedCameraImageBitmap.AddDirtyRect(dirtyRect: this.cameraAoi);
					this.averagedCameraImageBitmap.Unlock();
				}

				// Copies the average into the second bitmap, which is then marked in place, so the
				// original stays unmarked for measuring.
				this.averagedCameraImageBitmapWithSaturationInformation.Lock();
				this.averagedCameraImageBitmap.CopyPixels(
						this.cameraAoi,
						this.averagedCameraImageBitmapWithSaturationInformation
								.BackBuffer,
						bufferSize,
						stride);
				this.averagedCameraImageBitmapWithSaturationInformation.AddDirtyRect(
					dirtyRect: this.cameraAoi);
				this.averagedCameraImageBitmapWithSaturationInformation.Unlock();

				nqCalibrationCode.SaturationTypes saturationType =
					nqCalibrationCode.DetectAndWritePixelsSaturation(
						this.averagedCameraImageBitmapWithSaturationInformation
								.BackBuffer,
						this.cameraAoi.Width,
						this.cameraAoi.Height,
						MainWindow.maxUnsaturatedValue);

				// The brightness label background shows the result: none, orange when almost
				// saturated, red when saturated.
				switch (saturationType)
				{
					case nqCalibrationCode.SaturationTypes.NotSaturated:
						this.Label_Brightness.Background = null;
						break;

					case nqCalibrationCode.SaturationTypes.AlmostSaturated:
						this.Label_Brightness.Background = MainWindow.orangeBrush;
						break;

					case nqCalibrationCode.SaturationTypes.Saturated:
						this.Label_Brightness.Background = Brushes.Red;
						break;
				}

				this.Image_CameraImage.Source = this.averagedCameraImageBitmapWithSaturationInformation;

				// Brightness search by bisection over master gain. A saturated or almost saturated
				// image lowers the upper bound to the current gain, otherwise the lower bound
				// rises to it, and the next gain is the midpoint. Example with bounds 0–100 and
				// gain 50 saturated: upper 50, gain 25; if that is unsaturated, lower 25, gain 37.
				// Setting Textbox_Brightness applies the gain and restarts the average, so each
				// step judges a fresh image. It stops once the bounds are at most 1 apart and
				// resets them to 0 and 100.
				if (this.autoFindBrightness)
				{
					if (this.saturationBrightnessUpperBound - this.saturationBrightnessLowerBound
							> 1)
					{
						if (saturationType
								== nqCalibrationCode.SaturationTypes.AlmostSaturated
							|| saturationType
								== nqCalibrationCode.SaturationTypes.Saturated)
						{
							this.saturationBrightnessUpperBound
									= this.gainSettings[this.CurrentDeviceID].master;
						} else
						{
							this.saturationBrightnessLowerBound
									= this.gainSettings[this.CurrentDeviceID].master;
						}

						this.gainSettings[this.CurrentDeviceID].master
								= (this.saturationBrightnessUpperBound
									+ this.saturationBrightnessLowerBound)
								/ 2;
						this.Textbox_Brightness.Text
								= this.gainSettings[this.CurrentDeviceID].master.ToString();
					} else
					{
						this.autoFindBrightness = false;
						this.saturationBrightnessLowerBound = 0;
						this.saturationBrightnessUpperBound = 100;
					}

					this.ConfigureComponents();
				}

				this.averagedCameraImageBitmap.Lock();
				TubeBase.ImageProcessing.ImagePointer writeableBitmapBackBufferPointer
						= new TubeBase.ImageProcessing.ImagePointer(
							new TubeBase.ImageProcessing.Image(startPointer: averagedCameraImageBitmap.BackBuffer,
								width: imageWidth,
								height: imageHeight,
								hasAlphaChannel: false,
								label: "tempImageFromBuffer"));
				// Reads the pixel at the image centre of the average; in Bgr32 red is bits 16–23,
				// green 8–15 and blue 0–7 of the 32-bit value.
				int* writeableBitmapBackBufferPointerCenter
						= (int*)writeableBitmapBackBufferPointer.GetLocationPointer(
							new System.Drawing.Point(imageWidth / 2, imageHeight / 2));
				int centerColor = *writeableBitmapBackBufferPointerCenter;
				this.averagedCameraImageBitmap.Unlock();

				this.Label_ImageCounterValue.Content = this.imageCounter
						+ "-" + this.numberOfAccumulatedCameraImages.ToString(format: "000");
				byte r = (byte)(centerColor >> 16);
				byte g = (byte)(centerColor >> 8);
				byte b = (byte)(centerColor);
				this.Label_RgbValues.Content = string.Format(
						format: string.Format(
								format: "{0},{1},{2}", arg0: r, arg1: g, arg2: b));

				if (this.saveWhiteBalanceFile)
				{
					// Unparsable radius text leaves 0, which saves the average without blurring.
					double blurRadius = 0;
					double.TryParse(s: this.TextBox_GaussRadius.Text,
							result: out blurRadius);

					BitmapSource tempBitmap;
					// if no filter required, avoid high effort conversion
					if (blurRadius == 0)
					{
						tempBitmap = this.averagedCameraImageBitmap;
					} else
					{
						// smoothen image using effect
						if (this.blurEffect.Radius != blurRadius)
						{
							// Creates object for calculating a Gauss convolution effect on a WriteableBitmap.
							this.blurEffect =
								new BlurEffect()
								{
									KernelType = KernelType.Gaussian,
									Radius = blurRadius,
									RenderingBias = RenderingBias.Quality
								};
						}

						// no clue why, but this is required, then MediaEffect applies color correction for bgr8 ?!
						if (!this.blurEffect.IsFrozen)
						{
							// A frozen effect cannot be changed afterwards, which is why a
							// different radius needs the new BlurEffect created above.
							this.blurEffect.Freeze();
						}

						tempBitmap
								= nqCalibrationCode.GetBitmapWithEffect(source: this.averagedCameraImageBitmap,
										effect: this.blurEffect);
					}

					// get correct file name
					nqEye currentCamera = this.cameraThreadClass.StripeCameras[this.CurrentDeviceID];
					// The file name depends on the selected camera, the strobe mode and whether
					// the backing bar is angled, so each combination gets its own white balance
					// file in the config directory.
					bool backingBarIsAngled = this.BackingBarIsAngled;
					string whiteBalanceFileName = currentCamera
							.GetWhiteBalanceFilename(this.StrobeModeIndex,
									backingBarIsAngled, true);
					string whiteBalanceFilePathName
							= Path.Combine(path1: nqDirectory.pathRenlatixConfig,
									path2: whiteBalanceFileName);

					// save scaled bitmap data
					nqCalibrationCode.SaveBitmapSource(tempBitmap,
							whiteBalanceFilePathName);

					MessageBox.Show(string.Format("White balance file \"{0}\" and gain was saved.", whiteBalanceFilePathName));

					// The flag is cleared and the save button re-enabled only after the file is
					// written.
					this.saveWhiteBalanceFile = false;
					this.ConfigureComponents();
				}

				// For each gradient line, measures the steepest gradient and the inflection point
				// in the 17 × 3 window around the stripe centre row; the inflection point is
				// converted from pixels to millimetres with the camera resolution.
				for (int i = 0; i < this.gradientLinePositions.Count; i++)
				{
					double maxGradient; double inflectionPoint;
					nqCalibrationCode.GetGradient(
							MainWindow.gradientAndDistanceLineRadiusY,
							MainWindow.gradientAndDistanceLineLength,
							MainWindow.gradientAndDistanceLineRadiusX,
							MainWindow.gradientAndDistanceLineWidth,
							this.averagedCameraImageBitmap
									.BackBuffer,
							this.cameraAoi.Width,
							this.cameraAoi.Height,
							this.gradientLinePositions[i],
							0,
							true,
							out maxGradient,
							out inflectionPoint);
					double inflectionPointMM
							= inflectionPoint * this.CameraResolution;

					this.gradientLabels[i].Content = maxGradient.ToString(format: "0.00");
					this.inflectionPointLabels[i].Content
							= inflectionPointMM.ToString(format: "0.00");
				}

				// Each distance line measures the top edge a quarter stripe height to the left and
				// the bottom edge a quarter to the right, at offsets of minus and plus half the
				// stripe height from the centre. Distance = (stripe px + bottom inflection − top
				// inflection) × resolution, e.g. (32 + 2 − (−2)) × 0.3125 = 11.25 mm.
				for (int i = 0; i < this.distanceLinePositions.Count; i++)
				{
					double maxGradientTop; double inflectionPointTop;
					nqCalibrationCode.GetGradient(MainWindow.gradientAndDistanceLineRadiusY,
							MainWindow.gradientAndDistanceLineLength,
							MainWindow.gradientAndDistanceLineRadiusX,
							MainWindow.gradientAndDistanceLineWidth,
							this.averagedCameraImageBitmap.BackBuffer,
							this.cameraAoi.Width,
							this.cameraAoi.Height,
							this.distanceLinePositions[i]
									- hStripeHeight2_Nquarter,
							// Need to position midlle of line on pixel
							-1 * this.RealCameraStripeHeightDiv2_px,
							false,
							out maxGradientTop,
							out inflectionPointTop);

					double maxGradientBottom; double inflectionPointBottom;
					nqCalibrationCode.GetGradient(MainWindow.gradientAndDistanceLineRadiusY,
							MainWindow.gradientAndDistanceLineLength,
							MainWindow.gradientAndDistanceLineRadiusX,
							MainWindow.gradientAndDistanceLineWidth,
							this.averagedCameraImageBitmap.BackBuffer,
							this.cameraAoi.Width,
							this.cameraAoi.Height,
							this.distanceLinePositions[i]
									+ hStripeHeight2_Nquarter,
							// Need to position midlle of line on pixel
							+1 * this.RealCameraStripeHeightDiv2_px,
							true,
							out maxGradientBottom,
							out inflectionPointBottom);

					// distance = top part + stripe height + bottom part
					double distanceMM = (this.RealCameraStripeHeight_px
							+ inflectionPointBottom - inflectionPointTop)
							* this.CameraResolution;

					this.distanceLabels[i].Content
							= distanceMM.ToString(format: "00.00");
				}

				// Ends this average; the next frame starts a new sum.
				this.imageCounter++;
				this.clearAccumulatedCameraImages = true;
			}
		}

		/// <summary>
		/// Renders an Image carrying the effect into a RenderTargetBitmap of the source's pixel
		/// size and DPI; Arrange gives the element a layout size without placing it in the window,
		/// and freezing makes the result read-only and usable from other threads.
		/// </summary>
		private BitmapSource GetBitmapWithEffect(WriteableBitmap source, Effect effect)
		{
			// Create an Image object.
			Image image = new Image();

			// Set the Image source to the WriteableBitmap.
			image.Effect = effect;
			image.Source = source;
			image.Arrange(new Rect(0, 0, source.Width, source.Height));

			// Blur Image
			RenderTargetBitmap blurBmp
					= new RenderTargetBitmap(source.PixelWidth, source.PixelHeight,
							source.DpiX, source.DpiY, PixelFormats.Default);
			blurBmp.Render(image);

			blurBmp.Freeze();

			return blurBmp;
		}

		/// <summary>
		/// The overlay scroll viewer is the one the user scrolls; the camera image viewer copies
		/// its offsets so both layers stay aligned, and the labels move with them.
		/// </summary>
		private void ScrollViewer_Image_LineOverlayImage_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			this.ScrollViewer_Image_CameraImage.ScrollToHorizontalOffset(
					offset: this.ScrollViewer_Image_LineOverlayImage.HorizontalOffset);
			this.ScrollViewer_Image_CameraImage.ScrollToVerticalOffset(
					offset: this.ScrollViewer_Image_LineOverlayImage.VerticalOffset);
			this.UpdateGradientAndDistanceLabelsPositions();
		}

		/// <summary>
		/// Toggles a measuring line at the clicked column. The click is converted to image pixels
		/// by dividing by the zoom, e.g. 200 display pixels at zoom 2 gives column 100. If an
		/// existing line lies within 36 pixels, the first such line and its labels are removed;
		/// otherwise a new line is appended together with new labels at the end of the matching
		/// lists, keeping indices aligned.
		/// </summary>
		private void Image_LineOverlayImage_MouseUp(object sender, MouseButtonEventArgs e)
		{
			List<int> changingLinePositions = null;

			switch (this.clickMode)
			{
				case (MainWindow.ClickModes.Gradient):
					changingLinePositions = this.gradientLinePositions;
					break;

				case (MainWindow.ClickModes.Distance):
					changingLinePositions = this.distanceLinePositions;
					break;
			}

			int x
					= (int)(e.GetPosition(
							relativeTo: this.Image_LineOverlayImage).X
						/ this.ZoomFactor);

			bool lineWithinMinRadius = false;
			int i = 0;
			while ((!lineWithinMinRadius)
					&& (i < changingLinePositions.Count))
			{
				if (Math.Abs(value: changingLinePositions[i] - x)
						< MainWindow.gradientAndDistanceLinesMinDistanceRadius)
				{
					lineWithinMinRadius = true;
				} else
				{
					i++;
				}
			}

			if (lineWithinMinRadius)
			{
				changingLinePositions.RemoveAt(index: i);

				switch (this.clickMode)
				{
					case (MainWindow.ClickModes.Gradient):
						this.Grid_MainGrid.Children.Remove(
								element: this.gradientLabels[i]);
						this.Grid_MainGrid.Children.Remove(
								element: this.inflectionPointLabels[i]);
						this.gradientLabels.RemoveAt(index: i);
						this.inflectionPointLabels.RemoveAt(index: i);
						break;

					case (MainWindow.ClickModes.Distance):
						this.Grid_MainGrid.Children.Remove(
								element: this.distanceLabels[i]);
						this.distanceLabels.RemoveAt(index: i);
						break;
				}
			} else
			{
				changingLinePositions.Add(item: x);

				switch (this.clickMode)
				{
					case (MainWindow.ClickModes.Gradient):
						System.Windows.Controls.Label gradientLabel
								= new System.Windows.Controls.Label()
								{
									Content = "0.00",
									FontSize = 24,
									HorizontalAlignment =
											System.Windows.HorizontalAlignment.Left,
									VerticalAlignment =
											System.Windows.VerticalAlignment.Bottom,
									HorizontalContentAlignment =
											System.Windows.HorizontalAlignment.Center,
									Width = MainWindow.gradientAndDistanceLabelWidth,
									Margin = new Thickness(
											left: this.GradientAndDistanceLabelMarginDefaultLeft
												- MainWindow.gradientAndDistanceLinesMinDistanceRadius,
											top: 0,
											right: 0,
											bottom: MainWindow.gradientLabelMarginBottom)
								};
						System.Windows.Controls.Grid.SetRow(element: gradientLabel,
								value: 1);
						this.gradientLabels.Add(item: gradientLabel);
						this.Grid_MainGrid.Children.Add(element: gradientLabel);

						System.Windows.Controls.Label inflectionPointLabel
								= new System.Windows.Controls.Label()
								{
									Content = "0.00",
									FontSize = 24,
									HorizontalAlignment = HorizontalAlignment.Left,
									VerticalAlignment = VerticalAlignment.Bottom,
									HorizontalContentAlignment =
											HorizontalAlignment.Center,
									Width = MainWindow.gradientAndDistanceLabelWidth,
									Margin = new Thickness(
										left: this.GradientAndDistanceLabelMarginDefaultLeft
											- MainWindow.gradientAndDistanceLinesMinDistanceRadius,
										top: 0,
										right: 0,
										bottom: MainWindow.inflectionPointAndDistanceLabelMarginBottom)
								};
						System.Windows.Controls.Grid.SetRow(element: inflectionPointLabel, value: 1);
						this.inflectionPointLabels.Add(item: inflectionPointLabel);
						this.Grid_MainGrid.Children.Add(element: inflectionPointLabel);

						break;

					case (MainWindow.ClickModes.Distance):
						System.Windows.Controls.Label distanceLabel
								= new System.Windows.Controls.Label()
								{
									Content = "0.00",
									FontSize = 24,
									HorizontalAlignment
											= System.Windows.HorizontalAlignment.Left,
									VerticalAlignment
											= System.Windows.VerticalAlignment.Bottom,
									HorizontalContentAlignment
											= System.Windows.HorizontalAlignment.Center,
									Width = MainWindow.gradientAndDistanceLabelWidth,
									Margin = new Thickness(
										left: this.GradientAndDistanceLabelMarginDefaultLeft
											- MainWindow.gradientAndDistanceLinesMinDistanceRadius,
										top: 0,
										right: 0,
										bottom: MainWindow.inflectionPointAndDistanceLabelMarginBottom)
							};
						System.Windows.Controls.Grid.SetRow(element: distanceLabel, value: 1);
						this.distanceLabels.Add(item: distanceLabel);
						this.Grid_MainGrid.Children.Add(element: distanceLabel);
						break;
				}

				this.UpdateGradientAndDistanceLabelsPositions();
			}

			// Either way the overlay is redrawn with the next frame.
			this.gradientOrDistanceLinePositionsChanged = true;
		}

		/// <summary>
		/// Writes the selected system's resolution into the text box, whose TextChanged handler
		/// then applies it.
		/// </summary>
		private void ComboBox_SystemType_SelectionChanged(object sender,
				SelectionChangedEventArgs e)
		{
			this.TextBox_CameraResolution.Text
					= this.systemTypesAndResolutions[
							key: (string)this.ComboBox_SystemType.SelectedItem]
						.ToString();
		}

		/// <summary>
		/// Switches gain controls and measurements to the chosen camera; UpdateGainValues loads its
		/// gains into the UI.
		/// </summary>
		private void ComboBox_DeviceID_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.CurrentDeviceID = this.ComboBox_DeviceID.SelectedIndex;

			this.UpdateGainValues();

			this.ConfigureComponents();
		}

		/// <summary>
		/// Text that cannot be parsed keeps the current resolution. The board is updated because
		/// the stripe height in encoder pulses depends on the resolution.
		/// </summary>
		private void TextBox_CameraResolution_TextChanged(object sender, TextChangedEventArgs e)
		{
			double resolution  // [mm/pulse]
					= this.TextBox_CameraResolution.Text.ToDouble(
							defaultValue: this.CameraResolution);

			this.CameraResolution = resolution;

			this.SendI2CCommands();
		}

		/// <summary>
		/// Same pattern for the desired stripe height; the setter also flags the overlay for
		/// redraw.
		/// </summary>
		private void TextBox_DesiredCameraStripeHeight_TextChanged(object sender, TextChangedEventArgs e)
		{
			double desiredCameraStripeHeight_mm
					= this.TextBox_DesiredCameraStripeHeight.Text.ToDouble(
							defaultValue: this.DesiredCameraStripeHeight_mm);

			this.DesiredCameraStripeHeight_mm = desiredCameraStripeHeight_mm;

			this.SendI2CCommands();
		}

		/// <summary>
		/// A new flash duration changes exposure, so the running average is discarded.
		/// </summary>
		private void ComboBox_FlashDuration_SelectionChanged(object sender,
				SelectionChangedEventArgs e)
		{
			if (!this.isInitialized)
			{ return; }

			this.SendI2CCommands();
			this.clearAccumulatedCameraImages = true;
		}

		private void ComboBox_StrobeMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.ChangeStrobeMode();
		}

		/// <summary>
		/// Trigger mode changes are made only while the stripe camera thread is paused.
		/// </summary>
		private void Checkbox_HardwareTrigger_Checked(object sender, RoutedEventArgs e)
		{
			this.cameraThreadClass.ChangeStripeCameraStateSync(uEyeThreadClass.State.Paused);
			this.SetHardwareTrigger();
			this.cameraThreadClass.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);
		}

		private void Checkbox_HardwareTrigger_Unchecked(object sender, RoutedEventArgs e)
		{
			this.cameraThreadClass.ChangeStripeCameraStateSync(uEyeThreadClass.State.Paused);
			this.SetSoftwareTrigger();
			this.cameraThreadClass.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);
		}

		/// <summary>
		/// Both encoder direction handlers resend all board settings, which read the checkbox
		/// state.
		/// </summary>
		private void Checkbox_InvertEncoderDirection_Checked(object sender, RoutedEventArgs e)
		{
			this.SendI2CCommands();
		}

		private void Checkbox_InvertEncoderDirection_Unchecked(object sender, RoutedEventArgs e)
		{
			this.SendI2CCommands();
		}

		/// <summary>
		/// Starts the brightness search; dispatcher advances it once per completed average.
		/// </summary>
		private void Button_AutoBrightness_Click(object sender, RoutedEventArgs e)
		{
			this.autoFindBrightness = true;
			this.ConfigureComponents();
		}

		/// <summary>
		/// Only edits the text box; Textbox_Brightness_TextChanged clamps and applies the value.
		/// </summary>
		private void Button_DecreaseBrightness_Click(object sender, RoutedEventArgs e)
		{
			this.Textbox_Brightness.Text
					= (this.gainSettings[this.CurrentDeviceID].master - 1).ToString();
		}

		/// <summary>
		/// Parses the brightness text, clamps it to 0–100, writes the clamped value back and
		/// applies it. Unparsable text makes TryParse store 0, so the gain becomes 0. Does nothing
		/// before cameras are initialised.
		/// </summary>
		private void Textbox_Brightness_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (this.gainSettings != null)
			{
				int userInput = this.gainSettings[this.CurrentDeviceID].master;
				int.TryParse(s: this.Textbox_Brightness.Text, result: out userInput);
				this.gainSettings[this.CurrentDeviceID].master
						= userInput.LimitValue(minimumValue: 0, maximumValue: 100);
				this.Textbox_Brightness.Text
						= this.gainSettings[this.CurrentDeviceID].master
								.ToString();

				this.ConfigureComponents();
				this.ChangeHardwareGain();
			}
		}

		private void Button_IncreaseBrightness_Click(object sender, RoutedEventArgs e)
		{
			this.Textbox_Brightness.Text
					= (this.gainSettings[this.CurrentDeviceID].master + 1)
							.ToString();
		}

		private void Checkbox_GainBoost_Checked(object sender, RoutedEventArgs e)
		{
			this.ChangeGainBoost(enable: true);
		}

		private void Checkbox_GainBoost_Unchecked(object sender, RoutedEventArgs e)
		{
			this.ChangeGainBoost(enable: false);
		}

		/// <summary>
		/// Gains are saved now; the white balance image itself is saved by dispatcher at the next
		/// completed average.
		/// </summary>
		private void Button_SaveWhiteBalanceFile_Click(object sender, RoutedEventArgs e)
		{
			this.saveWhiteBalanceFile = true;
			this.ConfigureComponents();
			this.SaveIniFiles();
		}

		private void RadioButton_ClickModeGradient_Checked(object sender, RoutedEventArgs e)
		{
			this.clickMode = MainWindow.ClickModes.Gradient;
		}

		private void RadioButton_ClickModeDistance_Checked(object sender, RoutedEventArgs e)
		{
			this.clickMode = MainWindow.ClickModes.Distance;
		}

		private void Button_ZoomOut_Click(object sender, RoutedEventArgs e)
		{
			this.Zoom(zoomIn: false);
		}

		private void Button_ZoomIn_Click(object sender, RoutedEventArgs e)
		{
			this.Zoom(zoomIn: true);
		}

		/// <summary>
		/// Unparsable text sets the count to 0, as TryParse writes 0 on failure; any change
		/// restarts the sum.
		/// </summary>
		private void TextBox_ImagesToAverage_TextChanged(object sender,
			TextChangedEventArgs e)
		{
			int.TryParse(s: this.TextBox_ImagesToAverage.Text,
					result: out this.numberOfCameraImagesToAverage);
			this.clearAccumulatedCameraImages = true;
		}

		/// <summary>
		/// Opens the I2C test dialog modally; its requests are executed on the master camera by
		/// i2CTestForm_I2COperation.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (this.cameraThreadClass != null
					&& this.cameraThreadClass.MasterCamera != null)
			{
				nqI2CTestForm nqI2CTestForm = new nqI2CTestForm();
				nqI2CTestForm.I2COperation +=
					new TubeForms.I2COperation(
						this.i2CTestForm_I2COperation);
				nqI2CTestForm.ShowDialog();
			}
		}

		/// <summary>
		/// Simulated I2C operation: returns 0 or 1 at random, and a read yields a random 16-bit
		/// value; writes change nothing.
		/// </summary>
		private int i2CTestForm_I2COperation_Simulation(
			I2COperationType operationType,
			RegisterAdressType registerAdressType,
			bool WriteDontWait,
			int slaveDeviceAdress,
			int slaveRegisterAdress,
			ref ushort readWriteData)
		{
			int retCode = this.rnd.Next(0, 2);

			switch (operationType)
			{
				case TubeForms.I2COperationType.e_Write:
					break;
				case TubeForms.I2COperationType.e_Read:
					readWriteData = (ushort)this.rnd.Next(65536);
					break;
			}

			return retCode;
		}

		/// <summary>
		/// Executes an I2C request from the test dialog on the master camera. Byte registers pass
		/// the fixed value 0x2000_0000 regardless of the given register, short-word registers pass
		/// the register with 0x1000_0000 ORed in, and word registers pass it unchanged; unknown
		/// types are treated as byte. The 16-bit data travels as two bytes in the machine's byte
		/// order, and unknown operations are handled as reads.
		/// </summary>
		private int i2CTestForm_I2COperation(I2COperationType operationType,
			RegisterAdressType registerAdressType,
			bool WriteDontWait, byte slaveDeviceAdress, int slaveRegisterAdress,
			bool disableRewrite, ref ushort readWriteData)
		{
			int retCode = 0;

			int slaveRegisterAdress_userOperation;
			switch (registerAdressType)
			{
				default:
				case TubeForms.RegisterAdressType.e_byte:
					slaveRegisterAdress_userOperation = 0X2000_0000;
					break;
				case TubeForms.RegisterAdressType.e_shortWordRegister:
					slaveRegisterAdress_userOperation = 0X1000_0000
						| slaveRegisterAdress;
					break;
				case TubeForms.RegisterAdressType.e_wordRegister:
					slaveRegisterAdress_userOperation = slaveRegisterAdress;
					break;
			}

			byte[] readWriteBytes = BitConverter.GetBytes(value: readWriteData);
			switch (operationType)
			{
				case TubeForms.I2COperationType.e_Write:
					retCode = this.cameraThreadClass.MasterCamera
						.WriteOverSerialBus(
						nqEye.SerialPortType.sptAuto,
						slaveDeviceAdress,
						slaveRegisterAdress_userOperation,
						!WriteDontWait,
						readWriteBytes,
						0,
						disableRewrite);
					break;

				default:
				case TubeForms.I2COperationType.e_Read:
					retCode = this.cameraThreadClass.MasterCamera.ReadI2C(
						(int)slaveDeviceAdress, slaveRegisterAdress_userOperation,
						ref readWriteBytes);
					readWriteData = BitConverter.ToUInt16(
							value: readWriteBytes, startIndex: 0);
					break;
			}

			return retCode;
		}

		/// <summary>
		/// Re-applies the stripe AOIs when a master camera exists; the offset used is the
		/// GlobalStripeOffset field.
		/// </summary>
		private void SetGlobalStripeOffset(int aGlobalStripeOffset)
		{
			if (this.cameraThreadClass != null
					&& this.cameraThreadClass.MasterCamera != null)
			{
				this.uEyeInitStripeAOI();
			}
		}

		/// <summary>
		/// Sends the stripe geometry to the camera thread: sensor height, per-camera stripe width,
		/// current stripe height in pixels, the global offset and the per-camera offsets.
		/// </summary>
		private void uEyeInitStripeAOI()
		{
			if (this.cameraThreadClass != null)
			{
				this.cameraThreadClass.InitStripeAOIs(
						false,
						false,
						GD.Settings.CameraSensorHeightOfStripeCameras,
						this.GD_Settings_StripeWidthPerCamera,
						this.RealCameraStripeHeight_px,
						this.GlobalStripeOffset,
						StripeOffsets16);
			}
		}

		/// <summary>
		/// Only text that parses as an integer changes the offset; the overlay is redrawn with the
		/// next frame.
		/// </summary>
		private void Textbox_GlobalStripeOffset_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (int.TryParse(s: this.Textbox_GlobalStripeOffset.Text, result: out int globalStripeOffset))
			{
				this.GlobalStripeOffset = globalStripeOffset;
				this.globalStripeOffsetChanged = true;
			}
		}

		/// <summary>
		/// Steps of 2 keep an even offset even; writing the text also runs the TextChanged handler,
		/// which parses back the same value.
		/// </summary>
		private void Button_Decrease_GlobalStripeOffset_Click(object sender, RoutedEventArgs e)
		{
			this.GlobalStripeOffset -= 2;
			this.globalStripeOffsetChanged = true;
			this.Textbox_GlobalStripeOffset.Text = this.GlobalStripeOffset.ToString();
		}

		private void Button_Increase_GlobalStripeOffset_Click(object sender, RoutedEventArgs e)
		{
			this.GlobalStripeOffset += 2;
			this.globalStripeOffsetChanged = true;
			this.Textbox_GlobalStripeOffset
					.Text = this.GlobalStripeOffset.ToString();
		}

		/// <summary>
		/// Parses R, G and B straight into the selected camera's GainSetting and applies all gains
		/// with the 1-based device number. Parsing stops at the first failure, and the failed parse
		/// has already written 0 into that channel before the message is shown.
		/// </summary>
		private void textBoxChannelGainChanged(object sender, TextChangedEventArgs e)
		{
			if (!this.updating)
			{
				if (this.gainSettings != null)
				{
					GainSetting g = this.gainSettings[this.CurrentDeviceID];
					if (int.TryParse(s: this.textBoxRGain?.Text, result: out g.r)
							&& int.TryParse(s: this.textBoxGGain?.Text, result: out g.g)
							&& int.TryParse(s: this.textBoxBGain?.Text, result: out g.b))
					{
						this.cameraThreadClass?.SetMasterGain(
								this.CurrentDeviceID + 1, g.master,
								g.r, g.g, g.b);
					} else
					{
						_ = MessageBox.Show(
								messageBoxText: "Gain settings not valid. Not applied!");
					}
				}
			}
		}

		/// <summary>
		/// Fills the gain controls for the selected camera. Setting the brightness text and the
		/// boost checkbox runs their change handlers when the value differs, which apply those
		/// values to the camera.
		/// </summary>
		private void UpdateGainValues()
		{
			this.Textbox_Brightness.Text
					= this.gainSettings[this.CurrentDeviceID].master.ToString();
			this.Checkbox_GainBoost.IsChecked
					= this.gainSettings[this.CurrentDeviceID].boost;

			this.updating = true;
			this.textBoxRGain.Text = this.gainSettings[this.CurrentDeviceID].r.ToString();
			this.textBoxGGain.Text = this.gainSettings[this.CurrentDeviceID].g.ToString();
			this.updating = false;
			this.textBoxBGain.Text = this.gainSettings[this.CurrentDeviceID].b.ToString();
		}

		/// <summary>
		/// Each IO checkbox sets its output when checked and resets it when unchecked.
		/// </summary>
		private void checkBoxInspectionActive_Click(object sender, RoutedEventArgs e)
		{
			this.ChangeIO(cameraIO: CameraIO.InspectionActive,
					doReset: !(sender as System.Windows.Controls.CheckBox).IsChecked.Value);
		}

		private void checkBoxDefectFound_Click(object sender, RoutedEventArgs e)
		{
			this.ChangeIO(cameraIO: CameraIO.DefectFound,
					doReset: !(sender as System.Windows.Controls.CheckBox).IsChecked.Value);
		}

		private void checkBoxSlowDown_Click(object sender, RoutedEventArgs e)
		{
			this.ChangeIO(cameraIO: CameraIO.SlowDown,
					doReset: !(sender as System.Windows.Controls.CheckBox).IsChecked.Value);
		}

		private void checkBoxFinalStop_Click(object sender, RoutedEventArgs e)
		{
			this.ChangeIO(cameraIO: CameraIO.FinalStop,
					doReset: !(sender as System.Windows.Controls.CheckBox).IsChecked.Value);
		}

		/// <summary>
		/// Sets or resets one controller-board output without waiting for the write; does nothing
		/// when there is no master camera.
		/// </summary>
		private void ChangeIO(CameraIO cameraIO, bool doReset)
		{
			if (GD.Vision.MasterCamera == null)
			{ return; }

			switch (cameraIO)
			{
				case CameraIO.InspectionActive:
					if (doReset)
					{ GD.Vision.MasterCamera.I2C.ResetInspectionActiveIO(
							writeDontWait: true); } else
					{ GD.Vision.MasterCamera.I2C.SetInspectionActiveIO(
							writeDontWait: true); }

					break;

				case CameraIO.DefectFound:
					if (doReset)
					{ GD.Vision.MasterCamera.I2C.ResetDefectIO(
							writeDontWait: true); } else
					{ GD.Vision.MasterCamera.I2C.SetDefectIO(
							writeDontWait: true); }

					break;

				case CameraIO.SlowDown:
					if (doReset)
					{ GD.Vision.MasterCamera.I2C.ResetSlowDownIO(
							writeDontWait: true); } else
					{ GD.Vision.MasterCamera.I2C.SetSlowDownIO(
							writeDontWait: true); }

					break;

				case CameraIO.FinalStop:
					if (doReset)
					{ GD.Vision.MasterCamera.I2C.ResetFinalStopIO(
							writeDontWait: true); } else
					{ GD.Vision.MasterCamera.I2C.SetFinalStopIO(
							writeDontWait: true); }

					break;

				default:
					break;
			}
		}

		#endregion

		#region Helper class

		/// <summary>
		/// Gains of one camera as stored in the "Gain" section of its ini file: master gain, boost
		/// on or off, and the three channel values.
		/// </summary>
		private class GainSetting
		{
			public int master;
			public bool boost;
			public int r;
			public int g;
			public int b;

			/// <summary>
			/// Writes all five values; a null camera is ignored.
			/// </summary>
			public void Save(nqEye currentCamera)
			{
				if (currentCamera == null)
				{ return; }

				IniFile iniFile = new IniFile(
						aFileName: currentCamera.GetIniFileName());
				iniFile.IniWriteValue(
						section: "Gain", key: "Red", value: this.r.ToString());
				iniFile.IniWriteValue(
						section: "Gain", key: "Green", value: this.g.ToString());
				iniFile.IniWriteValue(
						section: "Gain", key: "Blue", value: this.b.ToString());
				iniFile.IniWriteValue(
						section: "Gain", key: "GainBoost",
						value: this.boost ? "1" : "0");
				iniFile.IniWriteValue(
						section: "Gain", key: "Master",
						value: this.master.ToString());
			}

			/// <summary>
			/// A missing or unparsable value becomes 0 because TryParse writes 0 on failure; boost
			/// is on only when stored as exactly "1".
			/// </summary>
			public void Load(nqEye currentCamera)
			{
				IniFile iniFile = new IniFile(
						aFileName: currentCamera.GetIniFileName());
				int.TryParse(
						s: iniFile.IniReadValue(section: "Gain", key: "Red"),
						result: out this.r);
				int.TryParse(
						s: iniFile.IniReadValue(section: "Gain", key: "Green"),
						result: out this.g);
				int.TryParse(
						s: iniFile.IniReadValue(section: "Gain", key: "Blue"),
						result: out this.b);
				int.TryParse(
						s: iniFile.IniReadValue(section: "Gain", key: "Master"),
						result: out this.master);
				this.boost = "1" == iniFile.IniReadValue(
						section: "Gain", key: "GainBoost");
			}
		}

		#endregion

		#region Enumerations

		private enum ClickModes
		{
			Gradient,
			Distance
		}

		#endregion

		#region Nested class

		/// <summary>
		/// Camera settings handed to InitCameras; inspection is always reported as disabled.
		/// </summary>
		private class CameraSettings : TubeContracts.Hardware.ICameraSettings
		{
			public bool IsInspectionEnabled => false;
		}

		#endregion
	}

	#endregion
}
