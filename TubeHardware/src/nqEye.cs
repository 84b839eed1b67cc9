using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using TubeLog;
using TubeSystem;
using TubeResources;
using System.Threading;
using System.IO.Ports;

namespace TubeHardware
{

    /// <summary>
    /// Wrapper class for driver for uEye cameras. It is a proxy to handling the calls to nqEyeSimulation
    /// in simulation mode.
    /// </summary>
    public class nqEye
    {
        /// <summary>
        /// Mapping camera types to serial port types
        /// </summary>
        public static readonly Dictionary<byte, SerialPortType> DefaultPortTypeAssociation = GetDefailtPortTypeAssociation();
        /// <summary>
        /// The serial port type associated to the camera
        /// </summary>
        private SerialPortType _portType;
        public SerialPortType PortType { get { return _portType; } }

        //Enable/Disable configuring GPIO for I2C.
        public bool AllowConfigureGPIOforI2C { get; set; }
        /// <summary>
        /// COM Port that I2C on CP can use for lookup Table
        /// </summary>
        private Int32 _comPort;
        /// <summary>
        /// Virtual Com Port shared between all cameras 
        /// </summary>
        private static string _virtualComPort;
        public string VirtualComPort { get { return _virtualComPort; } }
        /// <summary>
        /// Serial port shared between all cameras 
        /// </summary>
        private static SerialPort _serialPort;
        public SerialPort SerialComPort { get { return _serialPort; } }
        public bool SuppressI2CWriteCommunication { get; set; }
        public bool SuppressI2CReadCommunication { get; set; }
        public CameraModes CameraMode
        {
            get { return this.cameraMode; }
            set
            {
                this.cameraMode = value;
                if (this.mEyeSim != null)
                {
                    this.mEyeSim.mCameraMode = this.cameraMode;
                }
            }
        }
        public uEye.SENSORINFO sensorInfo;
        protected bool hasSensorInfo = false;

        /// <summary>
        /// Has the following statitistical informations for error statistics: Read
        ///  (errors while reading I2C) and Write (errors while writing I2C).
        /// </summary>
        public readonly tsI2CErrors I2CErrors= new tsI2CErrors();
        public readonly I2C I2C;

        /// <summary>
        /// Host camera mode
        /// </summary>
        private CameraModes cameraMode;

        /// <summary>
        /// Shift from desired camera to the left necessary for changing the camera perspective 12 &lt; HSHIFT ToBeDiscussed
        /// </summary>
        private readonly int cameraHShift;
        private readonly int cameraVShift;
        private readonly int cameraHiddenCameraAoiExtensionBottom;
        private readonly uEye mEye;
        public readonly nqEyeSimulation mEyeSim;
        private UEYEIMAGE[] ImageBuffers;
        /// <summary>
        /// String containing the serial number of the camera
        /// </summary>
        protected string _serialNumber = string.Empty;
        protected readonly int _deviceID;
        private object uartConfigLock = new object();
        private static int _uart_speed = 9600; // HardcodedUART
        /// <summary>
        /// For setting pixel clock
        /// </summary>
        private uint[] pixelClock = new uint[1];

        private const int timeDelayInMsBeforeChangingBaudRate = 500;
        private const byte stopByte = 165;
        private const byte handshake = 166;
        private const byte receiveSerialData = 45;
        private const byte dataEscape = 170;

        private static Dictionary<byte, SerialPortType> GetDefailtPortTypeAssociation()
        {
            Dictionary<byte, SerialPortType> associations = new Dictionary<byte, SerialPortType>();
            associations.Add((byte)66, SerialPortType.sptI2CxLE);
            associations.Add((byte)98, SerialPortType.sptI2CxLE);
            associations.Add((byte)100, SerialPortType.sptI2CxCP);

            return associations;
        }
        /// <summary>
        /// Constant for I2C status 'Success.'
        /// </summary>
        public const byte I2C_OK = 0xF0;
        /// <summary>
        /// Constant for I2C error 'No slave device acknowledged during master-write/read  communication.'
        /// </summary>
        public const byte I2C_NACK_ON_ADDRESS = 0xF1;
        /// <summary>
        /// Constant for I2C error 'No data acknowledged during master-write communication.'
        /// </summary>
        public const byte I2C_NACK_ON_DATA = 0xF2;
        /// <summary>
        /// Constant for I2C error 'Time-out while communicating with the slave device.'
        /// </summary>
        public const byte I2C_TIME_OUT = 0xF8;

        /// <summary>
        /// Protected contructor.
        /// </summary>
        /// <param name="aCameraMode">CameraModes enum; but don't know what this is for.</param>
        /// <param name="aDeviceID">The camera device ID.</param>
        /// <param name="aCameraHShift">Camera HShift needed for getting the proper skew angle for the stripe camera.
        /// </param>
        /// <param name="aCameraVShift">Camera VShift needed for adjusting the camera stripe position centered in x.properly.
        /// </param>
        protected nqEye(CameraModes aCameraMode, int aDeviceID, int aCameraHShift, int aCameraVShift, int aCameraHiddenCameraAoiExtensionBottom)
        {
            CameraMode = aCameraMode;
            this.cameraHShift = aCameraHShift;
            this.cameraVShift = aCameraVShift;
            this.cameraHiddenCameraAoiExtensionBottom = aCameraHiddenCameraAoiExtensionBottom;
            this.mEye = new uEye();
            this.mEyeSim = null;
            this._deviceID = aDeviceID;
            this.I2C = new I2C(this);
        }

        /// <summary>
        /// Protected contructor.
        /// </summary>
        /// <param name="aCameraMode">CameraModes enum; but don't know what this is for.</param>
        /// <param name="aDeviceID">The camera device ID.</param>
        /// <param name="aCameraHShift">Shift from desired camera to the left necessary for changing the camera perspective 12 less than HSHIFT ToBeDiscussed
        /// </param>
        /// <param name="aCameraVShift">VShift needed for adjusting the camera stripe position centered in x properly.
        /// </param>
        /// <param name="aInputSimulationDelayMS">Simulation delay factor between two simulated camera images.
        /// </param>
        /// <param name="aNumberOfStripeBuffers">Number of stripe buffers.
        /// </param>
        /// <param name="aNumberOfCameraDriverImageBuffersForTraversingCamera">Number of image buffers for traversing camera.
        /// </param>
        /// <param name="aCameraStripeHeight_lines">Pixel height of stripe images.
        /// </param>
        /// <param name="aStripeWidthPerCamera">Pixel width of stripe images.
        /// </param>
        /// <param name="aInputSimulationStreamFileNamePattern">Absolut directory path for reading simulation steam images.
        /// </param>
        protected nqEye(CameraModes aCameraMode, int aDeviceID, int aCameraHShift, int aCameraVShift, int aCameraHiddenCameraAoiExtensionBottom 
                        , int aInputSimulationDelayMS, int aNumberOfStripeBuffers, int aNumberOfCameraDriverImageBuffersForTraversingCamera
                        , int aCameraStripeHeight_lines, int aStripeWidthPerCamera, string aInputSimulationStreamFileNamePattern)
        {
            CameraMode = aCameraMode;
            this.cameraHShift = aCameraHShift;
            this.cameraVShift = aCameraVShift;
            this.cameraHiddenCameraAoiExtensionBottom = aCameraHiddenCameraAoiExtensionBottom;
            this.mEye = null;
            this.mEyeSim = new nqEyeSimulation(aCameraMode, aDeviceID, aInputSimulationDelayMS, aNumberOfStripeBuffers, aNumberOfCameraDriverImageBuffersForTraversingCamera, aCameraStripeHeight_lines, aStripeWidthPerCamera, aInputSimulationStreamFileNamePattern);
            this._deviceID = aDeviceID;
            this.I2C = new I2C(this);
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this._deviceID, this._serialNumber);
        }

        public int Handle
        {
            get
            {
                if (this.mEye != null)
                {
                    return this.mEye.Handle;
                }

                return 0;
            }
        }

        public static implicit operator nqEyeSimulation(nqEye v)
        {
            return v.mEyeSim;
        }

        /// <summary>
        /// Checks the return code.
        /// </summary>
        /// <param name="uEyeReturnCode">uEye return code.</param>
        public static void CheckUEyeReturnCode(int uEyeReturnCode)
        {
            if (uEyeReturnCode != uEye.IS_SUCCESS)
            {
                throw new CameraOperationException(string.Format(UserMessages.CAMERA_RETURNED_ERROR_CODE, uEyeReturnCode));
            }
        }

        /// <summary>
        /// Checks the return code.
        /// </summary>
        /// <param name="uEyeReturnCode">uEye return code.</param>
        /// <param name="message">Exception text.</param>
        /// <exception cref="CameraOperationException">Thrown if the camera return code is not IS_SUCCESS.</exception>
        public static void CheckUEyeReturnCode(int uEyeReturnCode, string message)
        {
            if (uEyeReturnCode != uEye.IS_SUCCESS)
            {
                throw new CameraOperationException(uEyeReturnCode, message);
            }
        }

        public static string GetDLLVersion()
        {
            int pnVersion = uEye.GetDLLVersion();

            return String.Format("Brilato Systems SDK Version {0}.{1}.{2}",
                    pnVersion >> 24, (pnVersion >> 16) & 0xFF, pnVersion & 0xFFFF);
        }

        /// <summary>
        /// Wrapper class to (1) check for a simulated traversing camera machine or (2) a simulated stripe camera, (3) any simulated camera machine or (4) a real camera machine.
        /// </summary>
        /// <param name="pnNumCams">number of cameras</param>
        /// <param name="IsUseRealCameras">if true: use real cameras</param>
        /// <param name="numberOfCamerasExpected">number of cameras expected</param>
        /// <param name="traversingCameraExpected">if true: traversing camera expected</param>
        /// <param name="traversingCameraGuiSimulation">if true: traversing camera gui simulation expected</param>
        public static int GetNumberOfCameras(out int pnNumCams, bool IsUseRealCameras, int numberOfCamerasExpected, bool traversingCameraExpected, bool traversingCameraGuiSimulation)
        {
            pnNumCams = 0;

            if (IsUseRealCameras)
            {
                return uEye.GetNumberOfCameras(ref pnNumCams);
            }
            else
            {
                // Camera Machine simulation
                pnNumCams = numberOfCamerasExpected;
                return uEye.IS_SUCCESS;
            }
        }

        /// <summary>
        /// Wrapper class to (1) check for a simulated traversing camera machine or (2) a simulated stripe camera, (3) any simulated camera machine or (4) a real camera machine.
        /// </summary>
        public static int GetNumberOfCameras(bool IsUseRealCameras, int aNumberOfCamerasExpected)
        {
            int returnCode = 0;

            int cnt = 0;

            if (IsUseRealCameras)
            {
                returnCode = uEye.GetNumberOfCameras(ref cnt);
            }
            else
            {
                // Camera Machine simulation
                cnt = aNumberOfCamerasExpected;
            }

            CheckUEyeReturnCode(returnCode);
            return cnt;
        }

        /// <summary>
        /// Computes the stripe start.
        /// </summary>
        /// <param name="leftRightMirror">if set to <c>true</c> [left right mirror].</param>
        /// <param name="aConstCameraHShift">The constat camera shift in uEye space.</param>
        /// <param name="upDownMirror">if set to <c>true</c> [up down mirror].</param>
        /// <param name="aConstCameraVShift">The constant camera vertical shift.</param>
        /// <param name="aConstHiddenCameraAoiExtensionBottom">a hidden constant of the camera.</param>
        /// <param name="sensorHeight">Height of the sensor.</param>
        /// <param name="requestedStripeHeight">Height of the requested stripe.</param>
        /// <param name="modifiedStripeStartX"> [out ] with start x for the uEye space.</param>
        /// <param name="desiredStripeStartY">[out] with stripe start y for the stripe.</param>
        /// <param name="modifiedStripeStartY">[out] stripe start y for the uEye buffer space.</param>
        /// <param name="modifiedStripeHeight">[out] desired stripe height for uEye buffer is higher due to the 90 degree rotation and because of
        /// the chip alignement from 16 -> 2.</param>
        public static void ComputeStripeStartAndStripeHeight(bool leftRightMirror, int aConstCameraHShift, bool upDownMirror, int aConstCameraVShift, int aConstHiddenCameraAoiExtensionBottom, int sensorHeight, int requestedStripeHeight, int stripeOffset, out int modifiedStripeStartX, out int desiredStripeStartY, out int modifiedStripeStartY, out int modifiedStripeHeight)
        {
            // calculate AOI windows
            modifiedStripeStartX = leftRightMirror ? aConstCameraHShift : 0;
            // Centres the requested stripe on the sensor, then moves it by stripeOffset. Example:
            // sensorHeight 1236 and requestedStripeHeight 100 with offset 0 give (1236-100)/2 =
            // 568.
            desiredStripeStartY = (sensorHeight - requestedStripeHeight) / 2 + stripeOffset;

            // adjust since upDownMirror is now enabled per default
            if (upDownMirror)
            {
                // The vertical shift is added only when up-down mirroring is on. Without mirroring
                // the stripe stays centred and cameraVShift has no effect.
                desiredStripeStartY = desiredStripeStartY + aConstCameraVShift;
            }

            // With up-down mirroring the AOI starts aConstHiddenCameraAoiExtensionBottom rows
            // earlier. That makes room for the hidden rows that are read in front of the active
            // stripe.
            int stripeStartY = upDownMirror ? desiredStripeStartY - aConstHiddenCameraAoiExtensionBottom : desiredStripeStartY;

            // Clears the lowest bit, rounding a non-negative start down to an even row. Example:
            // 571 becomes 570. A negative start such as -3 becomes -4, because the right shift
            // keeps the sign.
            modifiedStripeStartY = (stripeStartY >> 1) << 1; // The first pixel row, alignment to 2-pixel.

            // This is the one row lost by rounding down. It is added back to the height so the
            // requested rows stay inside the AOI.
            int yAlignOffset = stripeStartY - modifiedStripeStartY; // alignment offset 0 or 1

            // Example: requested 100, hidden extension 20 and align offset 1 give 121. The next
            // step rounds this up to 122.
            modifiedStripeHeight = requestedStripeHeight + aConstHiddenCameraAoiExtensionBottom + yAlignOffset;

            // The AOI height must be even, like the start row. Rounding up keeps every requested
            // row inside the window.
            if (modifiedStripeHeight % 2 != 0)
            {
                modifiedStripeHeight += 1;
            }
        }

        /// <summary>
        /// Readjust aoi settings according to a displaced stripe offset in camera coordinates by uEye.AOI for real cameras and by nqEyeSimulation.AOI for virtual cameras.
        /// </summary>
        /// <param name="aLeftRightMirror">Left-right mirror mode.</param>
        /// <param name="aUpDownMirror">Up-down mirror mode.</param>
        /// <param name="aSensorHeight">Sensor resolution height in uEye camera coordinates (should be 1236 on B5 cameras)</param>
        /// <param name="aStripeWidth">Stripe width in pixel.</param>
        /// <param name="aRequestedStripeHeight">ACTIVE stripe height in pixel WITHOUT the hidden aoi stripe height od normally 80. ==> In uEye space you have to request for 100 for the real aoi window size height!</param>
        /// <param name="aStripeOffset">Stripe offset in pixel. The offset will be centered in the middle of the sensor.</param>
        /// <returns>Returns 0 if everehing was fine.</returns>
        public int set_stripeAOI(bool aLeftRightMirror, bool aUpDownMirror, int aSensorHeight, int aStripeWidth, int aRequestedStripeHeight, int aStripeOffset)
        {
            // The desired start Y is thrown away here. Only the start and height aligned for the
            // driver are passed on to SetAoi.
            ComputeStripeStartAndStripeHeight(aLeftRightMirror, cameraHShift, aUpDownMirror, 
                cameraVShift, cameraHiddenCameraAoiExtensionBottom,
                aSensorHeight, aRequestedStripeHeight, aStripeOffset,
                out int modifiedStripeStartX, out int _, out int modifiedStripeStartY, out int modifiedStripeHeight);

            return SetAoi(modifiedStripeStartX, modifiedStripeStartY, aStripeWidth, modifiedStripeHeight);
        }

        /// <summary>
        /// Set the Area of Interest.
        /// </summary>
        /// <param name="x">The x start pixel of the stripe in the sensor.</param>
        /// <param name="y">The y start pixel of the stripe in the sensor.</param>
        /// <param name="width">The width of the stripe(aka window).</param>
        /// <param name="height">The height of the stripe in pixels.</param>
        public int SetAoi(int x, int y, int width, int height)
        {
            uEye.IS_RECT aoiRectangle = new uEye.IS_RECT();

            aoiRectangle.s32X = x;
            aoiRectangle.s32Y = y;
            aoiRectangle.s32Width = width;
            aoiRectangle.s32Height = height;

            IntPtr pParam = IntPtr.Zero;
            int SizeOfParam = Marshal.SizeOf(aoiRectangle);
            // The unmanaged block holds a copy of the rectangle for the AOI call. It is freed
            // right after the call, so the driver must not keep the pointer.
            pParam = Marshal.AllocHGlobal(SizeOfParam);
            Marshal.StructureToPtr(aoiRectangle, pParam, true);
            int ret = AOI(uEye.IS_AOI_IMAGE_SET_AOI, pParam, (uint)SizeOfParam);
            Marshal.FreeHGlobal(pParam);

            return ret;
        }

        protected int set_Flash(int FlashDelay, UInt32 FlashDuration)
        {
            int outputFlashDelay;
            UInt32 outputFlashDuration;

            // The current flash settings are read first; both are then replaced by the requested
            // delay and duration.
            this.get_Flash(out outputFlashDelay, out outputFlashDuration);

            uEye.IO_FLASH_PARAMS sFlParam = new uEye.IO_FLASH_PARAMS();
            sFlParam.u32Duration = FlashDuration;
            sFlParam.s32Delay = FlashDelay;

            IntPtr pFlParam = Marshal.AllocHGlobal(Marshal.SizeOf(sFlParam));
            Marshal.StructureToPtr(sFlParam, pFlParam, true);

            // A size of 8 bytes covers the signed delay and the unsigned duration, 4 bytes each.
            int nRet = IO(uEye.IS_IO_CMD_FLASH_SET_PARAMS, pFlParam, 8);
            Marshal.FreeHGlobal(pFlParam);

            return nRet;
        }

        protected int get_Flash(out int FlashDelay, out UInt32 FlashDuration)
        {
            uEye.IO_FLASH_PARAMS sFlParam = new uEye.IO_FLASH_PARAMS();
            sFlParam.u32Duration = 0;
            sFlParam.s32Delay = 0;

            IntPtr pFlParam = Marshal.AllocHGlobal(Marshal.SizeOf(sFlParam));
            // The last argument is false because this block is freshly allocated and holds no old
            // structure to release.
            Marshal.StructureToPtr(sFlParam, pFlParam, false);

            int nRet = IO(uEye.IS_IO_CMD_FLASH_GET_PARAMS, pFlParam, 8);
            // This overload fills sFlParam in place. It only works because IO_FLASH_PARAMS is a
            // reference type; a struct would throw here.
            Marshal.PtrToStructure(pFlParam, sFlParam);
            FlashDuration = sFlParam.u32Duration;
            FlashDelay = sFlParam.s32Delay;
            Marshal.FreeHGlobal(pFlParam);
            return nRet;
        }

        /// <summary>
        /// A class with sequential layout can be filled in place by Marshal.PtrToStructure. It
        /// carries one double, which is 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class Exposure_Struc
        {
            public double Exposure_value;
        }

        protected int set_Exposure(double val)
        {
            IntPtr pParam = IntPtr.Zero;

            Exposure_Struc Exposure_value = new Exposure_Struc();
            Exposure_value.Exposure_value = val;

            int SizeOfParam = 8;
            pParam = Marshal.AllocHGlobal(Marshal.SizeOf(Exposure_value));
            Marshal.StructureToPtr(Exposure_value, pParam, true);

            int nRet = Exposure(uEye.IS_EXPOSURE_CMD_SET_EXPOSURE, pParam, (uint)SizeOfParam);
            Marshal.FreeHGlobal(pParam);

            return nRet;
        }

        protected int get_Exposure(out double val)
        {
            IntPtr pParam = IntPtr.Zero;

            Exposure_Struc Exposure_value = new Exposure_Struc();
            Exposure_value.Exposure_value = 0;

            int SizeOfParam = 8;
            pParam = Marshal.AllocHGlobal(Marshal.SizeOf(Exposure_value));
            Marshal.StructureToPtr(Exposure_value, pParam, false);

            int nRet = Exposure(uEye.IS_EXPOSURE_CMD_GET_EXPOSURE, pParam, (uint)SizeOfParam);
            Marshal.PtrToStructure(pParam, Exposure_value);

            val = Exposure_value.Exposure_value;

            Marshal.FreeHGlobal(pParam);

            return nRet;
        }

        /// <summary>
        /// Initializes camera image buffer memory by allocating numberOfBuffers with size of camera images.
        /// </summary>
        /// <param name="numberOfBuffers">Number of image buffers used by the real camera driver or the simulation.</param>
        /// <param name="imageWidth"> Width of camera images.</param>
        /// <param name="imageHeight"> Pixel height of camera images.</param>
        public unsafe void InitializeImageMemory(int numberOfBuffers, int imageWidth, int imageHeight)
        {

            // Each slot holds a small CoTaskMem cell, first with a marker value, then with the
            // address of the real image buffer that AllocImageMem gives.
            this.ImageBuffers = new UEYEIMAGE[numberOfBuffers];

            for (int i = 0; i < this.ImageBuffers.Length; i++)
            {
                this.ImageBuffers[i].pMemory = Marshal.AllocCoTaskMem(sizeof(ulong));

                ulong* hartBeatPtr = (ulong*)this.ImageBuffers[i].pMemory.ToPointer();
                *hartBeatPtr = 0xAABBCCDDAABBCCDD;
            }

            // The driver sequence is cleared before buffers are added, so earlier buffers do not
            // stay queued with the new ones.
            CheckUEyeReturnCode(this.ClearSequence());

            for (int i = 0; i < this.ImageBuffers.Length; i++)
            {
                IntPtr imageMemory = IntPtr.Zero;
                CheckUEyeReturnCode(
                this.AllocImageMem(
                imageWidth,
                imageHeight,
                32,
                ref imageMemory,
                ref ImageBuffers[i].MemID));

                // pMemory is read through as a pointer to a 64-bit value. The value stored there is
                // the address passed to AddToSequence. FreeImageMem reads it back the same way.
                long* adr = (long*)this.ImageBuffers[i].pMemory.ToPointer();
                *adr = imageMemory.ToInt64();
                IntPtr pMem = new IntPtr(*adr);

                CheckUEyeReturnCode(this.AddToSequence(pMem, this.ImageBuffers[i].MemID));
            }
        }

        /// <summary>
        /// Prepare the camera for traversing or stripe mode by setting different ROP-filters.
        /// </summary>
        /// <param name="activate">If true: mirror up-down image; default for B5 the Mirror ROP filter gets activated.</param>
        public int set_UpDownMirror(bool activate)
        {
            // The ROP effect code is passed as a raw number. The driver decides which mirror it
            // selects.
            return this.SetRopEffect(0x00000008, activate ? 1 : 0, 0);
        }

        /// <summary>
        /// Prepare the camera for traversing or stripe mode by setting different ROP-filters.
        /// </summary>
        /// <param name="activate">If true: mirror left-right image.</param>
        public int set_LeftRightMirror(bool activate)
        {
            return this.SetRopEffect(0x00000040, activate ? 1 : 0, 0);
        }

        /// <summary>
        /// Unlock all image buffers from uEye driver to grab them, by copying uEye.UnlockSeqBuf(...) for any memory index.
        /// </summary>
        /// <returns>Number of succesfull separated unlockings for all image buffers.</returns>
        public int UnlockAllImageBuffers()
        {
            int numberOfSuccesss = 0;
            int lastRetVal = uEye.IS_SUCCESS;

            for (int i = 0; i < this.ImageBuffers.Length; i++)
            {
                lastRetVal = UnlockSeqBuf(-1, Marshal.ReadIntPtr(ImageBuffers[i].pMemory));
                // A return of -1 is not counted as a success. Any other return value is counted.
                if (lastRetVal != -1)
                {
                    numberOfSuccesss++;
                }
            }

            return numberOfSuccesss;
        }

        /// <summary>
        /// Get the serial number from the current camera.
        /// </summary>
        public string GetSerialNumber()
        {
            nqLog.LogInfo("nqEye.GetSerialNumber: Getting the serial number of the current camera.");

            uEye.CAMINFO cameraInfo = new uEye.CAMINFO();
            int ret = this.GetCameraInfo(ref cameraInfo);
            CheckUEyeReturnCode(ret);

            // Keeps the first 10 characters of the serial number. Substring throws if SerNo is
            // shorter than 10.
            string serialNumber = ret == uEye.IS_SUCCESS ? cameraInfo.SerNo.Substring(0, 10) : null;
            nqLog.LogInfo("nqEye.GetSerialNumber: Serial number of the current camera: {0}.", serialNumber);

            this._serialNumber = serialNumber;
            return this._serialNumber;
        }

        public void GetResolution(out int Width, out int Height)
        {
            CheckUEyeReturnCode(this.GetSensorInfo());
            Width = this.sensorInfo.nMaxWidth;
            Height = this.sensorInfo.nMaxHeight;
        }

        public class Resolution
        {
            public readonly int X;
            public readonly int Y;

            private Resolution() { }

            public Resolution(int aX, int aY)
            {
                this.X = aX;
                this.Y = aY;
            }
        }

        public Resolution GetResolution()
        {
            CheckUEyeReturnCode(this.GetSensorInfo());
            return new Resolution(this.sensorInfo.nMaxWidth, this.sensorInfo.nMaxHeight);
        }

        /// <summary>
        /// Returns camera model (equals to sensor name) by uEye.GetSensorInfo, with trailing null characters
        /// cut off by string.TrimEnd(). Also see comment in nqEyeSimulation.GetSensorInfo()
        /// </summary>
        /// <returns>Returns camera model, if an exception is not thrown.</returns>
        public string GetCameraModel()
        {
            CheckUEyeReturnCode(this.GetSensorInfo());
            return this.sensorInfo.strSensorName.TrimEnd('\0');
        }

        /// <summary>
        /// Loads the ini file for the specified mode. 
        /// </summary>
        /// <param name="maxPixelClock">The maximal pixel clock.</param>
        public void LoadIniFile(uint maxPixelClock, out uint pixelClock, bool checkSimulationMode = false)
        {
            // Simulation returns at once with pixel clock 1. No ini file is read, and no port or
            // GPIO is configured.
            if (checkSimulationMode && (null != this.mEyeSim))
            {
                pixelClock = 1;
                return;
            }

            // model specific ini file
            string iniFile = this.GetIniFileName();
            CheckUEyeReturnCode(this.LoadParameters(System.Text.Encoding.ASCII.GetBytes(iniFile)));

            // The ini file contains the pixel clock which may exceed the license limit.
            // In this case the next line would fail, so we patch it manually to maximum
            // legal value, if necessary. An additional message is displayed anyway.
            CheckUEyeReturnCode(this.GetPixelClock(out uint pclock));
            // Only lowers the clock. The value is read back after setting so the reported clock is
            // what the driver accepted.
            if (maxPixelClock < pclock)    // need to readjust?
            {
                CheckUEyeReturnCode(this.SetPixelClock(maxPixelClock));
                CheckUEyeReturnCode(this.GetPixelClock(out uint newPclock));
                nqShowMessage.Show("Your camera pixel clock " + pclock + " MHz" +
                    " is too high. Please check your license. Camera pixel clock is now set to " + newPclock + " MHz.");
                pclock = newPclock;
            }

            pixelClock = pclock;

            // Loading parameters can reset GPIO settings, so the port-specific GPIO or UART setup
            // is done again afterwards.
            switch (this._portType)
            {
                case SerialPortType.sptI2CxCP:
                    {
                        // Enable I2C
                        ConfigureGPIOforI2C();
                    }
                    break;
                case SerialPortType.sptUARTxCP:
                    {
                        ConfigureUARTonCP();
                    }
                    break;
            }
        }

        /// <summary>
        /// Save camera settings to ini file
        /// </summary>
        public void SaveIniFile()
        {
            throw new NotImplementedException("Implementation not yet working since too many parameters are written...");
        }

        /// <summary>
        /// Get the .ini file name containing the appropriate matrix for the used camera in the current mode.
        /// </summary>
        /// <returns>camera specific ini filename</returns>
        public string GetIniFileName()
        {
            string filenameWithCameraModel = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultCameraIniFilenamePrefix, '_', false) + ".ini";
            string defaultIniFullFile = System.IO.Path.Combine(nqDirectory.pathNycamConfig, filenameWithCameraModel);
            string iniFileWithCameraModel = AppendSerialNumberToFilename(filenameWithCameraModel, '_');
            string iniFullFile = System.IO.Path.Combine(nqDirectory.pathNycamConfig, iniFileWithCameraModel);
            // Replaces 'ÿ' in the path with 'x'. This keeps the file name usable when the model or
            // serial number contains that character.
            iniFullFile = iniFullFile.Replace('ÿ', 'x');

            string filenameWithoutCameraModel = AppendSerialNumberToFilename("ueye.ini", ' ');
            string legacyIniFileName = System.IO.Path.Combine(nqDirectory.pathNycamConfig, filenameWithoutCameraModel);

            // backwards compatible support for "ueye.ini" with spaces in serial number
            if (File.Exists(legacyIniFileName))
            {
                // A legacy per-serial file with a space separator is renamed to the new name.
                // File.Move throws if the new file already exists.
                File.Move(legacyIniFileName, iniFullFile);
            }

            if (!File.Exists(iniFullFile))
            {
                nqShowMessage.Show($"Could not find camera initialization file \"{iniFileWithCameraModel}\". Creating it from default \"{filenameWithCameraModel}\".");
                // The per-camera ini is created from the model default on first use. This throws
                // if the default file is missing.
                File.Copy(defaultIniFullFile, iniFullFile);
            }

            return iniFullFile;
        }

        /// <summary>
        /// Get the .bmp file name containing the appropriate white balance for the used camera in the current
        /// stripe or traversing mode.
        /// </summary>
        /// <returns>camera specific white balance bitmap filename</returns>
        public string GetWhiteBalanceFilename(int StrobeModeIndex, bool backingBarIsAngled, bool forceWithSerialNumber)
        {
            string filenameWithCameraModel = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultWhiteBalanceFilenamePrefix, '_', backingBarIsAngled) + ".bmp";
            string fileName = AppendSerialNumberToFilename(filenameWithCameraModel, '_');
            fileName = this.AppendStrobeModeToFilename(fileName, StrobeModeIndex, '_');
            string fullFileName = System.IO.Path.Combine(nqDirectory.pathNycamConfig, fileName);

            // backwards compatible support for "WhitBal.bmp" with spaces in serial number
            string legacyWhiteBalanceFileName = AppendSerialNumberToFilename("whtbal.bmp", ' ');
            string legacyWhiteBalanceFullFileName = System.IO.Path.Combine(nqDirectory.pathNycamConfig, legacyWhiteBalanceFileName);

            if (File.Exists(legacyWhiteBalanceFullFileName))
            {
                File.Move(legacyWhiteBalanceFullFileName, fullFileName);
            }

            // When forceWithSerialNumber is true, the per-serial name is returned even if that
            // file does not exist.
            if (!File.Exists(fullFileName) && !forceWithSerialNumber)
            {
                nqShowMessage.Show($"Could not find white balance file \"{fileName}\". Using default \"{filenameWithCameraModel}\" instead.");
                // Falls back to the model-only default. Note that this drops the strobe-mode
                // suffix.
                fileName = filenameWithCameraModel;
            }

            return fileName;
        }

        public bool HasBackingBarAngledConfiguration()
        {
            string filenameWithCameraModel = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultWhiteBalanceFilenamePrefix, '_', true) + ".bmp";
            filenameWithCameraModel = AppendSerialNumberToFilename(filenameWithCameraModel, '_');
            string fileName = AppendStrobeModeToFilename(filenameWithCameraModel, 0, '_');
            string fullFileName = System.IO.Path.Combine(nqDirectory.pathNycamConfig, filenameWithCameraModel);
            string fullFileName_legacy = System.IO.Path.Combine(nqDirectory.pathNycamConfig, fileName);

            bool fullFile_fullFileName = File.Exists(fullFileName);
            bool fullFile_fullFileName_legacy = File.Exists(fullFileName_legacy);

            // Returns true only when both the strobe-0 name and the base name exist. With strobe
            // index 0 these two names are the same, so this amounts to one File.Exists check.
            return fullFile_fullFileName && fullFile_fullFileName_legacy;
        }

        /// <summary>
        /// Adding camera model and the camera mode to the filename prefix.
        /// </summary>
        /// <param name="filenamePrefix">white balance filename or ini file filename. Usually any filename or even with absolut path.</param>
        /// <param name="seperator">an optional separator betweent the filename prefix, camera model, and the camera mode; default '_'.</param>
        private string AppendCameraModelAndCameraModeToFilenamePrefix(string filenamePrefix, char seperator, bool backingBarIsAngled)
        {
            string cameraModel = GetCameraModel();
            string cameraMode = "";

            switch (this.CameraMode)
            {
                case CameraModes.Stripe:
                    cameraMode = "Stripe";
                    break;
                case CameraModes.Traversing:
                    cameraMode = "Traversing";
                    break;
                default:
                    break;
            }

            string resultFilename = filenamePrefix + seperator;
            if (backingBarIsAngled)
            {
                resultFilename += "Angled" + seperator;
            }

            resultFilename += cameraModel + seperator + cameraMode;

            return resultFilename;
        }

        /// <summary>
        /// Adding optional the unique serial number to the filename.
        /// </summary>
        /// <param name="filename">white balance filename or ini file filename.</param>
        /// <param name="separator">an optional separator betweent the filename and the serial number; default ' '.</param>
        public string AppendSerialNumberToFilename(string filename, char separator)
        {
            // Each call queries the camera for its serial number and overwrites _serialNumber.
            string serialNumber = GetSerialNumber();

            // Inserts before the last dot. A name with no dot has LastIndexOf equal to -1, so
            // Insert throws.
            return filename.Insert(filename.LastIndexOf('.'), separator + serialNumber);
        }

        /// <summary>
        /// Adds mode to end of filename, e.g. "whtbal_expert.bmp"
        /// </summary>
        private string AppendStrobeModeToFilename(string fileName, int StrobeModeIndex, char seperator)
        {
            switch (StrobeModeIndex)
            {
                case 0:
                    {
                        return fileName;
                    }
                case 1:
                    {
                        return fileName.Insert(fileName.LastIndexOf('.'), seperator + "Expert");
                    }
                default:
                    {
                        return fileName;
                    }
            }
        }

        /// <summary>
        /// This is the only global function that would have to be adapted in case we use a different camera
        /// </summary>
        public void CalculateColorCorr(Native.ExclusiveNativeBuffer aWhiteBalanceBuffer, int aBlueAverage, int aGreenAverage, int aRedAverage, bool aMirrorUpDown, bool aMirrorbLeftRight, bool aBackingBarIsAngled, bool aGenerateDebugImages)
        {
            // A shutter mode that cannot be read falls back to index 0 and does not throw. A mode
            // that is read but is neither 2 nor 64 does throw.
            int returnCode = this.GetShutterMode(out uint shutterMode);
            int shutterModeIndex = -1;
            bool comExceptionThrown = false;
            try
            {
                nqEye.CheckUEyeReturnCode(returnCode);
            }
            catch
            {
                comExceptionThrown = true;
                shutterModeIndex = 0;
            }

            if (!comExceptionThrown)
            {
                // Mode 2 maps to index 0, which uses the base file name. Mode 64 maps to index 1,
                // which adds the "Expert" suffix.
                if (shutterMode == 2)
                {
                    shutterModeIndex = 0;
                }
                else if (shutterMode == 64)
                {
                    shutterModeIndex = 1;
                }

                if (shutterModeIndex < 0
                    || shutterModeIndex > 1)
                {
                    throw new Exception(System.String.Format("Camera reported unknown shutter mode with value {0:X}", shutterMode));
                }
            }

            // Passing strobe mode index as argument
            string backingBar = this.GetWhiteBalanceFilename(shutterModeIndex, aBackingBarIsAngled, false);
            nqUtilities.CalculateWhtBalLUT(aWhiteBalanceBuffer, nqDirectory.pathNycamConfig, backingBar,
                aBlueAverage, aGreenAverage, aRedAverage,
                aMirrorUpDown, aMirrorbLeftRight);

            if (aGenerateDebugImages)
            {
                string whiteBalanceOut = this.AppendSerialNumberToFilename("WhiteBalanceLut.bmp", '_');
                nqUtilities.SaveWhtBalLUT(aWhiteBalanceBuffer, nqDirectory.pathDebug, whiteBalanceOut);
            }
        }

        public static nqEye CreateRealCamera(CameraModes aCameraMode, int deviceID, int aCameraHShift, int aCameraVShift, int aHiddenCameraAoiExtensionBottom, Dictionary<byte, SerialPortType> aPortType, bool aConfigurePort = true)
        {
            nqEye eye = new nqEye(aCameraMode, deviceID, aCameraHShift, aCameraVShift, aHiddenCameraAoiExtensionBottom);

            eye.InitCamera();

            // A null map always means I2C over LE. With a map, a camera type that is not in it
            // leaves _portType at sptUndefined, and no port is then configured.
            if (aPortType == null)
            {
                eye._portType = SerialPortType.sptI2CxLE;
            }
            else
            {
                uEye.CAMINFO camerInfo = new uEye.CAMINFO();
                eye.GetCameraInfo(ref camerInfo);

                byte camType = camerInfo.Type;

                if (aPortType.ContainsKey(camType))
                {
                    eye._portType = aPortType[camType];
                }
            }

            if (aConfigurePort)
            {
                // Switch based on configured port
                switch (eye._portType)
                {
                    case SerialPortType.sptI2CxCP:
                    {
                        eye.ConfigureGPIOforI2C();
                    } break;

                    case SerialPortType.sptUARTxCP:
                    {
                        eye.ConfigureUARTonCP();
                    } break;
                }
            }

            return eye;
        }

        /// <summary>
        /// if we are using uart on cp then we can do hot plugging, and this function reinit the port to ocnfigure it
        /// </summary>
        /// <returns>TRUE if port re-init is required before communication, FALSE if port is kept as is and doesn't need to be renstablished</returns>
        public bool ReInitSerialPort()
        {
            // Only UART ports are reopened. The pause after closing gives the port time before it
            // is opened again.
            if (this._portType.HasFlag(SerialPortType.sptUART))
            {
                // Need to close and re-open the serial port
                if (this.CloseSystemUART())
                {
                    Thread.Sleep(timeDelayInMsBeforeChangingBaudRate);
                }

                this.ConfigureUARTonCP();
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool CloseSystemUART()
        {
            lock (this.uartConfigLock)
            {
                // _serialPort is static and shared by all cameras. Closing it here cuts the link
                // for every camera that uses it.
                if (_serialPort != null)
                {
                    _serialPort.Dispose();
                    _serialPort = null;

                    return true;
                }
            }

            return false;
        }
        private void ConfigureUARTonCP()
        {
            // uartConfigLock belongs to each instance, while _serialPort is static. Two cameras
            // can therefore enter here at the same time.
            lock (this.uartConfigLock)
            {
                // GPIO1 is set as an output before the port is opened or used.
                this.ConfigureGPIOforUART(0);

                // The port is created only once. The COM number of the first camera to get here
                // decides the shared port.
                if (null == _serialPort)
                {
                    this._comPort = this.GetComportNumber();
                    _virtualComPort = String.Format("COM{0}", _comPort);

                    UInt32 nBaudRate = 9600;
                    _serialPort = new SerialPort(_virtualComPort, (int)nBaudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    _serialPort.Handshake = Handshake.None;
                    _serialPort.Handshake = Handshake.None;

                    int nConfigBaudRate = (int)nBaudRate; // Need to use lower rate at start otherwise chip may get confused with bytes it receives 
                    _serialPort.BaudRate = nConfigBaudRate;

                    _serialPort.Open();
                    // The bridge chip is configured at 9600 baud. After the pause the port
                    // switches to _uart_speed, which is also 9600, so the rate does not change.
                    this.ConfigureSC18IM700Chip();
                    Thread.Sleep(timeDelayInMsBeforeChangingBaudRate);
                    _serialPort.BaudRate = _uart_speed;
                }
            }
        }

        private void ClearInOutBuffers()
        {
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Each table is a raw command sequence for the SC18IM700 that ends with 0x50. It is sent
        /// as is.
        /// </summary>
        static byte[] SC18IM700ChipConfig_9600bps_368640Hz = { 0x57, 0x07, 0x05, 0x08, 0x05, 0x08, 0x07, 0x50 };
        static byte[] SC18IM700ChipConfig_115200bps_368640Hz = { 0x57, 0x00, 0x30, 0x01, 0x00, 0x07, 0x05, 0x08, 0x05, 0x08, 0x07, 0x50 };
        static byte[] SC18IM700ChipConfig_115200bps_97010Hz = { 0x57, 0x00, 0x30, 0x01, 0x00, 0x07, 0x13, 0x08, 0x13, 0x50 };
        static byte[] SC18IM700ChipConfig_Status_Msg = { 0x52, 0x0A, 0x50 };



        CompletionCode InitializeSC18IM700Phase1(bool fastI2C)
        {
            CompletionCode completionCode;

            Stopwatch stopWatch = new Stopwatch();

            this.ClearInOutBuffers();

            /* Reset Micro-Controller */
            _serialPort.RtsEnable = false; // Pull reset low to hold device in reset after previous power cycle
            // RTS drives the chip's reset line. It is held low, then released, then pulsed low
            // again, with the timings given below.
            System.Threading.Thread.Sleep(100);

            _serialPort.RtsEnable = true;

            // Some delay needed here for minimum 3us before sending any serial commands
            // Note: 3us needed as per chip datasheet, but it doesn't seem to work unless we keep as low as 1ms

            stopWatch.Start();
            // Busy-waits for about 2 ms, because Thread.Sleep cannot wait this short a time
            // reliably. The loop bound only caps the spin count.
            for (int loop = 0; loop < 5000000; loop++)
            {
                if (stopWatch.Elapsed.TotalMilliseconds >= 2)
                {
                    break;
                }
            }
            stopWatch.Stop();

            /* Reset micro-controller */
            _serialPort.RtsEnable = false; // Pull reset low to start reset period
            System.Threading.Thread.Sleep(100); // Keep low for at least 250us (as per datasheet), but 100ms low seems to work more reliably

            // After reset the chip must send the two bytes "OK". A timeout on either byte fails
            // the init.
            completionCode = this.TryToRead(out var bootCode, 2);

            if (CompletionCodeChecker.Failed(completionCode))
            {
                Tracer.WriteError("UART: {0} Failed to reset SC18IM700. Completion Code: 0x{1:X}", _serialPort.PortName, completionCode);
                return completionCode;
            }

            if (bootCode[0] != (byte)'O' || bootCode[1] != (byte)'K')
            {
                Tracer.WriteError("InitializeSC18IM700Phase1 Failed: The two bytes received from SC18IM700 are not 'OK': 0x{0:X} 0x{1:X}", bootCode[0], bootCode[1]);
                completionCode = CompletionCode.CommDevFailedToInit;
                return completionCode;
            }

            /* SC18IM700 is ready */
            /* Now init internal registers */
            completionCode = this.DoSerialTxToInitSC18IM700InternalRegisters(fastI2C);

            if (CompletionCodeChecker.Failed(completionCode))
            {
                Tracer.WriteError("Failed to intialize SC18IM700 internal registers");
                return completionCode;
            }

            System.Threading.Thread.Sleep(timeDelayInMsBeforeChangingBaudRate); // Delay to allow chip to settle after receiving and acting on configuration

            return completionCode;
        }

        /// <summary>
        /// Send a series of bytes to the SC18IM700 chip to configure it for operation
        /// </summary>
        private CompletionCode DoSerialTxToInitSC18IM700InternalRegisters(bool fastI2C)
        {
            CompletionCode completionCode;

            byte[] sendBuffer = SC18IM700ChipConfig_Status_Msg;
            completionCode = this.TryToWrite(ref sendBuffer);

            if (CompletionCodeChecker.Failed(completionCode))
            {
                Tracer.WriteError("Failed to TryToWrite (code: 0x{0:X})", (byte)completionCode);
                return completionCode;
            }

            return completionCode;
        }

        private CompletionCode TryToWrite(ref byte[] packet, int offset, int length)
        {
            CompletionCode completionCode;

            // A null packet is reported as a length error and does not throw.
            if (null == packet)
            {
                completionCode = CompletionCode.InvalidRequestDataLength;
                Tracer.WriteError("[SerialPortManager] null data packet in TryToWrite");
            }
            else if (packet.Length < offset + length)
            {
                completionCode = CompletionCode.InvalidRequestDataLength;
                Tracer.WriteError("[SerialPortManager] invalid offset/length in TryToWrite");
            }
            else
            {
                try
                {
                    _serialPort.Write(packet, offset, length);
                    completionCode = CompletionCode.Success;
                }
                catch (TimeoutException caughtException)
                {
                    completionCode = CompletionCode.Timeout;
                    Tracer.WriteError(0, "SerialPortManager.TryToWrite", caughtException);
                }
                catch (Exception caughtException)
                {
                    completionCode = CompletionCode.SerialPortOtherErrors;
                    Tracer.WriteError(0, "SerialPortManager.TryToWrite", caughtException);
                }
            }

            return completionCode;
        }

        private CompletionCode TryToWrite(ref byte[] packet)
        {
            return this.TryToWrite(ref packet, 0, packet.Length);
        }

        private CompletionCode TryToRead(out byte[] output, int maxLength, bool isFixedLength = true)
        {
            CompletionCode completionCode;

            int index = 0;
            output = null;

            /* Start with maximal length and truncate if less has been returned */
            output = new byte[maxLength];

            try
            {
                // Reads byte by byte until maxLength. A timeout before maxLength counts as a
                // failure in fixed-length mode only.
                for (; index < maxLength; index++)
                {
                    int readByte = _serialPort.ReadByte();

                    if (-1 == readByte)
                    {
                        completionCode = CompletionCode.SerialPortOtherErrors;
                        Tracer.WriteError("[SerialPortManager] End of stream has been read in TryToRead");
                        break;
                    }

                    output[index] = (byte)readByte;
                }

                // This overwrites the error code set by the -1 branch. An end of stream is
                // therefore still reported as Success.
                completionCode = CompletionCode.Success;
            }
            catch (TimeoutException caughtException)
            {
                if (isFixedLength)
                {
                    /* If more bytes were expected then this return */
                    completionCode = CompletionCode.Timeout;
                    Tracer.WriteError(0, "SerialPortManager.TryToRead", caughtException);
                }
                else
                {
                    /* In case of reading the string as long as there is something received */
                    if (0 == index)
                    {
                        completionCode = CompletionCode.Timeout;
                        output = null;
                    }
                    else
                    {
                        completionCode = CompletionCode.Success;
                        Array.Resize(ref output, index);
                    }
                }
            }
            catch (Exception caughtException)
            {
                completionCode = CompletionCode.SerialPortOtherErrors;
                Tracer.WriteError(0, "SerialPortManager.TryToRead", caughtException);
            }

            return completionCode;
        }

        private const byte ipmiFwd = 0x34;

        /// <summary>
        /// This is usually done when control messages (e.g. SET protocol) should be send to the micro-controller.
        /// When this function is used the master is responsible for pulling the next chip request to high on
        /// its own.
        /// If the microcontroller delivers a request message then the startByte and stopByte will
        /// be returned too.
        /// </summary>
        /// <returns>
        /// tsCompletionCode.Success on success
        /// tsCompletionCode.Timeout after sending a hand shake (nothing was send from chip till now), usually this is not an error, users could now wait some time and ask again for data
        /// Any other tsCompletionCode is returned when an exception or timeout is thrown.
        /// </returns>
        private CompletionCode TryToReadWithStartStopBytes(out byte[] output, byte startByte, byte stopByte, byte ipmiSequenceId)
        {
            CompletionCode completionCode;

            List<byte> rxBuffer = new List<byte>();
            Int32 numbersOfReadBytes = 0;
            bool transmissionStarted = false;
            // The payload normally starts at byte 6. When the sequence id equals the escape byte
            // it moves to 7, since one escape byte is assumed to come first.
            byte responsePayloadOffset = 6 * 1;
            if (ipmiSequenceId == dataEscape)
                responsePayloadOffset = 6 + 1;

            bool receiveHandShake = false;
            bool repeatCMDpayload = false;

            output = null;

            while (true)
            {
                try
                {
                    int readByte = _serialPort.ReadByte();

                    if (-1 == readByte)
                    {
                        completionCode = CompletionCode.SerialPortOtherErrors;
                        Tracer.WriteError("End of stream has been read");
                        break;
                    }

                    byte receivedByte = (byte)readByte;

                    if (false == transmissionStarted)
                    {
                        // Bytes before the start byte are skipped. A handshake byte seen there is
                        // remembered so that a later timeout is reported as a handshake timeout.
                        if (receivedByte == startByte)
                        {
                            transmissionStarted = true;
                            rxBuffer.Add(receivedByte);
                        }
                        else if (receivedByte == handshake)
                        {
                            receiveHandShake = true;
                        }
                        else
                        {
                            /* Not a start byte */
                            if (++numbersOfReadBytes > (32 + 96))
                            {
                                // Hmm.. we're not receiving the message anymore
                                completionCode = CompletionCode.SerialPortOtherErrors;
                                Tracer.WriteError("Start byte has not been received");
                                break;
                            }
                        }
                    }
                    else
                    {
                        /* Transmission has ALREADY started, read until stop byte */
                        rxBuffer.Add(receivedByte);                       

                        // 268 byte because the maxfirmware size = 256 + device ID + serialdata/receive + sequence ID
                        if (rxBuffer.Count > 7 && (rxBuffer.Count > 268) && (rxBuffer[responsePayloadOffset] != receiveSerialData))
                        {
                            // Hmm.. we're not receiving the message anymore
                            completionCode = CompletionCode.SerialPortOtherErrors;
                            Tracer.WriteError("Received data packet size is too big");
                            break;
                        }

                        if (receivedByte == stopByte)
                        {
                            if (rxBuffer.Count >= 7)
                            {
                                // Byte 5 holds the sequence id. Frames for other ids are dropped
                                // and the search starts again.
                                if (rxBuffer[5] == ipmiSequenceId)
                                {
                                    // The first forward response with a zero status is dropped,
                                    // and reading goes on for the repeat. The second one is
                                    // returned.
                                    if ((rxBuffer[responsePayloadOffset] == (byte)ipmiFwd) && (rxBuffer[responsePayloadOffset+1] == 0) && (!repeatCMDpayload))
                                    {
                                        // normal response should be repeated
                                        rxBuffer.Clear();
                                        transmissionStarted = false;
                                        repeatCMDpayload = true;
                                    }
                                    else
                                    {
                                        output = rxBuffer.ToArray();
                                        completionCode = CompletionCode.Success;
                                        break;
                                    }
                                }
                                else
                                {
                                    // skip invalid sequence IDs
                                    rxBuffer.Clear();
                                    transmissionStarted = false;
                                }
                            }
                            else
                            {
                                // A stop byte inside the first 7 bytes ends the read with a short
                                // frame.
                                output = rxBuffer.ToArray();
                                completionCode = CompletionCode.ResponseNotProvided;
                                break;
                            }
                        }   
                    }
                }
                catch (TimeoutException caughtException)
                {
                    if (receiveHandShake)
                        completionCode = CompletionCode.IpmiTimeOutHandShake;
                    else
                        completionCode = CompletionCode.Timeout;
                    Tracer.WriteError(0, "SerialPortManager.TryToReadWithStartStopBytes", caughtException);
                    break;
                }
                catch (Exception caughtException)
                {
                    completionCode = CompletionCode.SerialPortOtherErrors;
                    Tracer.WriteError(0, "SerialPortManager.TryToReadWithStartStopBytes", caughtException);
                    break;
                }
            }

            return completionCode;
        }

        /// <summary>
        /// Determine bus speed of I2C interface chip
        /// </summary>
        /// <param name="portBaudRate"></param>
        private int DetermineSC18IM700ChipSpeed(int portBaudRate)
        {
            // Timeouts are lowered to 100 ms for the probes and put back at the end. Close is
            // called before changing them so the new values apply when the port is reopened.
            int defaultReadTimeout = _serialPort.ReadTimeout;
            int defaultWriteTimeout = _serialPort.WriteTimeout;
            byte[] returnBuf = new byte[1];

            _serialPort.Close();

            int chipBaudRate = 9600;
            bool speedMatched = false;

            _serialPort.ReadTimeout = 100;
            _serialPort.WriteTimeout = 100;
            _serialPort.Open();

            // First try to send a chip to match the port baud rate
            try
            {
                _serialPort.DiscardInBuffer();
                _serialPort.BaudRate = portBaudRate;
                // Probes with the status command. Any single reply byte counts as a match of the
                // rate.
                _serialPort.Write(SC18IM700ChipConfig_Status_Msg, 0, SC18IM700ChipConfig_Status_Msg.Length);

                _serialPort.Read(returnBuf, 0, 1);

                _serialPort.DiscardInBuffer();

                chipBaudRate = portBaudRate;
                speedMatched = true;
            }
            catch
            {
            }

            // If that fails then match the chip down to 9600
            if (!speedMatched)
            {
                try
                {
                    _serialPort.DiscardInBuffer();
                    _serialPort.BaudRate = 9600;
                    _serialPort.Write(SC18IM700ChipConfig_Status_Msg, 0, SC18IM700ChipConfig_Status_Msg.Length);

                    _serialPort.ReadByte();

                    _serialPort.DiscardInBuffer();

                    chipBaudRate = 9600;
                    speedMatched = true;
                }
                catch
                {
                }
            }

            // If that fails then match the chip up to 115200
            if (!speedMatched)
            {
                try
                {
                    _serialPort.DiscardInBuffer();
                    _serialPort.BaudRate = 115200;
                    _serialPort.Write(SC18IM700ChipConfig_Status_Msg, 0, SC18IM700ChipConfig_Status_Msg.Length);

                    _serialPort.ReadByte();

                    _serialPort.DiscardInBuffer();

                    chipBaudRate = 115200;
                }
                catch
                {

                }
            }

            _serialPort.ReadTimeout = defaultReadTimeout;
            _serialPort.WriteTimeout = defaultWriteTimeout;

            return chipBaudRate;
        }

        /// <summary>
        /// Method to configure GPIO. Yeah, this should reside more in the layer of gpio.
        /// </summary>
        /// <param name="aGpioDirection"></param>
        private void ConfigureGPIOforUART(int aGpioDirection)
        {
            uEye.IO_GPIO_CONFIGURATION sGPIOConfiguration = new uEye.IO_GPIO_CONFIGURATION();
            sGPIOConfiguration.u32Gpio = uEye.IS_GPIO_1;

            if (aGpioDirection == 0) //Output
            {
                // 0x20 is used only for direction 0. For any other direction the configuration
                // field stays at its default value.
                sGPIOConfiguration.u32Configuration = 0x20;
            }

            int SizeOfParam = Marshal.SizeOf(sGPIOConfiguration);
            IntPtr pParam = Marshal.AllocHGlobal(SizeOfParam);
            Marshal.StructureToPtr(sGPIOConfiguration, pParam, true);
            int ret = IO(uEye.IS_IO_CMD_GPIOS_SET_CONFIGURATION, pParam, (uint)SizeOfParam);
            Marshal.FreeHGlobal(pParam);
            CheckUEyeReturnCode(ret);
        }

        public void ConfigureGPIOforI2C()
        {
            if (false == AllowConfigureGPIOforI2C)
                return;

            if (_portType != SerialPortType.sptI2CxCP)
                return;

            int ret1 = 0;
            int ret2 = 0;

            // Tries up to 3 times, with 100 ms between tries. After that it throws on the first
            // code that failed.
            for (var i = 0; i < 3; i++)
            {
                this.ConfigureGPIOforI2CCore(out ret1, out ret2);

                if (ret1 == 0 && ret2 == 0)
                {
                    // Success
                    return;
                }
                else
                {
                    nqLog.LogError($"Error at 'ConfigureGPIOforI2C': ret1 = '{ret1}', ret2 = '{ret2}'");

                    // Delay and try again
                    System.Threading.Thread.Sleep(100);
                }
            }

            // If we get here, then we have an error
            nqLog.LogError("Error in 'ConfigureGPIOforI2C', check ret1:");
            CheckUEyeReturnCode(ret1);

            nqLog.LogError("Error in 'ConfigureGPIOforI2C', check ret2:");
            CheckUEyeReturnCode(ret2);
        }

        private void ConfigureGPIOforI2CCore(out int ret1, out int ret2)
        {
            uEye.IO_GPIO_CONFIGURATION sGPIOConfiguration = new uEye.IO_GPIO_CONFIGURATION();
            int SizeOfParam = Marshal.SizeOf(sGPIOConfiguration);
            IntPtr pParam = Marshal.AllocHGlobal(SizeOfParam);

            sGPIOConfiguration.u32Gpio = uEye.IS_GPIO_1;
            sGPIOConfiguration.u32Configuration = 0x100;
            sGPIOConfiguration.u32State = 1;

            // The same unmanaged block is reused for GPIO2. Passing false skips releasing it,
            // which is fine because the structure holds no references.
            Marshal.StructureToPtr(sGPIOConfiguration, pParam, false);
            ret1 = IO(uEye.IS_IO_CMD_GPIOS_SET_CONFIGURATION, pParam, (uint)SizeOfParam);

            sGPIOConfiguration.u32Gpio = uEye.IS_GPIO_2;
            sGPIOConfiguration.u32Configuration = 0x100;
            sGPIOConfiguration.u32State = 1;

            Marshal.StructureToPtr(sGPIOConfiguration, pParam, false);
            ret2 = IO(uEye.IS_IO_CMD_GPIOS_SET_CONFIGURATION, pParam, (uint)SizeOfParam);

            Marshal.FreeHGlobal(pParam);
        }

        private void ConfigureSC18IM700Chip()
        {
            _serialPort.Write(SC18IM700ChipConfig_9600bps_368640Hz, 0, SC18IM700ChipConfig_9600bps_368640Hz.Length);
            this.TestUART();
        }

        private void TestUART()
        {
            // A fixed write plus status request sent after configuration. Its reply is not read
            // here.
            byte[] arrBuffer = { 0x53, 0x40, 0x02, 0x52, 0x0A, 0x50 };
            _serialPort.Write(arrBuffer, 0, arrBuffer.Length);	//Write to device
        }

        public static nqEye CreateSimulatedCamera(nqEye.CameraModes aCameraMode, int deviceID, int aCameraHShift, int aCameraVShift, int aHiddenCameraAoiExtensionBottom, int aInputSimulationDelayMS_forSimulation, int aNoOfStripeBuffers_forSimulation, int aNumberOfCameraDriverImageBuffersForTraversingCamera_forSimulation, int aCameraStripeHeight_lines_forSimulation, int aStripeWidthPerCamera_forSimulation, string aInputSimulationStreamFileNamePattern)
        {
            nqEye eye = new nqEye(aCameraMode, deviceID, aCameraHShift, aCameraVShift, aHiddenCameraAoiExtensionBottom, aInputSimulationDelayMS_forSimulation, aNoOfStripeBuffers_forSimulation, aNumberOfCameraDriverImageBuffersForTraversingCamera_forSimulation, aCameraStripeHeight_lines_forSimulation, aStripeWidthPerCamera_forSimulation, aInputSimulationStreamFileNamePattern);

            eye.InitCamera();

            // Simulated cameras always use I2C over LE, and no port is configured for them.
            eye._portType = SerialPortType.sptI2CxLE;

            return eye;
        }

        public int ClearSequence()
        {
            if (null != this.mEye)
            {
                return this.mEye.ClearSequence();
            }

            if (null != this.mEyeSim)
            {
                return this.mEyeSim.ClearSequence();
            }

            throw new System.NotImplementedException();
        }

        public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid)
        {
            if (this.mEye != null)
            {
                return this.mEye.AllocImageMem(width, height, bits, ref ppcImg, ref pid);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.AllocImageMem(width, height, bits, ref ppcImg, ref pid);
            }

            throw new NotImplementedException();
        }

        public unsafe int FreeImageMem(IntPtr pImgMem, int id)
        {

            if (this.mEye != null)
            {
                // Reads the driver address that InitializeImageMemory stored in the cell. The cell
                // is freed only after the driver frees the buffer.
                ulong* hartBeatPtr = (ulong*)pImgMem.ToPointer();
                IntPtr internalPtr = new IntPtr((long)*hartBeatPtr);

                int retVal = this.mEye.FreeImageMem(internalPtr, id);
                if (retVal == uEye.IS_SUCCESS)
                {
                    Marshal.FreeCoTaskMem(pImgMem);
                }
                else if (retVal == uEye.IS_INVALID_CAMERA_HANDLE)
                {
                    nqLog.LogWarning("Failed to free camera image memory due to invalid camera handle '{0}'!", retVal);
                    // An invalid handle is logged and reported as success. The cell is not freed
                    // in that case.
                    return uEye.IS_SUCCESS;
                }

                return retVal;
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.FreeImageMem(pImgMem, id);
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Frees the image mem.
        /// </summary>
        public void FreeImageMem()
        {
            for (int i = 0; i < this.ImageBuffers.Length; i++)
            {
                CheckUEyeReturnCode(FreeImageMem(this.ImageBuffers[i].pMemory, this.ImageBuffers[i].MemID));
            }
        }

        /// <summary>
        /// Set the image memory memory buffer with its id for setting the next image.
        /// </summary>
        /// <param name="pImgMem">The p image mem.</param>
        /// <param name="id">The id.</param>
        public int SetImageMem(IntPtr pImgMem, int id)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetImageMem(pImgMem, id);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.SetImageMem(pImgMem, id);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public int AddToSequence(IntPtr pMem, int nId)
        {
            if (this.mEye != null)
            {
                return this.mEye.AddToSequence(pMem, nId);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.AddToSequence(pMem, nId);
            }

            throw new NotImplementedException();
        }

        public int AOI(uint nMode, IntPtr pParam, uint SizeOfParam)
        {
            if (this.mEye != null)
            {
                return this.mEye.AOI(nMode, pParam, SizeOfParam);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.AOI(nMode, pParam, SizeOfParam);
            }

            throw new NotImplementedException();
        }

        public int Exposure(uint nMode, IntPtr pParam, uint SizeOfParam)
        {
            if (this.mEye != null)
            {
                return this.mEye.Exposure(nMode, pParam, SizeOfParam);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Initializes the camera. Either the real camera or the simulated camera gets activated.
        /// </summary>
        protected void InitCamera()
        {
            if (this.mEye != null)
            {
                this.InitRealCamera();
            }
            else if (this.mEyeSim != null)
            {
                this.InitSimulatedCamera();
            }
            else
            {
                throw new System.InvalidOperationException("nqEye.InitCamera: mEye == null && mEyeSim == null");
            }
        }

        protected void InitRealCamera()
        {
            if (this.mEye != null)
            {
                // Adding the device-id flag makes the driver treat the number as a device id
                // rather than a camera id.
                int cameraHandleNumber = this._deviceID | uEye.IS_USE_DEVICE_ID;
                nqLog.LogInfo("nqEye.InitCamera: Initializing the real camera with device ID {0}. Remember: The device ID is not the camera ID used by TubeScan.", this._deviceID);
                int niNumberExist = 0;
                int retVal = this.mEye.InitCamera2(cameraHandleNumber, niNumberExist, out int returnedUEyeHandle);

                if (retVal != uEye.IS_SUCCESS)
                {
                    nqLog.LogWarning("Can't initialize (InitCamera2) camera with handle number 0x{0:X} and retured handle number {1}.", cameraHandleNumber, returnedUEyeHandle);
                    nqLog.LogInfo("Try to renumerate camera with returned handle number {0}.", returnedUEyeHandle);
                    // If the first init fails, the camera is renumerated once and init is tried
                    // again. A second failure throws.
                    retVal = this.mEye.Renumerate(returnedUEyeHandle, 1);
                    if (retVal != uEye.IS_SUCCESS)
                    {
                        throw new CameraInitializationException(retVal, String.Format("Renumerating camera with handle number 0x{0:X} failed with return code {1}.", cameraHandleNumber, retVal));
                    }
                    nqLog.LogInfo("Camera with returned handle number {0} is successfully renumerated!", returnedUEyeHandle);

                    nqLog.LogInfo("Try to initialize camera with handle number 0x{0:X} and returned handle number {1} after renumerate.", cameraHandleNumber, returnedUEyeHandle);
                    retVal = this.mEye.InitCamera(cameraHandleNumber, niNumberExist);
                    if (retVal != uEye.IS_SUCCESS)
                    {
                        throw new CameraInitializationException(retVal, String.Format("Initialization of camera with handle number 0x{0:X} failed after renumerating with return code {1}.", cameraHandleNumber, retVal));
                    }
                    nqLog.LogInfo("Camera with handle number 0x{0:X} is successfully initialized after renumerate.", cameraHandleNumber);
                }
                nqLog.LogInfo("nqEye.InitCamera: Initializing the real camera with device ID {0} successed. Remember: The device ID is not the camera ID used by TubeScan.", this._deviceID);

                // Overflow compensation is turned on after every init. A failure here is only
                // logged.
                retVal = this.SetE2VSensorStartOverflowCompensation(true);
                if (retVal != uEye.IS_SUCCESS)
                {
                    nqLog.LogWarning("Camera with handle number 0x{0:X} can activate sensor overflow compensation. Return code is {1}.", cameraHandleNumber, retVal);
                }
            }
            else
            {
                throw new System.InvalidOperationException("InitRealCamera: mEye=null");
            }
        }

        protected void InitSimulatedCamera()
        {
            if (this.mEyeSim != null)
            {
                nqLog.LogInfo("nqEye.InitCamera: Initializing the simulation camera with device ID {0}. Remember: The device ID is not the camera ID used by TubeScan.", this._deviceID);
                CheckUEyeReturnCode(this.mEyeSim.InitCamera(), TubeResources.ErrorMessages.CAMERA_NOT_INITIALIZED);
                nqLog.LogInfo("nqEye.InitCamera: Initializing the simulation camera with device ID {0} successed. Remember: The device ID is not the camera ID used by TubeScan.", this._deviceID);
            }
            else
            {
                throw new System.InvalidOperationException("InitSimulatedCamera: mEyeSim=null");
            }
        }

        public int ExitCamera()
        {
            if (this.mEye != null)
            {
                return this.mEye.ExitCamera();
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.ExitCamera();
            }

            throw new NotImplementedException();
        }

        public bool IsOpen()
        {
            if (null != this.mEye)
            {
                return this.mEye.IsOpen();
            }
            else if (null != this.mEyeSim)
            {
                return this.mEyeSim.IsOpen();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public int ForceTrigger()
        {
            if (this.mEye != null)
            {
                return this.mEye.ForceTrigger();
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.ForceTrigger();
            }

            throw new NotImplementedException();
        }

        public int CaptureVideo(int wait)
        {
            if (this.mEye != null)
            {
                int res = this.mEye.CaptureVideo(wait);

                // The driver call can disturb GPIO state, so the port GPIOs are set again after
                // every capture. This happens whatever the result of the capture.
                switch (_portType)
                {
                    case SerialPortType.sptUARTxCP:
                        {
                            /* Pure software fix for legacy camera to keep GPIO1 in low state */
                            this.ConfigureGPIOforUART(0);
                            break;
                        }
                    case SerialPortType.sptI2CxCP:
                        {
                            this.ConfigureGPIOforI2C();
                            break;
                        }
                }

                return res;
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.CaptureVideo(wait);
            }

            throw new NotImplementedException();
        }

        public int LoadParameters(byte[] pFilename)
        {
            if (this.mEye != null)
            {
                return this.mEye.LoadParameters(pFilename);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SaveParameters(byte[] pFilename)
        {
            if (this.mEye != null)
            {
                return this.mEye.SaveParameters(pFilename);
            }
            if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetEdgeEnhancementValue(uint value)
        {
            if (null != this.mEye)
            {
                int nRet = 0;
                unsafe
                {
                    if (null != this.mEye)
                    {
                        // The initial 4 is overwritten on the next line.
                        uint[] param = new uint[1] { 4 };
                        param[0] = value;

                        fixed (uint* ptr = &param[0])
                        {
                            IntPtr pData = new IntPtr(ptr);
                            nRet = this.mEye.EdgeEnhancement(uEye.IS_EDGE_ENHANCEMENT_CMD_SET, pData, sizeof(uint));
                        }
                    }
                }

                return nRet;
            }
            else if (null != mEyeSim)
            {
                return uEye.IS_SUCCESS;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public int ExitImageQueue()
        {
            if (this.mEye != null)
            {
                return this.mEye.ExitImageQueue();
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.ExitImageQueue();
            }

            throw new NotImplementedException();
        }

        public int StopLiveVideo(int mode)
        {
            if (this.mEye != null)
            {
                return this.mEye.StopLiveVideo(mode);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.StopLiveVideo(mode);
            }

            throw new NotImplementedException();
        }

        public int FreezeVideo(int wait)
        {
            if (this.mEye != null)
            {
                return this.mEye.FreezeVideo(wait);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.FreezeVideo(wait);
            }

            throw new NotImplementedException();
        }

        public int InitImageQueue(int mode)
        {
            if (this.mEye != null)
            {
                return this.mEye.InitImageQueue(mode);
            }
            else
                if (this.mEyeSim != null)
            {
                return this.mEyeSim.InitImageQueue(mode);
            }

            throw new NotImplementedException();
        }

        public int IO(uint nCommand, IntPtr pParam, uint SizeOfParam)
        {
            if (this.mEye != null)
            {
                return this.mEye.IO(nCommand, pParam, SizeOfParam);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetColorMode(int ColorMode)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetColorMode(ColorMode);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int GetColorMode()
        {
            if (this.mEye != null)
            {
                return this.mEye.SetColorMode(uEye.IS_GET_COLOR_MODE);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetColorConverter(int ColorMode, int ConvertMode)
        {
            if (null != this.mEye)
            {
                return this.mEye.SetColorConverter(ColorMode, ConvertMode);
            }
            else if (null != this.mEyeSim)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int GetColorConverter(int ColorMode, ref int pCurrentConvertMode, ref int pDefaultConvertMode, ref int pSupportedConvertModes)
        {
            if (this.mEye != null)
            {
                return this.mEye.GetColorConverter(ColorMode, ref pCurrentConvertMode, ref pDefaultConvertMode, ref pSupportedConvertModes);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public enum nqEyeColorConverter
        {
            IS_RETURN_ERROR = 0,
            IS_NOT_PORTABLE = 1,
            IS_UNKNOWN = 2,
            IS_CONV_MODE_NONE = 3,
            IS_CONV_MODE_SOFTWARE = 4,
            IS_CONV_MODE_SOFTWARE_3X3 = 5,
            IS_CONV_MODE_SOFTWARE_5X5 = 6,
            IS_CONV_MODE_HARDWARE_3X3 = 7,
            IS_CONV_MODE_OPENCL_3X3 = 8,
            IS_CONV_MODE_OPENCL_5X5 = 9,
            IS_CONV_MODE_JPEG = 10
        };

        public nqEyeColorConverter GetCurrentColorConverter()
        {
            if (null != this.mEye)
            {
                int color_mode = this.GetColorMode();
                int current = 0;
                int defaults = 0;
                int mode = 0;

                if (this.mEye.GetColorConverter(color_mode, ref current, ref defaults, ref mode) !=
                     uEye.IS_SUCCESS)
                {
                    return nqEyeColorConverter.IS_RETURN_ERROR;
                }

                switch (current)
                {
                    case uEye.IS_CONV_MODE_NONE:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_NONE;
                        }

                    case uEye.IS_CONV_MODE_SOFTWARE:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_SOFTWARE;
                        }

                    case uEye.IS_CONV_MODE_SOFTWARE_3X3:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3;
                        }

                    case uEye.IS_CONV_MODE_SOFTWARE_5X5:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_5X5;
                        }

                    case uEye.IS_CONV_MODE_HARDWARE_3X3:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3;
                        }

                    case uEye.IS_CONV_MODE_OPENCL_3X3:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_OPENCL_3X3;
                        }

                    case uEye.IS_CONV_MODE_OPENCL_5X5:
                        {
                            return nqEyeColorConverter.IS_CONV_MODE_OPENCL_5X5;
                        }

                    default:
                        {
                            return nqEyeColorConverter.IS_UNKNOWN;
                        }
                }
            }
            else
            {
                if (null != this.mEyeSim)
                {
                    return nqEyeColorConverter.IS_NOT_PORTABLE;
                }
            }

            throw new NotImplementedException();
        }
        public int GetEyeConvMode(nqEyeColorConverter mode)
        {
            // The result of GetColorMode is not used here. A mode that is not mapped gives 0.
            this.GetColorMode();
            int mod = 0;

            switch (mode)
            {
                case nqEyeColorConverter.IS_CONV_MODE_NONE:
                    {
                        mod = uEye.IS_CONV_MODE_NONE;
                    }
                    break;

                case nqEyeColorConverter.IS_CONV_MODE_SOFTWARE:
                    {
                        mod = uEye.IS_CONV_MODE_SOFTWARE;
                    }
                    break;

                case nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3:
                    {
                        mod = uEye.IS_CONV_MODE_SOFTWARE_3X3;
                    }
                    break;

                case nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_5X5:
                    {
                        mod = uEye.IS_CONV_MODE_SOFTWARE_5X5;
                    }
                    break;

                case nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3:
                    {
                        mod = uEye.IS_CONV_MODE_HARDWARE_3X3;
                    }
                    break;

                case nqEyeColorConverter.IS_CONV_MODE_OPENCL_3X3:
                    {
                        mod = uEye.IS_CONV_MODE_OPENCL_3X3;
                    }
                    break;

                case nqEyeColorConverter.IS_CONV_MODE_OPENCL_5X5:
                    {
                        mod = uEye.IS_CONV_MODE_OPENCL_5X5;
                    }
                    break;
            }

            return mod;
        }

        public int SetCurrentColorConverter(nqEyeColorConverter mode)
        {
            if (null != this.mEye)
            {
                int colMode = this.GetColorMode();
                int cvMode = this.GetEyeConvMode(mode);

                return this.mEye.SetColorConverter(colMode, cvMode);
            }
            else
            {
                if (null != this.mEyeSim)
                {
                    return uEye.IS_SUCCESS;
                }
            }

            throw new NotImplementedException();
        }

        public int SetTriggerDelay(int us)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetTriggerDelay(us);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetTriggerTimeout(uint timeoutIn10MS)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetTriggerTimeout(timeoutIn10MS);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetExternalTrigger(int nTriggerMode)
        {
            int ret = -1;
            if (this.mEye != null)
            {
                ret = this.mEye.SetExternalTrigger(nTriggerMode);
            }
            else if (this.mEyeSim != null)
            {
                ret = uEye.IS_SUCCESS;
            }

            return ret;
        }

        public unsafe int SetShutterMode(uint nShutterMode)
        {
            int ret = -1;
            if (this.mEye != null)
            {
                uint[] param = new uint[1];
                param[0] = nShutterMode;

                fixed (uint* ptr = &param[0])
                {
                    ret = this.mEye.DeviceFeature(uEye.IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE,
                                   new IntPtr((void*)ptr), (uint)Marshal.SizeOf(param[0]));
                }
            }
            else if (this.mEyeSim != null)
            {
                ret = this.mEyeSim.SetShutterMode(nShutterMode);
            }

            //In setting the shutter mode the camera (register) setting SNC_OVR_EN, which could have a high influence
            //or "damage" our images in overflow mode, will be re-setted to zero (deactivated).
            //Thus we implemented a second activation SNC_OVR_EN:=1 for activating the overflow mode compensation for our
            //E2V chip.

            int retSetSNC_OVR_EN = this.SetE2VSensorStartOverflowCompensation(true);
            if (retSetSNC_OVR_EN != uEye.IS_SUCCESS)
            {
                nqLog.LogWarning("Camera with handle number 0x{0:X} can activate sensor overflow compensation. Return code is {1}.", this.Handle, retSetSNC_OVR_EN);
            }

            return ret;
        }

        /// <summary>
        /// Method for explicit switching the bit SNC_OVR_EN, which could have a high influence
        /// or "damage" our images in overflow mode.
        /// </summary>
        /// <param name="isCompensation"></param>
        public unsafe int SetE2VSensorStartOverflowCompensation(bool isCompensation)
        {
            int ret = -1;
            if (this.mEye != null)
            {
                uint[] param = new uint[1] { isCompensation ? (uint)1 : (uint)0 };

                fixed (uint* ptr = &param[0])
                {
                    // Device feature command 96 is the raw code used for the overflow compensation
                    // bit.
                    ret = this.mEye.DeviceFeature(uEye472.IS_DEVICE_FEATURE_CMD_96,
                                   new IntPtr((void*)ptr), (uint)Marshal.SizeOf(param[0]));
                }
            }
            else if (this.mEyeSim != null)
            {
                ret = this.mEyeSim.SetE2VSensorCompensation(isCompensation);
            }

            return ret;
        }

        public unsafe int GetShutterMode(out uint nShutterMode)
        {
            int ret = -1;
            nShutterMode = 0;
            if (this.mEye != null)
            {
                uint[] param = new uint[1];

                fixed (uint* ptr = &param[0])
                {
                    ret = this.mEye.DeviceFeature(uEye.IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE,
                                   new IntPtr((void*)ptr), (uint)Marshal.SizeOf(param[0]));
                }

                nShutterMode = param[0];
            }
            else if (this.mEyeSim != null)
            {
                ret = this.mEyeSim.GetShutterMode(out nShutterMode);
            }

            return ret;
        }

        public int SetRopEffect(int effect, int param, int reserved)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetRopEffect(effect, param, reserved);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetSaturation(int ChromU, int ChromV)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetSaturation(ChromU, ChromV);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int UnlockSeqBuf(int nNum, IntPtr pcMem)
        {
            if (null != this.mEye)
            {
                return this.mEye.UnlockSeqBuf(nNum, pcMem);
            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.UnlockSeqBuf(nNum, pcMem);
            }

            throw new NotImplementedException();
        }

        public int WaitForNextImage(UInt32 timeout, ref IntPtr ppcImg, ref int pid)
        {
            if (this.mEye != null)
            {
                return this.mEye.WaitForNextImage(timeout, ref ppcImg, ref pid);
            }
            if (this.mEyeSim != null)
            {
                return this.mEyeSim.WaitForNextImage(timeout, ref ppcImg, ref pid);
            }

            throw new NotImplementedException();
        }

        public int GetImageInfo(int nImageBufferID, ref uEye.UEYEIMAGEINFO pImageInfo, int nImageInfoSize)
        {
            if (this.mEye != null)
            {
                return this.mEye.GetImageInfo(nImageBufferID, ref pImageInfo, nImageInfoSize);
            }

            if (this.mEyeSim != null)
            {
                return this.mEyeSim.GetImageInfo(nImageBufferID, ref pImageInfo, nImageInfoSize);
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// The encoderOffset is a position correction used in achromatic correction.
        /// </summary>
        /// <param name="encoderOffset">Position correction for correcting widths due Y axis position offsets for chromatic dispersion caused by mask backing bars, which are placed in below mask planes into the hole.</param>
        /// <returns>Return uEye.IS_Success always, or RuntimeError in case of not simulation mode; this has to be tested in detail.</returns>
        public int SetEncoderOffset(int encoderOffset)
        {
            if (this.mEye != null)
            {
                return uEye.IS_SUCCESS;

            }
            else if (this.mEyeSim != null)
            {
                return this.mEyeSim.EncoderOffset = encoderOffset;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Performs set operation to exposure, flash and flash mode of the camera.
        /// </summary>
        /// <param name="exposureTime_us">Exposure time in us</param>
        /// <param name="flashDuration_us">Duration time of the flash in us</param>
        /// <param name="flashDelay_us">Delay of flash begin after acquisition start in us, Note: this value is negative only --> flash delay ==-3.333µs --> flash 3.3µs earlier</param>
        /// <param name="suppressFlashSettingsToCamera"></param>
        public void SetIllumination(uint exposureTime_us, uint flashDuration_us, int flashDelay_us, bool suppressFlashSettingsToCamera)
        {
            if (null != this.mEye)
            {
                this.set_Exposure(((double)(exposureTime_us) / 1000.0));

                if (!suppressFlashSettingsToCamera)
                    this.set_Flash(flashDelay_us, flashDuration_us);
            }
            else if (this.mEyeSim != null)
            {
            }
            else
            {
                throw new System.NotImplementedException();
            }
        }

        public int CaptureStatus(uint nCommand, IntPtr pParam, uint SizeOfParam)
        {
            if (this.mEye != null)
            {
                return this.mEye.CaptureStatus(nCommand, pParam, SizeOfParam);
            }
            else if (this.mEyeSim != null)
            {
                throw new NotImplementedException();
            }


            throw new NotImplementedException();
        }

        public int GetCameraInfo(ref uEye.CAMINFO pCameraInfo)
        {
            if (this.mEye != null)
            {
                return this.mEye.GetCameraInfo(ref pCameraInfo);
            }

            if (this.mEyeSim != null)
            {
                return this.mEyeSim.GetCameraInfo(ref pCameraInfo);
            }

            throw new NotImplementedException();
        }

        public int GetSensorInfo()
        {
            // Sensor info is read once and cached. A failed first read is cached too, and later
            // calls report success.
            if (false == this.hasSensorInfo)
            {
                this.sensorInfo = new uEye.SENSORINFO();

                if (this.mEye != null)
                {
                    var ret = this.mEye.GetSensorInfo(ref this.sensorInfo);
                    this.hasSensorInfo = true;
                    return ret;
                }

                if (this.mEyeSim != null)
                {
                    var ret = this.mEyeSim.GetSensorInfo(this.CameraMode, ref this.sensorInfo);
                    this.hasSensorInfo = true;
                    return ret;
                }

                throw new NotImplementedException();
            }
            else
            {
                return uEye.IS_SUCCESS;
            }
        }

        public int SetHardwareGain(int masterGainFactor, int redGainFactor = uEye.IS_IGNORE_PARAMETER, int greenGainFactor = uEye.IS_IGNORE_PARAMETER, int blueGainFactor = uEye.IS_IGNORE_PARAMETER)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetHardwareGain(masterGainFactor, redGainFactor, greenGainFactor, blueGainFactor);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetGainBoost(bool enableGainBoost)
        {
            if (this.mEye != null)
            {
                // The driver's return value is ignored, so this always reports success.
                this.mEye.SetGainBoost(enableGainBoost ? uEye.IS_SET_GAINBOOST_ON : uEye.IS_SET_GAINBOOST_OFF);
                return uEye.IS_SUCCESS;
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetGamma(int gamma)
        {
            if (this.mEye != null)
            {
                return this.mEye.SetGamma(gamma);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int PixelClock(uint nCommand, IntPtr pParam, uint SizeOfParam)
        {
            if (this.mEye != null)
            {
                return this.mEye.PixelClock(nCommand, pParam, SizeOfParam);
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int SetPixelClock(uint aPixelClock)
        {
            if (this.mEye != null)
            {

                // The shared field array is pinned only while the driver call runs. The method is
                // not safe against concurrent calls on the same camera.
                GCHandle gch = GCHandle.Alloc(this.pixelClock, GCHandleType.Pinned);
                this.pixelClock[0] = aPixelClock;

                // The size 4 is the byte count of one uint.
                int ret = this.mEye.PixelClock((uint)uEye.PIXELCLOCK_CMD.IS_PIXELCLOCK_CMD_SET, gch.AddrOfPinnedObject(), 4);
                gch.Free();

                return ret;
            }
            else if (this.mEyeSim != null)
            {
                return uEye.IS_SUCCESS;
            }

            throw new NotImplementedException();
        }

        public int GetPixelClock(out uint aPixelClock)
        {
            if (this.mEye != null)
            {
                GCHandle gch = GCHandle.Alloc(this.pixelClock, GCHandleType.Pinned);
                int ret = this.mEye.PixelClock((uint)uEye.PIXELCLOCK_CMD.IS_PIXELCLOCK_CMD_GET, gch.AddrOfPinnedObject(), 4);
                aPixelClock = this.pixelClock[0];

                gch.Free();

                return ret;
            }
            else if (this.mEyeSim != null)
            {
                aPixelClock = 0;
                return uEye.IS_SUCCESS;
            }
            throw new NotImplementedException();
        }

        public int ReadI2C(int s32DeviceAddr, int s32RegisterAddr, ref byte[] pData)
        {
            // When suppressed, returns 0 without touching pData or the error statistics.
            if (true == this.SuppressI2CReadCommunication)
            {
                return 0;
            }

            if (this.mEye != null)
            {
                int returnCode = this.mEye.ReadI2C(s32DeviceAddr, s32RegisterAddr, ref pData);
                this.I2CErrors.Read.ParseReturnCode(returnCode);

                return returnCode;
            }
            else if (this.mEyeSim != null)
            {
                this.I2CErrors.Read.ParseReturnCode(0);
                return 0;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Version to allow for both, UART and I2C messages.
        /// </summary>
        /// <param name="aUsedPort">Serial device port.</param>
        /// <param name="s32DeviceAddr">I2C device address; also addresses chips on UART</param>
        /// <param name="s32RegisterAddr">Register address of I2C or X1500  device.</param>
        /// <param name="bEnablePolling">Automatic polling after I2C write.</param>
        /// <param name="pData">Data pushed to I2C bus or via UART in case of first byte of data is 'M'.</param>
        /// <param name="s32Length">Length of data in bytes; default 0 (Length = 0), zero uses the length of the data buffer.</param>
        /// <param name="disableRewrite">Disable rewrite mechanism when I2C communication fails</param>
        /// <returns>
        /// UART: Error code of the last I2C error (for errors aka. codes other than 0xF0) from micro-controller; 0xF0 means success.
        /// I2C: Return error codes, 0 means success (0xF0): see definition constant in nqEye.cs: I2C_OK, I2C_NACK_ON_ADDRESS, I2C_NACK_ON_DATA, I2C_TIME_OUT
        /// Virtual Camera: Success, IS_SUCCESS.
        /// </returns>
        public int WriteOverSerialBus(SerialPortType aUsedPort, byte s32DeviceAddr, int s32RegisterAddr, bool bEnablePolling, byte[] pData, int s32Length = 0, bool disableRewrite = false)
        {
            // Explicit flags win. sptAuto falls back to this camera's port type. Any other value
            // throws.
            if (aUsedPort.HasFlag(SerialPortType.sptI2C))
            {
                return this._WriteI2C(s32DeviceAddr, s32RegisterAddr, bEnablePolling, pData, disableRewrite, s32Length);
            }
            else if (aUsedPort.HasFlag(SerialPortType.sptUART))
            {
                return this._WriteUART(s32DeviceAddr, s32RegisterAddr, bEnablePolling, pData, s32Length);
            }
            else if (aUsedPort == SerialPortType.sptAuto)
            {
                if (this._portType.HasFlag(SerialPortType.sptI2C))
                {
                    return this._WriteI2C(s32DeviceAddr, s32RegisterAddr, bEnablePolling, pData, disableRewrite, s32Length);
                }
                else if (this._portType.HasFlag(SerialPortType.sptUART))
                {
                    return this._WriteUART(s32DeviceAddr, s32RegisterAddr, bEnablePolling, pData, s32Length);
                }
            }

            throw new CameraOperationException("Port can't be used because the type of communication port is unknown.");
        }

        private int _WriteI2C(byte a8DeviceAddr, int s32RegisterAddr, bool bEnablePolling, byte[] pData, bool disableRewrite, int s32Length = 0)
        {
            if (true == this.SuppressI2CWriteCommunication)
            {
                return 0;
            }

            if (this.mEye != null)
            {
                // A length of 0 means the whole buffer is sent.
                if (0 == s32Length)
                {
                    s32Length = pData.Length;
                }

                int devId = (int)a8DeviceAddr;

                if (false == bEnablePolling)
                {
                    // Without polling, the driver does not wait for the write to finish.
                    devId |= uEye.IS_I2C_DO_NOT_WAIT;
                }

                this.ConfigureGPIOforI2C();

                int stat = this.mEye.WriteI2C(devId, s32RegisterAddr, pData, s32Length);
                if (0 != stat)
                {
                    if (disableRewrite)
                    {
                        // The log reads pData[1], which throws when pData has fewer than 2 bytes.
                        nqLog.LogError("I2C ERROR '{0}': Byte0 = {1:X02}, Byte1 = {2:X02}", stat, pData[0], pData[1]);
                    }
                    else
                    {
                        // One retry on failure. The status of the retry is what gets returned.
                        stat = this.mEye.WriteI2C(devId, s32RegisterAddr, pData, s32Length);
                        if ((0 != stat) && (0 != stat))
                        {
                            nqLog.LogError("I2C ERROR '{0}': Byte0 = {1:X02}, Byte1 = {2:X02}", stat, pData[0], pData[1]);
                        }
                    }
                }
                this.I2CErrors.Write.ParseReturnCode(stat);
                return stat;
            }
            else if (this.mEyeSim != null)
            {
                return 0;
            }

            throw new NotImplementedException();
        }

        private int _WriteUART(byte a8DeviceAddr, int s32RegisterAddr, bool bEnablePolling, byte[] pData, int s32Length = 0)
        {
            if (true == this.SuppressI2CWriteCommunication)
            {
                return 0;
            }

            if (this.mEye != null)
            {
                if (0 == s32Length)
                {
                    s32Length = pData.Length;
                }

                // The frame is 'S', address, length, data, then 'P', plus an optional status
                // request. Example: 3 data bytes give 7 bytes, or 10 with polling.
                var tempSize = s32Length + 4;
                if (bEnablePolling) tempSize += SC18IM700ChipConfig_Status_Msg.Length;
                byte[] tempBuffer = new byte[tempSize];

                tempBuffer[0] = (byte)'S';
                tempBuffer[1] = a8DeviceAddr;
                // The length is stored in one byte, so lengths above 255 wrap around.
                tempBuffer[2] = (byte)s32Length;
                Array.Copy(pData, 0, tempBuffer, 3, s32Length);
                tempBuffer[s32Length + 3] = (byte)'P';

                if (bEnablePolling)
                {
                    Array.Copy(SC18IM700ChipConfig_Status_Msg, 0, tempBuffer, tempBuffer.Length - SC18IM700ChipConfig_Status_Msg.Length, SC18IM700ChipConfig_Status_Msg.Length);
                }

                _serialPort.Write(tempBuffer, 0, tempSize);

                int ipmiError;
                if (bEnablePolling)
                {
                    Thread.Sleep(10);
                    // Waits 10 ms, then reads one status byte. 0xF0 means success, and other
                    // values are I2C_* errors. A timeout here throws.
                    ipmiError = _serialPort.ReadByte();
                }
                else
                {
                    ipmiError = 0;
                }

                this.I2CErrors.Write.ParseReturnCode(ipmiError);

                return ipmiError;
            }
            else if (this.mEyeSim != null)
            {
                var ret = 0;
                this.I2CErrors.Write.ParseReturnCode(ret);
                return ret;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// get port number for cp
        /// </summary>
        public Int32 GetComportNumber()
        {
            if (this.mEye != null)
            {
                // This starts as UInt32.MaxValue. If the driver left it unchanged, the cast gives
                // -1.
                UInt32 value = 4294967295U;

                int status = this.mEye.GetComportNumber(ref value);
                if (status != uEye.IS_SUCCESS)
                {
                    throw new CameraOperationException(status, "Comport is not configured or not available.");
                }

                return (Int32)value;
            }
            else if (this.mEyeSim != null)
            {
                // Simulation always reports COM100.
                return 100;
            }

            throw new NotImplementedException();
        }

        public enum CameraModes
        {
            Stripe = 0,
            Traversing = 1,
        }

        /// <summary>
        /// Combined values share the sptI2C or sptUART bit. HasFlag checks therefore match both the
        /// LE and CP variants.
        /// </summary>
        [Flags]
        public enum SerialPortType
        {
            sptUndefined = 0,
            sptAuto = 1,
            sptI2C = 2,
            sptUART = 4,
            sptxLE = 16,
            sptxCP = 32,
            sptI2CxLE = sptI2C | sptxLE,
            sptI2CxCP = sptI2C | sptxCP,
            sptUARTxCP = sptUART | sptxCP,
        }

        private struct UEYEIMAGE
        {
            public IntPtr pMemory;
            public int MemID;
        }

        private static class uEye472
        {
            public const int IS_DEVICE_FEATURE_CMD_96 = 96;
        }
    }
}
