using System;
using System.IO;
using System.Windows.Forms;
using Utilities;
using TubeBase;
using Native;

using TubeScanCalib.Properties;

namespace TubeScanCalib
{
    /// <summary>
    /// Class for globals.
    /// </summary>
    internal class Globals
    {
        /// <summary>
        /// Only the two values listed are described; other values have no stated meaning.
        /// </summary>
        public static int CalibMode = 0; // 0: Calibrate to green house, 1: Calibrate to blue house

        public static int CameraStripeHeight = 30; //[pixel] distance to flash for next picture
        public static int CameraViewHeight = 120; //[pixel] vertical size of the camera's monitor
        public static int StripeOffset = 0; //[pixel] stripe height
        public static double Exposure = 0.09; //[ms] camera exposure time
        public static int FlashDurationIndex = 2; //0..3 -> 40[us], 80[us], 120[us], 160[us] Flash duration
        public static int EdgeEnhancementIndex = 0; // 0: Low, 1: Medium, 2: High edge enhancement

        public static float CameraResolution_mm = 0.3125F;      //[mm] 1.25mm on paper (for 160mm/s @6000rpm)
        public static float PhysicalStripeHeight_mm = 10;       //[mm] distance in tube length corresponding to a stripe height
        public static float PhysicalViewHeight_mm = 40;         //[mm] (Interesting area for inspection; CameraViewHeight * CameraResolution_mm)

        public static int TriggerDelayCameraCalibration = 200000; //[ns]
        public static int TriggerDelayWhiteBalance = 1000000; //[ns]

        public static int USaturation = 100;
        public static int VSaturation = 100;

        public static string WhiteBalanceFileName = "whtbal.bmp";
        private static string nqBasePath_data = null;
        private static string nqBasePath_initial = "c:\\";
        private static string nqBasePath { get { return nqBasePath_initial; } }

        private static string pathRenlatixConfig_data = null;
        private static string pathRenlatixConfig_subdir = "RENLATIXConfig";
        public static string pathRenlatixConfig
        {
            get
            {
                // The folder is built on first read and cached. A null or blank cache is rebuilt,
                // so with the values shown every read returns c:\RENLATIXConfig.
                if (String.IsNullOrWhiteSpace(pathRenlatixConfig_data))
                {
                    pathRenlatixConfig_data = Path.Combine(nqBasePath, pathRenlatixConfig_subdir);
                }
                return pathRenlatixConfig_data;
            }
        }
        public static string pathNycamConfig { get { return pathRenlatixConfig; } } // the same folder, under the name TubeScanMain reads

        public static string CameraFileName = "ueye.ini";
        public static string SerialNumber = "";

        public static int WhiteBalRedAverage = 200;
        public static int WhiteBalGreenAverage = 220;
        public static int WhiteBalBlueAverage = 220;

        private static string pathSimulation_data = null;
        private static string pathSimulation_subdir = "Simulation";
        public static string pathSimulation
        {
            get
            {
                // The simulation folder sits inside the config folder, not beside it:
                // c:\RENLATIXConfig\Simulation with the values shown.
                if (String.IsNullOrWhiteSpace(pathSimulation_data))
                {
                    pathSimulation_data = Path.Combine(nqBasePath, pathRenlatixConfig_subdir);
                    pathSimulation_data = Path.Combine(pathSimulation_data, pathSimulation_subdir);
                }
                return pathSimulation_data;
            }
        }

        private static string pathJobs_data = null;
        private static string pathJobs_subdir = "RENLATIXJobs";
        public static string pathJobs
        {
            get
            {
                // The jobs, activity log and debug log folders sit directly under the base path,
                // beside the config folder. Each is cached after its first read, like
                // pathRenlatixConfig.
                if (String.IsNullOrWhiteSpace(pathJobs_data))
                {
                    pathJobs_data = Path.Combine(nqBasePath, pathJobs_subdir);
                }
                return pathJobs_data;
            }
        }

        private static string pathActivityLog_data = null;
        private static string pathActivityLog_subdir = "RENLATIXLog";
        public static string pathActivityLog
        {
            get
            {
                if (String.IsNullOrWhiteSpace(pathActivityLog_data))
                {
                    pathActivityLog_data = Path.Combine(nqBasePath, pathActivityLog_subdir);
                }
                return pathActivityLog_data;
            }
        }

        private static string pathDebugLog_data = null;
        private static string pathDebugLog_subdir = "RENLATIXDebug";
        public static string pathDebugLog
        {
            get
            {
                if (String.IsNullOrWhiteSpace(pathDebugLog_data))
                {
                    pathDebugLog_data = Path.Combine(nqBasePath, pathDebugLog_subdir);
                }
                return pathDebugLog_data;
            }
        }

        public static bool bShoot = false;
        public static bool bWhiteBalance = false;
        public static bool bSaveImage = false;
        public static bool bCopyImage = true; //Always create a copy to whtbal.bmp
        public static bool bActivateLog = false;
        public static bool bSyncCorrectionEnabled = false; //correct client side [false: correct SPS side]
        public static bool bMissingLabelOutputEnabled = false;
        public static bool bGotoOS = true;
        public static bool bReflective = false;
        public static bool bLeftRightMirror = false;
        public static bool bUpDownMirror = false;
        public static bool bEnableSoftTrigger = false;
        public static bool bDeSkew = false;
        public static bool bMetric = true;
        public static bool CameraInitializedOK = false;
        public static double ColorToleranceRed = 0.2F; //Gray scale
        public static double ColorToleranceGreen = 0.2F; //Gray scale
        public static double ColorToleranceBlue = 0.2F; //Gray scale
        public static double LightToleranceRed = 0.1F;
        public static double LightToleranceGreen = 0.1F;
        public static double LightToleranceBlue = 0.1F;
        public static int GridX = 16;
        public static int GridY = 16;
        public static int SearchRadius = 1;
        public static int DefectsInRadius = 4;
        public static int UpdateInterval = 50;
        public static int HistogramX = 200;
        public static int HistogramW = 30;
        public static int CameraRepeatY = 100;
        public static int leftSkewPercentage = 20;
        public static int rightSkewPercentage = 20;

        /// <summary>
        /// volatile makes each write visible to other threads at once, but ++ on these fields is
        /// still a separate read and write. Two threads counting at the same time can lose a step.
        /// </summary>
        public static volatile int RepeatCounter = 0;
        public static volatile int DefectiveRepeatCounter = 0;

        public static volatile int SimulationAverageDefectDist = 25;

        public static int UserControlWindowWidth = 1024;
        public static int NoOfLanes = 4;

        public static int LeftLaneBoundary = 20;
        /// <summary>
        /// Computed once at type initialisation from the width declared above: 1024 - 20 = 1004.
        /// Changing UserControlWindowWidth later does not move this boundary.
        /// </summary>
        public static int RightLaneBoundary = UserControlWindowWidth - 20;
        public static int LeftPadding = 150;
        public static int RightPadding = 200;

        public static float UserControlWindowScaleHeight = 1F;
        public static float UserControlWindowScaleWidth = 1F;
        public static int MaxImagesPerLane = 4;
        public static int ImagesPerLane = 1;

        public const int MaxNoOfLanes = 20;

        /// <summary>
        /// Sized MaxNoOfLanes + 1, so indexes 0 to 20 exist. NoOfLanes must stay at or below
        /// MaxNoOfLanes for lane indexes to fit.
        /// </summary>
        public static volatile LANEstruc[] lane = new LANEstruc[MaxNoOfLanes + 1];   // create lane structure

        //------------- Repeat => Distance of one bottle = Physicalrepeat with distance between bottles mounted on a bagger

        public static int ControlTimerInterval = 5000;     //Interval in milliseconds

        public static float EncoderResolution_mm = 0.1111F;    // encoder creates 9 counts per revolution / pitch of machine is 800mm

        public static volatile float PhysicalRepeatHeight_mm = 61.5F;   //[mm]

        public static volatile int CameraRepeatHeight = 250;           //[pixel]
        public static volatile int CameraDoubleRepeatHeightCorr = 500; //[pixel] Min repeat height to capture two repeats
        public static volatile float CameraDoubleRepeatHeightFactor = 1; //[] Factor to consider web movement on double repeat
        public static int FlashDelay = 0; //[HW clocks]
        public static int FlashDelay_1 = 0; //[HW clocks]
        public static int StripeOffset_1 = 10; //[pixel] stripe height
        public static double Exposure_1 = 0.09; //[ms] camera exposure time
        public static float PhysicalStripeHeight_mm_1 = 14; //[mm]

        public static int FlashDelay_2 = 0; //[HW clocks]
        public static int StripeOffset_2 = 10; //[pixel] stripe height
        public static double Exposure_2 = 0.09; //[ms] camera exposure time
        public static float PhysicalStripeHeight_mm_2 = 14; //[mm]

        public static byte PhysicalStripeHeight = (byte)133;
        public static int CameraStripeHeightMax = 200;
        public static float PhysicalRepeatHeightmax_mm = 400;
        public static int WebMovementMax = 40;
        public static int WebMovementLimit = 40;

        public static TubeBase.sRegistration RegistrationXY = new TubeBase.sRegistration() { RegX = 0, RegY = 0 };
        public static int HistogramYBestMatch = 0;
        public static double TRegCorr = 0.1;
        public static double KRegCorr = 1;
        public static double CameraDoubleRepeatHeightVar = 0.05;  //[%] Variation between measured inspection heights

        //------- Defect Parametrization

        public static int MaxDefectQueueSize = 1024;
        public static long[] DefectQueue;
        public static int DefectQueueWritePos = 0; //points to the next free buffer entry 
        public static int DefectQueueReadPos = 0; //points to the next unread entry
        public static int DefectsInQueue = 0;

        //-------- O/S
        public static byte I2C_IO = (byte)0;

        public static int RepeatsAfterStart = 10; // (Defect check is not scheduled for the first RepeatsAfterStart bottles) 
        public static long CameraToDefect_mm = 1000; //[mm] = DefectTimingError_mm + CameraToFlange_mm + FlangeToWall_mm
        /// <summary>
        /// Evaluated once at type initialisation: (long)(1000f / 10f) = 100, and any fraction is
        /// cut off. Later changes to CameraToDefect_mm or PhysicalStripeHeight_mm do not update it.
        /// </summary>
        public static long CameraToDefect_stripes = (long)((float)CameraToDefect_mm / PhysicalStripeHeight_mm); //[pixel] //camera stripe = 10mm = Physical stripe height
        public static int DefectSignalDuration_stripes = 2; //[pixel]

        public static int StripeWidth = 1280;          //[pixel]
        public static int SensorHeight = 1024;        //[pixel]

        public static uint FlashDuration = 40; //[us] current setting: default 40us  

        public static int NoOfStripeBuffers = 12;         //No of buffer switches per begin inspect event

        /// <summary>
        /// NoOfStripedBitmapBuffers is a const, so declaring it below this line does not matter.
        /// The array always has 4 slots.
        /// </summary>
        public static ExclusiveNativeBuffer[] StripedBitmapBuffer = new ExclusiveNativeBuffer[NoOfStripedBitmapBuffers];
        public const int NoOfStripedBitmapBuffers = 4;

        public static int OutputRenderMode = 3; //default setting;  

        public static ExclusiveNativeBuffer WhiteBalBuffer;

        /// <summary>
        /// Load user settings
        /// </summary>
        /// <param name="setting"></param>
        public static void LoadUserSettings(Settings setting)
        {
        }

        /// <summary>
        /// Save user settings
        /// </summary>
        /// <param name="setting"></param>
        public static void SaveUserSettings(Settings setting)
        {
            // The settings are persisted through the passed Settings instance; a null argument
            // throws here.
            setting.Save();
        }
    }
} //namespace
