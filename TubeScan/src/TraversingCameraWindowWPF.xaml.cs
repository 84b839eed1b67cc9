/*
 * Shows the live image of the traversing camera in a window placed on the secondary monitor. The
 * constructor sizes the bitmap from the camera configuration and subscribes to the camera's
 * new-image event. The subscription is removed when the window closes. Each event is throttled to
 * the configured frame rate. The image is copied out under the buffer's read lock and shifted by
 * the registration offset, then written into the bitmap on the window's thread. Dragging the
 * window keeps it on the secondary monitor and stores its position, relative to that monitor, in
 * the settings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Input;

using System.Windows.Media;
using System.Windows.Media.Imaging;

using TubeBase;
using TubeHardware;


namespace TubeScan
	{
	/// <summary>
	/// Interaction logic for TraversingCameraWindowWPF.xaml
	/// </summary>
	public partial class TraversingCameraWindowWPF
		{
		#region Class Members
		/// <summary>
		/// The left edge of the secondary monitor. Stored window positions are relative to it.
		/// </summary>
		public double LeftOffset { get; private set; }

		/// <summary>
		/// Matches the 4 bytes per pixel of PixelFormats.Bgr32 used for the bitmaps.
		/// </summary>
		private const int ARgbBytesPerPixel = 4;

		private readonly int imageWidth;
		private readonly int imageHeight;
		/// <summary>
		/// Bytes per image row. Example: a width of 1600 gives 6400.
		/// </summary>
		private readonly int imageStride;
		/// <summary>
		/// Bytes per whole image. Example: 6400 × 1200 = 7,680,000.
		/// </summary>
		private readonly int imageSize;
		private readonly System.Windows.Int32Rect sourceRect;

		private WriteableBitmap imageWriteableBitmap;

		private byte[] _blankImage;

		/// <summary>
		/// Bound as the source of TraversingCameraInfo, with a size of 100 × 50 pixels.
		/// </summary>
		private WriteableBitmap infoWriteableBitmap;
		private System.Windows.Int32Rect infoImageRect;
		private readonly CharBitmaps cb = new CharBitmaps(" +-.,0123456789", "Arial", 12.0f, System.Drawing.FontStyle.Bold);


		private readonly System.Windows.Duration ZeroDuration = new System.Windows.Duration(new TimeSpan(0));

		/// <summary>
		/// Starts at DateTime.MinValue, so the first image always passes the frame-rate check.
		/// </summary>
		private DateTime lastDisplayUtcTime;

		#endregion

		#region Construction
		public TraversingCameraWindowWPF()
			{
			InitializeComponent();

			System.Drawing.Rectangle secondaryMonitorRectangle = nqPresentation.SecondaryMonitorRectangle;
			LeftOffset = secondaryMonitorRectangle.Left;
			Left = LeftOffset;
			Top = secondaryMonitorRectangle.Top;

			// In GUI simulation the configured image size is overwritten before it is read below.
			// It uses the sensor maximum, or 1600 × 1200 as a fallback, and stepper motor
			// simulation is turned on.
			if (GD.StartParams.TcGuiSimulation)
				{
				if (null != GD.Vision & null != GD.Vision.TraversingCamera)
					{
					GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth = GD.Vision.TraversingCamera.sensorInfo.nMaxWidth;
					GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight = GD.Vision.TraversingCamera.sensorInfo.nMaxHeight;
					}
				else
					{
					GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth = 1600;
					GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight = 1200;
					}
				GD.Vision.SetStepperMotorSimulation(true, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.TraverseResolution_mm, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.MaxPositionX);
				}

			// These sizes fix the bitmap and buffer layout for the life of the window. Every image
			// later read must match them.
			imageWidth = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
			imageHeight = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;
			imageStride = imageWidth * ARgbBytesPerPixel;
			imageSize = imageStride * imageHeight;

			sourceRect = new System.Windows.Int32Rect(0, 0, imageWidth, imageHeight);

			imageWriteableBitmap = new WriteableBitmap(imageWidth, imageHeight, GD.SystemParametersDpiX, GD.SystemParametersDpiY, PixelFormats.Bgr32, null);

			infoWriteableBitmap = new WriteableBitmap(100, 50, GD.SystemParametersDpiX, GD.SystemParametersDpiY, PixelFormats.Bgr32, null);

			_blankImage = new byte[20000];

			infoImageRect = new System.Windows.Int32Rect(0, 0, 100, 50);

			// Subscribes to the camera event. The Closing handler removes it, so a closed window
			// no longer receives images.
			AttachToTraversingCameraImageEvent();

            TraversingCameraImage.Source = imageWriteableBitmap;
            TraversingCameraInfo.Source = infoWriteableBitmap;
            }


		public WriteableBitmap CameraImage => imageWriteableBitmap;

		public void AttachToTraversingCameraImageEvent()
			{
			GD.Vision.TraversingCameraNewImageEvent += GD_Vision_NewTraversingCameraImageEvent;
            }

		public void DetachFromTraversingCameraImageEvent()
			{
			GD.Vision.TraversingCameraNewImageEvent -= GD_Vision_NewTraversingCameraImageEvent;
            }


		void traversingCameraWindowWPF_Closing(object sender, System.ComponentModel.CancelEventArgs e)
			{
			DetachFromTraversingCameraImageEvent();
		}
		#endregion

		#region Misc
		/// <summary>
		/// Drag the window with the mouse when mouse is down
		/// </summary>
		private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
			{
			// DragMove returns only when the mouse button is released, so clamping and saving
			// happen once, after the drag.
			DragMove();
			KeepWindowInScreenBoundaries();
			var vw = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow;

			// Example: monitor left 1920 and window left 2020 give ViewLocationX 100.
			vw.ViewLocationX = (int)(Left - LeftOffset);
			vw.ViewLocationY = (int)Top;
			GD.SystemProvider.RaiseTCLiveWindowPositionChangedEvent();


            }

		/// <summary>
		/// Bind window inside screen
		/// </summary>
		private void KeepWindowInScreenBoundaries()
			{
			System.Drawing.Rectangle secondaryMonitorRectangle = nqPresentation.SecondaryMonitorRectangle;

			// Clamps each edge to the monitor. Example: with a monitor spanning 1920 to 3840, a
			// Width of 800 and a Left of 3500, Min gives 3040 and Max keeps 3040. If the window is
			// wider than the monitor, Max wins and the window sits at the left edge.
			Left = Math.Max(secondaryMonitorRectangle.Left, Math.Min(secondaryMonitorRectangle.Right - Width, Left));
			Top = Math.Max(secondaryMonitorRectangle.Top, Math.Min(secondaryMonitorRectangle.Bottom - Height, Top));
			}
		#endregion

		/// <summary>
		/// Static, so one setting applies to every instance. While true, incoming images are
		/// dropped.
		/// </summary>
		public static bool SuppressNewLiveImage { get; set; }




		/// <summary>
		/// Refresh the Traversing Camera image
		/// </summary>
		/// <param name="newTraversingCameraImageIndex">Current number of the stored image</param>
		[SuppressMessage("Style", "IDE1006:Benennungsstile", Justification = "<Ausstehend>")]
		private void GD_Vision_NewTraversingCameraImageEvent(int newTraversingCameraImageIndex, int registrationY)
			{
			if (SuppressNewLiveImage)
				{
				return;
				}

			DateTime utcNow = DateTime.UtcNow;
			// Example: a MaxFps of 10 gives at least 0.1 s between displayed images. A MaxFps of 0
			// gives infinity, so nothing is shown.
			double minTimeBetweenDisplayedImages = 1.0 / GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.MaxFps;
			if ((utcNow - lastDisplayUtcTime).TotalSeconds >= minTimeBetweenDisplayedImages)
				{
				// Treats int.MinValue as no shift. Otherwise the clamp below would turn it into
				// -imageHeight and the image would be entirely black.
				if (registrationY == int.MinValue)
					{
					registrationY = 0;
					}
				ShowTraversingCameraImage(newTraversingCameraImageIndex, registrationY);

				lastDisplayUtcTime = utcNow;
				}
			}

		/// <summary>
		/// Shows the image of the given buffer moved up by registrationY lines, so the line that
		/// matched the reference stands at the top (a negative value moves it down); the lines that
		/// move in are black. The copy is taken under the buffer's read lock on the calling (camera)
		/// thread and written into the bitmap on the window's thread.
		/// </summary>
		private void ShowTraversingCameraImage(int imageIndex, int registrationY)
			{
			// Example with height 1200: a value of 100 gives shift 100 and 1100 rows read from row
			// 100. The last 100 rows of the new, zero-filled array stay black.
			int shift = Math.Max(-imageHeight, Math.Min(imageHeight, registrationY));
			int rows = imageHeight - Math.Abs(shift);
			// A new array on every call, so the write posted to the dispatcher owns its data and a
			// later image cannot overwrite it.
			byte[] pixels = new byte[imageSize];
			var imageLock = GD.Memory.TraversingCameraImageReaderWriterLockSlims[imageIndex];
			imageLock.EnterReadLock();
			try
				{
				GD.Memory.TraversingCameraImages[imageIndex].ReadRectangle(0, Math.Max(shift, 0), imageStride, rows, pixels);
				}
			finally
				{
				imageLock.ExitReadLock();
				}
			// Example: a shift of -100 moves the 1100 copied rows down by 100 rows and then blacks
			// out the first 100. Array.Copy handles the overlapping ranges in the same array.
			if (shift < 0)
				{
				Array.Copy(pixels, 0, pixels, -shift * imageStride, rows * imageStride);
				Array.Clear(pixels, 0, -shift * imageStride);
				}
			// BeginInvoke does not wait, so the camera thread returns before the bitmap is
			// updated.
			Dispatcher.BeginInvoke(new Action(() => imageWriteableBitmap.WritePixels(sourceRect, pixels, imageStride, 0)));
			}
		}
	}
