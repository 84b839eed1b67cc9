/*
 * Simulates a camera by answering SDK-style calls with status codes, feeding image stripes from a
 * recorded file instead of hardware. InitCamera opens the per-camera file, AllocImageMem creates a
 * read buffer and a stripe buffer, and CaptureVideo switches to live mode. Each WaitForNextImage
 * then reads one stripe into the read buffer, copies it into the stripe buffer, hands out that
 * buffer's pointer and leaves it locked until UnlockSeqBuf. When the file is exhausted, reading
 * wraps to its start. SimulateMissingTriggers and SimulateXOffset may run on another thread and
 * share ReadToBufferLock with the read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TubeInterop;

namespace TubeHardware
{
    public class nqEyeSimulation
    {
        /// <summary>
        /// Status codes returned by the calls. IS_GET_LIVE is not a status but a request value that
        /// CaptureVideo compares its argument against.
        /// </summary>
        private const int IS_SUCCESS = 0;
        private const int IS_TIMED_OUT = 122;
        private const int IS_GET_LIVE = 0x8000;

        /// <summary>
        /// Camera handle. InitCamera subtracts one from it to form the file index, and
        /// GetCameraInfo pads it into the serial number.
        /// </summary>
        private int m_hCam = 0;
        protected internal nqEye.CameraModes mCameraMode;
        private bool mIsOpen = false;
        private bool mIsLiveVideo = false;
        private Stopwatch myStopWatch = new Stopwatch();
        private int mCurrentImageID = 0;
        private uEye.IS_RECT mStripeAOI = new uEye.IS_RECT();
        private Native.ExclusiveNativeBuffer mStripeBuffer = null;
        private Native.ExclusiveNativeBuffer mReadBuffer = null;

        private FileStream mFileStream = null;
        private Microsoft.Win32.SafeHandles.SafeFileHandle mSafeFileHandle = null;
        /// <summary>
        /// These are fixed at construction: the per-image delay, the buffer count for each mode,
        /// the stripe height in lines, the line width used for byte counts, and the format pattern
        /// for the input file name.
        /// </summary>
        private int mInputSimulationDelayMS;
        private int mNoOfStripeBuffers;
        private int mNumberOfCameraDriverImageBuffersForTraversingCamera;
        private int mCameraStripeHeight_lines;
        private int mStripeWidthPerCamera;
        private string mInputSimulationStreamFileNamePattern;

        public bool IsOpen()
        {
            return mIsOpen;
        }
        /// <summary>
        /// Keeps the missing-trigger count and the X offset from changing while ReadToBuffer is
        /// filling a stripe.
        /// </summary>
        private object ReadToBufferLock = new object();
        public nqEyeSimulation(nqEye.CameraModes aCameraMode, int hCam, int aInputSimulationDelayMS, int aNoOfStripeBuffers, int aNumberOfCameraDriverImageBuffersForTraversingCamera, int aCameraStripeHeight_lines, int aStripeWidthPerCamera, string aInputSimulationStreamFileNamePattern)
        {
            mCameraMode = aCameraMode;
            m_hCam = (hCam);
            mInputSimulationDelayMS = aInputSimulationDelayMS;
            mNoOfStripeBuffers = aNoOfStripeBuffers;
            mNumberOfCameraDriverImageBuffersForTraversingCamera = aNumberOfCameraDriverImageBuffersForTraversingCamera;
            mCameraStripeHeight_lines = aCameraStripeHeight_lines;
            mStripeWidthPerCamera = aStripeWidthPerCamera;
            mInputSimulationStreamFileNamePattern = aInputSimulationStreamFileNamePattern;
        }

        #region ICameraSDK
        public int InitCamera()
        {
            // With a blank pattern no stream is opened and mIsOpen stays false, yet the call still
            // returns success.
            if (!string.IsNullOrWhiteSpace(mInputSimulationStreamFileNamePattern))
            {
                // The pattern's {0} receives the handle minus one, so handle 1 opens file index 0.
                // The file is opened read-only with read sharing, and its raw handle is then used
                // for direct ReadFile calls.
                mFileStream = new System.IO.FileStream(string.Format(mInputSimulationStreamFileNamePattern, m_hCam - 1), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                mSafeFileHandle = mFileStream.SafeFileHandle;
                mIsOpen = true;

                //Camera outputs frame SOF pulse, but no live video
                //We need to discard the data up to the first live video
                //data lines.
                deprecated_SkipLines(_skipped_lines);
            }

            myStopWatch.Restart();

            return IS_SUCCESS;
        }

        public int ExitCamera()
        {
            mIsOpen = false;
            return IS_SUCCESS;
        }

        public int ForceTrigger()
        {
            //Not implemented in data simulation (eg. do nothing).
            return 0;
        }
        public static string GetDLLVersion()
        {
            return string.Format("Brilato Systems Simulator Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Called with IS_GET_LIVE, it only reports the live state as 1 or 0. Any other argument
        /// starts live mode, which WaitForNextImage checks to choose between delivering a stripe
        /// and timing out.
        /// </summary>
        public int CaptureVideo(int wait)
        {
            if (wait == IS_GET_LIVE)
            {
                if (mIsLiveVideo)
                    return 1;
                else
                    return 0;
            }
            else
            {
                mIsLiveVideo = true;
                return IS_SUCCESS;
            }
        }

        public int StopLiveVideo(int mode)
        {
            mIsLiveVideo = false;
            return IS_SUCCESS;
        }

        /// <summary>
        /// Behaves the same as StopLiveVideo: nothing is captured, live mode simply ends, and later
        /// waits time out.
        /// </summary>
        public int FreezeVideo(int wait)
        {
            mIsLiveVideo = false;
            return IS_SUCCESS;
        }

        /// <summary>
        /// Only the rectangle is kept; the mode and size arguments are ignored. The stored width
        /// feeds the line-skip and older read helpers, not ReadToBuffer.
        /// </summary>
        public int AOI(uint nMode, IntPtr pParam, uint SizeOfParam)
        {
            mStripeAOI = (uEye.IS_RECT)Marshal.PtrToStructure(pParam, typeof(uEye.IS_RECT));
            return IS_SUCCESS;
        }

        public int ClearSequence()
        {
            return IS_SUCCESS;
        }

        /// <summary>
        /// Counts outstanding allocations, so the two shared buffers are created once and freed
        /// only when the last allocation is released.
        /// </summary>
        protected int StripeBufferAllocation = 0;
        public int AllocImageMem(int width, int height, int bits, ref System.IntPtr ppcImg, ref int pid)
        {
            // Only the first allocation creates the buffers, sized from that call's width and
            // height; later calls just increment the count. Neither ppcImg nor pid is written
            // here, so callers get their pointer from WaitForNextImage instead.
            if (StripeBufferAllocation == (int)0)
            {
                mStripeBuffer = new Native.ExclusiveNativeBuffer(-1, width, height, false);
                mReadBuffer = new Native.ExclusiveNativeBuffer(-1, width, height, false);
            }

            ++StripeBufferAllocation;

            return IS_SUCCESS;
        }

        public int Renumerate(int mode)
        {
            return IS_SUCCESS;
        }
        public int FreeImageMem(IntPtr pImgMem, int id)
        {
            // A free with the count already at zero is ignored, so extra frees cannot push the
            // count below zero.
            if (StripeBufferAllocation > (int)0)
            {
                --StripeBufferAllocation;

                if (StripeBufferAllocation == (int)0)
                {
                    if (mStripeBuffer != null)
                    {
                        mStripeBuffer.Dispose();
                        mStripeBuffer = null;
                    }
                    if (mReadBuffer != null)
                    {
                        mReadBuffer.Dispose();
                        mReadBuffer = null;
                    }
                }
            }
            return IS_SUCCESS;
        }

        public int SetImageMem(IntPtr pImgMem, int id)
        {
            return IS_SUCCESS;
        }
        public int AddToSequence(IntPtr pMem, int nId)
        {
            return IS_SUCCESS;
        }

        /// <summary>
        /// Both modes report the same name and a height of 1024, and the width is the configured
        /// stripe width per camera. Any other mode leaves the name empty and the height zero.
        /// </summary>
        public int GetSensorInfo(nqEye.CameraModes cameraMode, ref uEye.SENSORINFO sensorInfo)
        {
            string sensorName = "";
            int imageHeight = 0;
            switch (cameraMode)
            {
                case nqEye.CameraModes.Stripe:
                    sensorName = "UI124xLE-C";
                    imageHeight = 1024;
                    break;
                case nqEye.CameraModes.Traversing:
                    sensorName = "UI124xLE-C";
                    imageHeight = 1024;
                    break;
            }
            sensorInfo.SensorID = 1;
            sensorInfo.strSensorName = sensorName;
            sensorInfo.nMaxWidth = mStripeWidthPerCamera;
            sensorInfo.nMaxHeight = imageHeight;
            return IS_SUCCESS;

        }

        public int GetCameraInfo(ref uEye.CAMINFO pCameraInfo)
        {
            pCameraInfo.Date = "01.01.2014";
            pCameraInfo.id = "CISimulator";
            string serNo = null;
            switch (mCameraMode)
            {
                case nqEye.CameraModes.Stripe:
                    // The serial number is a mode prefix followed by the handle padded to eight
                    // digits: handle 5 in stripe mode gives SC00000005. Any other mode leaves
                    // SerNo null.
                    serNo = string.Format("SC{0}", m_hCam.ToString().PadLeft(8, '0'));
                    break;
                case nqEye.CameraModes.Traversing:
                    serNo = string.Format("TC{0}", m_hCam.ToString().PadLeft(8, '0'));
                    break;
            }

            pCameraInfo.SerNo = serNo;
            pCameraInfo.Version = "Brilato Camera Simulator";
            return IS_SUCCESS;
        }

        public int ExitImageQueue()
        {
            mCurrentImageID = 0;
            return IS_SUCCESS;
        }

        /// <summary>
        /// Releases the stripe buffer that WaitForNextImage left locked, and the read buffer if it
        /// is still held; the arguments are ignored. Both buffers must exist, so this call has to
        /// follow AllocImageMem.
        /// </summary>
        public int UnlockSeqBuf(int nNum, IntPtr pcMem)
        {
            if (mStripeBuffer.IsLocked)
            {
                mStripeBuffer.Unlock();
            }
            if (mReadBuffer.IsLocked)
            {
                mReadBuffer.Unlock();
            }
            return IS_SUCCESS;
        }

        public int InitImageQueue(int Mode)
        {
            // Restarts the ID rotation, so the next WaitForNextImage returns ID 1.
            mCurrentImageID = 0;
            return IS_SUCCESS;
        }

        public int SetShutterMode(uint shutterMode)
        {
            _shutterMode = shutterMode;
            return IS_SUCCESS;
        }
        public int SetE2VSensorCompensation(bool isCompensationActive)
        {
            _ev2SensorCompensationActive = isCompensationActive;
            return IS_SUCCESS;
        }
        public int GetShutterMode(out uint shutterMode)
        {
            shutterMode = _shutterMode;
            return IS_SUCCESS;
        }
        protected uint _shutterMode = 2u;
        protected bool _ev2SensorCompensationActive = false;

        #region Simulation
        private int mEncoderOffset = 0;
        private ulong totalLinesRead = 0;

        /// <summary>
        /// Lines subtracted from every stripe read: each stripe is stripe height minus this offset.
        /// </summary>
        public int EncoderOffset
        {
            get { return mEncoderOffset; }
            set { mEncoderOffset = value; }
        }

        /// <summary>
        /// Running total of all lines ReadToBuffer has delivered, including the extra reads for
        /// simulated missing triggers. GetImageInfo reports it as the device timestamp.
        /// </summary>
        public ulong TotalLinesRead
        {
            get { return totalLinesRead; }
        }

        public int WaitForNextImage(uint timeout, ref System.IntPtr ppcImg, ref int pid)
        {
            //Camera did not have trigger, timeout if not streaming right now..
            if (mIsLiveVideo)
            {
                System.Threading.Thread.Sleep(mInputSimulationDelayMS);
                // The stripe buffer is locked before the read fills it and stays locked after
                // return, until the caller releases it with UnlockSeqBuf.
                mStripeBuffer.Lock();
                ppcImg = mStripeBuffer.MemoryPtr;

                totalLinesRead += ReadToBuffer();

                int numImageBufs = 0;

                // The returned ID is one above the current slot, and the slot then advances modulo
                // the mode's buffer count. With 3 buffers the IDs run 1, 2, 3, 1 and so on. That
                // count must be nonzero for the modulo.
                pid = mCurrentImageID + 1;

                switch (mCameraMode)
                {
                    case nqEye.CameraModes.Stripe:
                        numImageBufs = mNoOfStripeBuffers;
                        break;
                    case nqEye.CameraModes.Traversing:
                        numImageBufs = mNumberOfCameraDriverImageBuffersForTraversingCamera;
                        break;
                }

                mCurrentImageID = ((mCurrentImageID + 1) % numImageBufs);
                return IS_SUCCESS;
            }
            else
            {
                // Outside live mode the call blocks for the whole timeout, then reports
                // IS_TIMED_OUT with a null pointer and ID 0.
                System.Threading.Thread.Sleep((int)timeout);
                mStripeBuffer.Lock();
                ppcImg = System.IntPtr.Zero;
                mStripeBuffer.Unlock();
                pid = 0;
                return IS_TIMED_OUT;
            }
        }

        public int GetImageInfo(int nImageBufferID, ref uEye.UEYEIMAGEINFO pImageInfo, int nImageInfoSize)
        {
            // The buffer ID is ignored. The timestamp is the running line count, so consecutive
            // images differ by the number of lines each read delivered, not by elapsed time.
            pImageInfo.u64TimestampDevice = (UInt64)this.totalLinesRead;
            return IS_SUCCESS;
        }

        private volatile int missigTriggersToSimulate = 0;
        public void SimulateMissingTriggers(int aCount)
        {
            // Requests add up under the lock, and ReadToBuffer consumes and resets them on its
            // next call.
            if (aCount < 0)
            {
                throw new ArgumentException("Value must be positive", "aCount");
            }

            lock (ReadToBufferLock)
            {
                missigTriggersToSimulate += (int)(aCount);
            }
        }

        private volatile int mSimulationXOffset;
        public void SimulateXOffset(int aSimulationXOffset)
        {
            // The new offset takes effect at the next stripe copy; zero selects a plain copy.
            lock (ReadToBufferLock)
            {
                mSimulationXOffset = aSimulationXOffset;
            }
        }

        private const int _skipped_lines = 1;
        /// <summary>
        /// Reads one stripe, plus one more per pending missing trigger, from the file into the read
        /// buffer. It then copies the result into the stripe buffer and returns the number of lines
        /// read.
        /// </summary>
        private ulong ReadToBuffer()
        {
            long linesRead = 0;

            try
            {
                // The finally block unlocks the read buffer even when the line-count check below
                // throws.
                mReadBuffer.Lock();

                //No readbuffer copy operation is allowed to be "partially read."
                lock (ReadToBufferLock)
                {
                    // Snapshot of the pending count for the check after the loop, because the loop
                    // counts the field itself down.
                    int missingTriggers_t = missigTriggersToSimulate;

                    //do-while:
                    //The read is repeated once for every simulated missing trigger.
                    //Each repetition overwrites the buffer, so only the last stripe remains.
                    do
                    {
                        var readtarget = mReadBuffer.MemoryPtr;

                        // Bytes per stripe are lines times width times 4. Example: height 10,
                        // offset 2 and width 100 give 8 × 100 × 4 = 3200 bytes, and reading all of
                        // them counts (3200 / 100) >> 2 = 8 lines.
                        uint bytesToRead = (uint)((mCameraStripeHeight_lines - mEncoderOffset) * mStripeWidthPerCamera * 4);

                        uint bytesRead;
                        TubeInterop.Kernel32.ReadFile(mSafeFileHandle, readtarget, bytesToRead, out bytesRead, IntPtr.Zero);

                        //Algoritmed from bytes to times 4 instead of mReadBuffer.Height 100% assures no buffer overflow.
                        linesRead += (bytesRead / mStripeWidthPerCamera) >> 2;

                        // A short read means the file has ended. The pointer is rewound to the
                        // start, and the rest of the stripe is read in after the bytes already
                        // placed. Example: with 2000 bytes left, 5 lines come from the tail and 3
                        // from the start, 8 in total. The two counts sum exactly only when the
                        // break falls on a line boundary.
                        if (bytesRead < bytesToRead)
                        {
                            readtarget += (int)bytesRead;
                            long position;
                            TubeInterop.Kernel32.SetFilePointerEx(mSafeFileHandle, 0, out position, TubeInterop.Kernel32.MoveMethod.FILE_BEGIN);

                            bytesToRead -= bytesRead;
                            TubeInterop.Kernel32.ReadFile(mSafeFileHandle, readtarget, bytesToRead, out bytesRead, IntPtr.Zero);

                            //Algoritmed from bytes to times 4 instead of mReadBuffer.Height 100% assures no buffer overflow.
                            linesRead += (bytesRead / mStripeWidthPerCamera) >> 2;
                        }

                        // Counting the shared field down ends the loop after the snapshot count
                        // plus one passes: a count of 2 gives three reads.
                        --missigTriggersToSimulate;

                    } while (missigTriggersToSimulate >= 0);

                    // The field ends the loop at -1. Resetting it to zero makes the next call read
                    // a single stripe unless more triggers are queued.
                    missigTriggersToSimulate = 0;

                    // Every pass must yield a full stripe. With 2 missing triggers and 8-line
                    // stripes exactly 24 lines are required; any other total throws, with every
                    // term in the message.
                    if (linesRead != ((mCameraStripeHeight_lines - mEncoderOffset) * (1 + missingTriggers_t)))
                    {
                        throw new InvalidOperationException(string.Format("linesRead[{0}] != ((mCameraStripeHeight_lines[{1}] - mEncoderOffset[{2}])[{3}]*(1+mt[{4}]))[{5}]", linesRead, mCameraStripeHeight_lines, mEncoderOffset, (mCameraStripeHeight_lines - mEncoderOffset), missingTriggers_t, ((mCameraStripeHeight_lines - mEncoderOffset) * (1 + missingTriggers_t))));
                    }
                }
            }
            finally
            {
                mReadBuffer.TryUnlock();
            }

            // The copy runs after ReadToBufferLock is released. A nonzero X offset is passed to
            // CopyContentWithOffset instead of the plain copy.
            if (mSimulationXOffset == 0)
            {
                mStripeBuffer.CopyContent(mReadBuffer);
            }
            else
            {
                mStripeBuffer.CopyContentWithOffset(mReadBuffer, (int)mSimulationXOffset);
            }

            return (ulong)linesRead;
        }

        /// <summary>
        /// Older read path: reads _readLines lines straight into the stripe buffer using the AOI
        /// width, then skips lines in the file.
        /// </summary>
        private void deprecated_ReadToBuffer()
        {
            deprecated_ReadLines(_readLines);
            deprecated_SkipLines(2);
        }

        private static int _readLines = 44;

        private void deprecated_ReadLines(int aLines)
        {
            var targetBufferAddress = mStripeBuffer.MemoryPtr;

            deprecated_ReadLinesFromFileToBuffer(targetBufferAddress, aLines);
        }

        private void deprecated_SkipLines(int aLines)
        {
            deprecated_SkipLinesFromFile(2);
        }

        private void deprecated_ReadLinesFromFileToBuffer(IntPtr addr, int aLines)
        {
            // Line size here comes from the AOI width, not the configured stripe width. A short
            // read rewinds to the file start and fills the remainder, the same wrap as
            // ReadToBuffer.
            uint bytesToRead = (uint)(mStripeAOI.s32Width * aLines * 4);

            //For simplicity the mFileStream is (used) immutable in this class. No setPosition or setLength needed.
            uint bytesRead;
            TubeInterop.Kernel32.ReadFile(mSafeFileHandle, addr, bytesToRead, out bytesRead, IntPtr.Zero);

            if (bytesToRead > bytesRead)
            {
                var missingBytes = bytesToRead - bytesRead;

                //If the file is not enough (but also not empty) we will likely get that reading again.
                addr = addr + (int)bytesRead;
                long position;
                TubeInterop.Kernel32.SetFilePointerEx(mSafeFileHandle, 0, out position, TubeInterop.Kernel32.MoveMethod.FILE_BEGIN);
                TubeInterop.Kernel32.ReadFile(mSafeFileHandle, addr, missingBytes, out bytesRead, IntPtr.Zero);
            }
        }
        private void deprecated_SkipLinesFromFile(int aLines)
        {
            //For simplicity the mFileStream is (used) immutable in this class. No setPosition or setLength needed.
            long bytesToSkip = (uint)(mStripeAOI.s32Width * aLines * 4);
            long current;
            // The pointer moves forward from its current place, and current receives the new
            // absolute position. When that position is smaller than the skip length, the pointer
            // is set to the difference, counted from the file start.
            TubeInterop.Kernel32.SetFilePointerEx(mSafeFileHandle, bytesToSkip, out current, TubeInterop.Kernel32.MoveMethod.FILE_CURRENT);

            if (bytesToSkip > current)
            {
                var missingBytes = bytesToSkip - current;

                long backTo;
                TubeInterop.Kernel32.SetFilePointerEx(mSafeFileHandle, missingBytes, out backTo, TubeInterop.Kernel32.MoveMethod.FILE_BEGIN);
            }
        }

        /// <summary>
        /// Fills the buffer with one 32-bit value, treating its memory as width × height UInt32
        /// entries.
        /// </summary>
        private unsafe void CleanBuffer(Native.ExclusiveNativeBuffer aBuffer, UInt32 aARGB32Value)
        {
            var address = aBuffer.MemoryPtr;
            UInt32* pixels = (UInt32*)address.ToPointer();
            for (int i = 0; i < aBuffer.Width * aBuffer.Height; i++)
            {
                pixels[i] = aARGB32Value;
            }
        }
        #endregion Simulation
        #endregion
    }
}
