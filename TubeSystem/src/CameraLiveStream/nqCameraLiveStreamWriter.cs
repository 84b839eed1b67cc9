using System;
using System.IO;
using System.Windows.Forms;
using TubeInterop;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using TubeSystem.Objects;
using Microsoft.Win32.SafeHandles;



namespace TubeSystem.CameraLiveStream
{	
    /// <summary>
    /// instructs TubeScan what to do
    /// </summary>
    public enum nqCameraWriterEaVOptions
    {
        /// <summary>
        /// record all frames, sync_led code is not evaluated
        /// </summary>
		cwoEaVRecordNotEavOrUndefinedOrAll, // <0.0.16.2>
        /// <summary>
        /// record all frames with a defined sync led code
        /// </summary>
		cwoEaVRecordWithAnyLedCode,         // <0.0.16.2>
        /// <summary>
        /// record good only
        /// </summary>
		cwoEaVRecordWithGoodLedCodeOnly,    // <0.0.16.2>
        /// <summary>
        /// record bad only
        /// </summary>
		cwoEaVRecordWithBadLedCodeOnly,     // <0.0.16.2>
    }

    /// <summary>
    /// describes where and how the line number is drawn into the recorded stream
    /// </summary>
    public class nqLineNumberDraw
    {
        public bool isEnabled;
        public int xPosition;
        public int yPosition;
        public int digits;
        public int space;

        /// <summary>
        /// Matches the default x position of the sync-LED code, placed after the line number.
        /// </summary>
        public const int DefaultPositionStop = 178;

        protected nqLineNumberDraw()
        {
        }
        public static nqLineNumberDraw CreateEmpty()
        {
            return new nqLineNumberDraw();
        }
        public static nqLineNumberDraw CreateDefault(bool aEnabled)
        {
            return new nqLineNumberDraw(aEnabled, 74, 2, 12, 3);
        }
        public nqLineNumberDraw(bool aIsEnabled, int aX, int aY, int aDigits, int aSpace)
        {
            this.isEnabled = aIsEnabled;
            this.xPosition = aX;
            this.yPosition = aY;
            this.digits = aDigits;
            this.space = aSpace;
        }
    }

    /// <summary>
    /// describes where and how the sync led state is drawn into the recorded stream
    /// </summary>
    public class nqSyncLedStateDraw
    {
        public bool isEnabled;
        public int xPosition;
        public int yPosition;
        public int digits;
        public int space;

        protected internal nqSyncLedStateDraw()
        {
        }
        public static nqSyncLedStateDraw CreateEmpty()
        {
            return new nqSyncLedStateDraw();
        }
        public static nqSyncLedStateDraw CreateDefault(bool aEnabled)
        {
            return new nqSyncLedStateDraw(aEnabled, 178, 2, 2, 3);
        }
        public nqSyncLedStateDraw(bool aIsEnabled, int aX, int aY, int aDigits, int aSpace)
        {
            this.isEnabled = aIsEnabled;
            this.xPosition = aX;
            this.yPosition = aY;
            this.digits = aDigits;
            this.space = aSpace;
        }
    }

    /// <summary>
    /// Writes each camera's stripe to its own file; Start and Stop run on the owning thread while
    /// Record may run on another, so all stream access goes through the lock.
    /// </summary>
    public class nqCameraStreamWriter
	{
		/// <summary>
		/// Four bytes per pixel column of a stripe line.
		/// </summary>
		private const int						OutputStripeBytesPerColumn = 4;
		private const int						SyncLedInitCode = 0;

		private object 							simulationStreamLockObject = new object(); // <0.0.16.7>
		private bool							writeSimulationStream;                     // <0.0.16.7>
		private nqFileStreamWithPtr[]           simulationOutputStreamsWithPtr;
		private int								numberOfStripeCamerasExpected = 0;	// What we hope to get
		private int								stripeWidthPerCamera = 0;

        public bool IsRecordingOn { get { return isRecordingOn; } }  
		private bool							isRecordingOn = false;
            
        public nqLineNumberDraw lineNumberDraw = nqLineNumberDraw.CreateDefault(false);
        public nqSyncLedStateDraw syncLedStateDraw = nqSyncLedStateDraw.CreateDefault(false);
        public nqCameraWriterEaVOptions options;

        public nqCameraStreamWriter()
        {
            //... nothing to do here
        }
		/// <summary>
		/// Calling Start while recording is ignored and returns true without replacing files or
		/// draw settings; one file per expected camera is created under fullPath.
		/// </summary>
		/// <summary>
		/// Without line numbers or sync LED states to draw, none are drawn into the stripes.
		/// </summary>
		public bool Start (int aStripeWidthPerCamera, int aNumberOfStripeCamerasExpected, string	fullPath, nqLineNumberDraw aLineNumberDraw = null, nqSyncLedStateDraw aSyncLedStateDraw = null)
		{
			aLineNumberDraw = aLineNumberDraw ?? nqLineNumberDraw.CreateEmpty();
			aSyncLedStateDraw = aSyncLedStateDraw ?? nqSyncLedStateDraw.CreateEmpty();
			if (! isRecordingOn)
			{
				this.numberOfStripeCamerasExpected = aNumberOfStripeCamerasExpected;
				this.stripeWidthPerCamera = aStripeWidthPerCamera;
                this.lineNumberDraw = aLineNumberDraw;
                this.syncLedStateDraw = aSyncLedStateDraw;
				
				// Initiate and create output files:
				lock (simulationStreamLockObject)// <0.0.16.7> neeed to protect due the WriteFile operation below in the method Record
				{
					simulationOutputStreamsWithPtr = new nqFileStreamWithPtr[aNumberOfStripeCamerasExpected];
				
					for (int i = 0; i < aNumberOfStripeCamerasExpected; i++)
					{
                        String aOutputFile = System.IO.Path.Combine(fullPath, string.Format(nqFile.OutputSimulationStreamFileNamePattern, i));
                        simulationOutputStreamsWithPtr[i] = new nqFileStreamWithPtr(aOutputFile);
					}
					
					// Set only after all files exist, so Record never sees a partially filled
					// array.
					writeSimulationStream = true;// <0.0.16.7> now we are able to write to this stream in the other thread (not object lifetime owning thread)
				}
				isRecordingOn = true;
			}
			return isRecordingOn;
		}  
		/// <summary>
		/// Clearing the flag inside the lock stops any Record call from writing to a disposed
		/// handle.
		/// </summary>
		public bool Stop ()
		{
			if (isRecordingOn)
			{
				// sync threads:
				lock (simulationStreamLockObject)// <0.0.16.7> simulation stream
				{
					writeSimulationStream = false;// <0.0.16.7>
					// Close output files:
					foreach (nqFileStreamWithPtr aItem in simulationOutputStreamsWithPtr) { aItem.Dispose(); }

				}
				isRecordingOn = false;
			}
			return !isRecordingOn;
		}
        /// <summary>
        /// aStripes and the skip array are indexed together and aStripes must not exceed the number
        /// of cameras passed to Start; a zero sync LED code is recorded only with the record-all
        /// option.
        /// </summary>
        public void Record(
            IntPtr[] aStripes, int aCameraStripeHeight_lines, int[] aNumberOfLinesToSkipFromTopDuringCopyStripe,
            long aCurrentLineNumber, int aCurrentSyncLedState, bool syncLedsStateError
            )
        {
            if ( options == nqCameraWriterEaVOptions.cwoEaVRecordNotEavOrUndefinedOrAll
                || aCurrentSyncLedState != SyncLedInitCode && /* <0.0.16.2>*/
                    ( options == nqCameraWriterEaVOptions.cwoEaVRecordWithAnyLedCode
                    || options == nqCameraWriterEaVOptions.cwoEaVRecordWithBadLedCodeOnly && syncLedsStateError 
                    || options == nqCameraWriterEaVOptions.cwoEaVRecordWithGoodLedCodeOnly && !syncLedsStateError )
                   )
            {
                lock (simulationStreamLockObject)// simulation stream
                {
                    if (writeSimulationStream)// <0.0.16.7>
                    {
                        for (int i = 0; i < aStripes.Length; i++)
                        {
                            //update ptr to point to the first line to start writing 
                            IntPtr buffPtr = aStripes[i] +
                                (aNumberOfLinesToSkipFromTopDuringCopyStripe[i]) * stripeWidthPerCamera * OutputStripeBytesPerColumn;
                           
                            // Drawing modifies the caller's buffer in place.
                            if (i == 0)
                            {
                                // Draw line number and sync led code only on the first stripe:
                                if (this.lineNumberDraw != null && this.lineNumberDraw.isEnabled)
                                {
                                    nqFastMemoryDraw.DrawSegmentCode(buffPtr, stripeWidthPerCamera,
                                        this.lineNumberDraw.xPosition, this.lineNumberDraw.yPosition,
                                        aCurrentLineNumber, this.lineNumberDraw.digits, this.lineNumberDraw.space);
                                }

                                if (this.syncLedStateDraw != null && this.syncLedStateDraw.isEnabled)
                                {
                                    nqFastMemoryDraw.DrawSegmentCode(buffPtr, stripeWidthPerCamera,
                                        this.syncLedStateDraw.xPosition, this.syncLedStateDraw.yPosition,
                                        aCurrentSyncLedState, this.syncLedStateDraw.digits, this.syncLedStateDraw.space,
                                        syncLedsStateError ? nqFastMemoryDraw.DrawSlot.spp : nqFastMemoryDraw.DrawSlot.rgb);
                                }
                            }

                            // Bytes written per stripe are height*width*4; e.g. 100 lines of width
                            // 1024 write 409600 bytes. The result of the call is not checked.
                            uint aNumberOfBytesWritten = 0;    // # of byte actually written
                            Kernel32.WriteFile(this.simulationOutputStreamsWithPtr[i].fileHandle, buffPtr,
                                (uint)(aCameraStripeHeight_lines * stripeWidthPerCamera * OutputStripeBytesPerColumn),
                                out aNumberOfBytesWritten, IntPtr.Zero);
                        }
                    }
                }
            }
        }
    }
}
