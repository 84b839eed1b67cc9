using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

using Native;

using TubeInterop;

using AliasTimePeriod = System.Double;
using AliasDistance = System.Double;
using AliasGrade = System.Int32;

namespace TubeSystem
{
    public static partial class nqUtilities
    {
        /// <summary>
        /// Saves the white balance buffer.
        /// </summary>
        /// <param name="aWhiteBalBuffer">The white baloance LUT.</param>
        /// <param name="Globals_pathDebugLog">Globals path debug log.</param>
        /// <param name="whiteBalLUTFilename">The white bal LUT filename.</param>
        public static void SaveWhtBalLUT(ExclusiveNativeBuffer aWhiteBalBuffer, string Globals_pathDebugLog, string whiteBalLUTFilename)
        {
            // Any failure while rendering or saving is reported to the user in a message box, and
            // no exception reaches the caller.
            try
            {
                Bitmap btm = aWhiteBalBuffer.ToBitmap(false);
                btm.Save(Path.Combine(Globals_pathDebugLog, whiteBalLUTFilename), ImageFormat.Bmp);
                btm.Dispose();
            }
            catch
            {
                // The message joins the folder and file with no separator, so it can differ from
                // the path that was actually tried.
                MessageBox.Show("Debug Image " + Globals_pathDebugLog + whiteBalLUTFilename + " could not be generated");
            }
        }
        /// <summary>
        /// Saves the multichannel color buffers.
        /// </summary>
        /// <param name="aBuffer">The buffer.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFormatFileName">The format file name where '{0}' will be replaced by the color channel.</param>
        public static void SaveMultichannelColorBuffers(IExclusiveNativeBufferTuple aBuffer, string aPath, string aFormatFileName)
        {
            // NOTE: This uses the interface polymorphism between the general types to ensure we print all channels,
            // but polymorphic method calls cannot do this themselves, see e.g. https://stackoverflow.com/q/6199949/6022641

            if (aBuffer != null)
            {
                // The GrRGB test must come first. A GrRGB tuple is cast to the RGB tuple further
                // down, so the RGB branch would also catch it, but would skip the gray channel.
                if (aBuffer is ExclusiveNativeBufferGrRGBTuple)
                {
                    nqUtilities.SaveGrRGBBuffers((ExclusiveNativeBufferGrRGBTuple)aBuffer, aPath, aFormatFileName);
                }
                else if (aBuffer is ExclusiveNativeBufferRGBTuple)
                {
                    nqUtilities.SaveRGBBuffers((ExclusiveNativeBufferRGBTuple)aBuffer, aPath, aFormatFileName);
                }
            }
        }
        /// <summary>
        /// Saves the RGB buffers.
        /// </summary>
        /// <param name="aBuffer">The buffer.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFormatFileName">The format file name where '{0}' will be replaced by the color channel.</param>
        public static void SaveRGBBuffers(ExclusiveNativeBufferRGBTuple aBuffer, string aPath, string aFormatFileName)
        {
            // The channel name goes into placeholder {0}, so the format string must contain that
            // placeholder to get three distinct files.
            SaveBuffer(aBuffer.R, aPath, string.Format(aFormatFileName, "Red"));
            SaveBuffer(aBuffer.G, aPath, string.Format(aFormatFileName, "Green"));
            SaveBuffer(aBuffer.B, aPath, string.Format(aFormatFileName, "Blue"));
        }
        /// <summary>
        /// Saves the grayscale and RGB buffers.
        /// </summary>
        /// <param name="aBuffer">The buffer.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFormatFileName">The format file name where '{0}' will be replaced by the channel.</param>
        public static void SaveGrRGBBuffers(ExclusiveNativeBufferGrRGBTuple aBuffer, string aPath, string aFormatFileName)
        {
            SaveBuffer(((ExclusiveNativeBufferRGBTuple)aBuffer).R, aPath, string.Format(aFormatFileName, "Red"));
            SaveBuffer(((ExclusiveNativeBufferRGBTuple)aBuffer).G, aPath, string.Format(aFormatFileName, "Green"));
            SaveBuffer(((ExclusiveNativeBufferRGBTuple)aBuffer).B, aPath, string.Format(aFormatFileName, "Blue"));
            // Gray is saved last, after the three colour channels reached through the RGB view.
            SaveBuffer(aBuffer.Gray, aPath, string.Format(aFormatFileName, "Gray"));
        }
        /// <summary>
        /// Saves RGB channels with an explicit filename for each channel
        /// </summary>
        /// <param name="aBuffer">Triple color buffer object</param>
        /// <param name="aPath">Common path to use with the filenames specified</param>
        /// <param name="aRFileName"></param>
        /// <param name="aGFileName"></param>
        /// <param name="aBFileName"></param>
        public static void SaveRGBBuffers(ExclusiveNativeBufferRGBTuple aBuffer, string aPath,
            string aRFileName, string aGFileName, string aBFileName)
        {
            SaveBuffer(aBuffer.R, aPath, aRFileName);
            SaveBuffer(aBuffer.G, aPath, aGFileName);
            SaveBuffer(aBuffer.B, aPath, aBFileName);
        }
        /// <summary>
        /// Saves the planar PIXEL POINTER buffer, while limiting columns to columnsInUse.
        /// </summary>
        /// <param name="aBuffer">The buffer.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFileName">Name of the file.</param>
        /// <param name="columnsInUse">The columns in use.</param>
        /// <param name="rowsInUse">The rows in use.</param>
        public static void SaveBufferCR
        (
            ExclusiveNativeBuffer aBuffer,
            string aPath,
            string aFileName,
            int columnsInUse,
            int rowsInUse
        )
        {
            if (aBuffer != null)
            {
                // Empty buffers are skipped silently. Nothing is written for zero rows or columns,
                // and a null buffer is also skipped.
                if (aBuffer.RowsInUse > 0 && aBuffer.ColumnsInUse > 0)
                {
                    Bitmap btm = aBuffer.ToBitmapCR(columnsInUse, rowsInUse);
                    btm.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
                    btm.Dispose();
                }
            }
        }
        /// <summary>
        /// Saves the byte buffer.
        /// </summary>
        /// <param name="aBuffer">The buffer.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFileName">Name of the file.</param>
        public static void SaveBuffer(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName, 
            int? fromLine = null, int? toLinePlus1 = null)
        {
            if (aBuffer != null)
            {
                if (aBuffer.RowsInUse > 0 && aBuffer.ColumnsInUse > 0)
                {
                    // fromLine and toLinePlus1 are passed through, with the end line exclusive as
                    // the name says.
                    Bitmap btm = aBuffer.ToBitmap(false, fromLine, toLinePlus1);
                    btm.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
                    btm.Dispose();
                }
            }
        }
        /// <summary>
        /// Creates a string representing the integers.
        /// </summary>
        /// <param name="aSource">A pointer to the first integer.</param>
        /// <param name="firstEntry">The first entry.</param>
        /// <param name="numberOfEntries">The number of entries.</param>
        /// <returns></returns>
        public static StringBuilder CreateInt32Text(IntPtr aSource, int firstEntry, int numberOfEntries)
        {
            // A zero pointer or a non-positive count gives null. The callers below check the same
            // condition first, so they never dereference that null.
            if (aSource != IntPtr.Zero && numberOfEntries > 0)
            {
                StringBuilder contents = new StringBuilder();

                unsafe
                {
                    // Pointer arithmetic on int* steps firstEntry whole ints, not bytes.
                    int* arrayEntry = (int*)aSource + firstEntry;
                    for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                    {
                        int curInt = *arrayEntry;
                        // Indexes are padded to three digits, so 7 prints as "007". Larger indexes
                        // simply print wider.
                        string entryString = string.Format("{0:000}: {1}", i, curInt);
                        contents.AppendLine(entryString);

                        arrayEntry++;
                    }
                }
                return contents;
            }
            return null;
        }

        /// <summary>
        /// Creates a string representing the bytes.
        /// </summary>
        /// <param name="aSource">A pointer to the first byte.</param>
        /// <param name="firstEntry">The first entry.</param>
        /// <param name="numberOfEntries">The number of entries.</param>
        /// <returns></returns>
        public static StringBuilder CreateByteText(IntPtr aSource, int firstEntry, int numberOfEntries)
        {
            if (aSource != IntPtr.Zero && numberOfEntries > 0)
            {
                StringBuilder contents = new StringBuilder();

                unsafe
                {
                    byte* arrayEntry = (byte*)aSource + firstEntry;
                    for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                    {
                        int curByte = *arrayEntry;
                        string entryString = string.Format("{0:000}: {1:000}", i, curByte);
                        contents.AppendLine(entryString);

                        arrayEntry++;
                    }
                }
                return contents;
            }
            return null;
        }
        /// <summary>
        /// Saves the byte array.
        /// </summary>
        /// <param name="aSource">A pointer to the first byte.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFileName">Name of the file.</param>
        /// <param name="firstEntry">The first entry.</param>
        /// <param name="numberOfEntries">The number of entries.</param>
        public static void SaveByteArray(IntPtr aSource, string aPath, string aFileName, 
            int firstEntry, int numberOfEntries)
        {
            if (aSource != IntPtr.Zero && numberOfEntries > 0)
            {
                string path = Path.Combine(aPath, aFileName);

                StringBuilder contents = CreateByteText(aSource, firstEntry, numberOfEntries);
                File.WriteAllText(path, contents.ToString());
            }

        }
        /// <summary>
        /// Saves the int32 array.
        /// </summary>
        /// <param name="aSource">A pointer to the first byte.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFileName">Name of the file.</param>
        /// <param name="firstEntry">The first entry.</param>
        /// <param name="numberOfEntries">The number of entries.</param>
        public static void SaveInt32Array(IntPtr aSource, string aPath, string aFileName, 
            int firstEntry, int numberOfEntries)
        {
            if (aSource != IntPtr.Zero && numberOfEntries > 0)
            {
                string path = Path.Combine(aPath, aFileName);

                StringBuilder contents = CreateInt32Text(aSource, firstEntry, numberOfEntries);
                File.WriteAllText(path, contents.ToString());
            }

        }
        /// <summary>
        /// Saves the int16 array.
        /// </summary>
        /// <param name="aSource">A pointer to the first entry.</param>
        /// <param name="aPath">The path.</param>
        /// <param name="aFileName">Name of the file.</param>
        /// <param name="firstEntry">The first entry.</param>
        /// <param name="numberOfEntries">The number of entries.</param>
        public static unsafe void SaveCharArray(IntPtr aSource, string aPath, string aFileName, 
            int firstEntry, int numberOfEntries)
        {
            if (aSource != IntPtr.Zero && numberOfEntries > 0)
            {
                string path = Path.Combine(aPath, aFileName);

                StringBuilder contents = new StringBuilder();
                // The start offset is counted in 16-bit units, and each entry is read as an
                // unsigned char value.
                short* shortPtr = (short*)aSource;
                char* arrayEntry = (char*)(shortPtr + firstEntry);
                for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                {
                    int curInt = *arrayEntry;
                    string entryString = string.Format("{0:000}: {1:000}", i, curInt);
                    contents.AppendLine(entryString);

                    arrayEntry++;
                }
                File.WriteAllText(path, contents.ToString());
            }

        }

        public static void SaveBufferAsGrayscaleByte(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName)
        {
            // Unlike SaveBuffer, this method has no null or empty check.
            Bitmap btm = aBuffer.AsGrayscaleToBitmap(false);
            btm.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
            btm.Dispose();
        }
        public static void SaveChannels(ExclusiveNativeBuffer aRedBuffer, ExclusiveNativeBuffer aGreenBuffer,
            ExclusiveNativeBuffer aBlueBuffer, int aScaleFactor, string aPath, string aFileName)
        {
            // The whole in-use area of the red buffer is used. The other two buffers are read with
            // the red buffer's extents.
            Bitmap btm = nqUtilities.CreateBitmapFromChannels(
                aRedBuffer.ColumnsInUse, aRedBuffer.RowsInUse, 0,
                aRedBuffer, aGreenBuffer, aBlueBuffer, aScaleFactor
            );
            btm.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
            btm.Dispose();
        }
        public static void SaveLiveAverages(string aPath, int aRegX, int aRegY, ExclusiveNativeBuffer aRedBuffer,
            ExclusiveNativeBuffer aGreenBuffer, ExclusiveNativeBuffer aBlueBuffer, int aScaleFactor)
        {
            // {0} is left in the name so it can be filled with the channel later. The time suffix
            // uses UTC hours, minutes and seconds.
            string LiveFileName =
                "live_{0}_SX" + aRegX.ToString() +
                "_SY" + aRegY.ToString() +
                "_NX" + aRedBuffer.ColumnsInUse.ToString() +
                "_NY" + aRedBuffer.RowsInUse.ToString() +
                "_" + DateTime.UtcNow.ToString("HHmmss") + ".bmp";

            SaveBuffer(aRedBuffer, aPath, string.Format(LiveFileName, "Red"));
            SaveBuffer(aGreenBuffer, aPath, string.Format(LiveFileName, "Green"));
            SaveBuffer(aBlueBuffer, aPath, string.Format(LiveFileName, "Blue"));
            SaveChannels(aRedBuffer, aGreenBuffer, aBlueBuffer, aScaleFactor, aPath,
                string.Format(LiveFileName, "Combined"));
        }
        public static string EmergencySaveImages(int aRepeatCounterTotal, long aProcessedLines, bool aIsFineInspection,
            int aRegX, int aRegY, int aScaleFactor,
            ExclusiveNativeBuffer aReferenceBuffer, ExclusiveNativeBuffer aDefectBuffer, ExclusiveNativeSnapshootBuffer aLiveBuffer,
            ExclusiveNativeBufferRGBTuple aLiveAverageBuffer, ExclusiveNativeBufferRGBTuple aMinRefBuffer, ExclusiveNativeBufferRGBTuple aMaxRefBuffer,
            ExclusiveNativeBuffer aInspectionZonesBuffer, ExclusiveNativeBuffer aCannyFeatureBuffer,
            bool aIsRunCoarseInspection, bool aIsRunFineInspection)
        {
            // The min and max tuples are interleaved channel by channel to match the parameter
            // order of the overload below.
            return EmergencySaveImages(aRepeatCounterTotal, aProcessedLines, aIsFineInspection,
                aRegX, aRegY, aScaleFactor,
                aReferenceBuffer, aDefectBuffer, aLiveBuffer,
                aLiveAverageBuffer.R, aLiveAverageBuffer.G, aLiveAverageBuffer.B,
                aMinRefBuffer.R, aMaxRefBuffer.R,
                aMinRefBuffer.G, aMaxRefBuffer.G,
                aMinRefBuffer.B, aMaxRefBuffer.B,
                aInspectionZonesBuffer, aCannyFeatureBuffer,
                aIsRunCoarseInspection, aIsRunFineInspection);
        }
        public static string EmergencySaveImages(int aRepeatCounterTotal, long aProcessedLines, bool aIsFineInspection,
            int aRegX, int aRegY, int aScaleFactor,
            ExclusiveNativeBuffer aReferenceBuffer, ExclusiveNativeBuffer aDefectBuffer, ExclusiveNativeSnapshootBuffer aLiveBuffer,
            ExclusiveNativeBuffer aLiveAverageRedBuffer, ExclusiveNativeBuffer aLiveAverageGreenBuffer, ExclusiveNativeBuffer aLiveAverageBlueBuffer,
            ExclusiveNativeBuffer aMinRefRedBuffer, ExclusiveNativeBuffer aMaxRefRedBuffer,
            ExclusiveNativeBuffer aMinRefGreenBuffer, ExclusiveNativeBuffer aMaxRefGreenBuffer,
            ExclusiveNativeBuffer aMinRefBlueBuffer, ExclusiveNativeBuffer aMaxRefBlueBuffer,
            ExclusiveNativeBuffer aInspectionZonesBuffer, ExclusiveNativeBuffer aCannyFeatureBuffer,
            bool aIsRunCoarseInspection, bool aIsRunFineInspection)
        {
            DateTime dtNow = DateTime.UtcNow;
            string MachineCurrentTime = dtNow.ToString("yyyyMMdd-HHmmss");
            string EmgAbortID = Path.Combine(nqDirectory.pathDebug, MachineCurrentTime);
            int try_Emg_index = 1;
            // If the timestamp folder already exists, an index is appended to the growing name.
            // Names grow like T, T1, T12 and so on, until an unused one is found.
            while (Directory.Exists(EmgAbortID))
            {
                EmgAbortID = String.Format("{0}{1}", EmgAbortID, try_Emg_index);
                try_Emg_index++;
            }
            string directoryPath = Directory.CreateDirectory(EmgAbortID).FullName;
            // Save reference buffer separately as whole buffer and live buffer as one filed segment
            SaveBuffer(aReferenceBuffer, directoryPath, nqFile.ReferenceFileName);
            // Fine inspection saves the residual in grayscale (Defect image is color and grayscale at different instances).
            if (aIsFineInspection) { SaveBufferAsGrayscaleByte(aDefectBuffer, directoryPath, nqFile.DefectFileName); }
            else { SaveBuffer(aDefectBuffer, directoryPath, nqFile.DefectFileName); }
            SaveBuffer(aLiveBuffer, directoryPath, nqFile.LiveFileName);
            // Save file as filed file segments
            SaveLiveAverages(directoryPath, aRegX, aRegY, aLiveAverageRedBuffer, aLiveAverageGreenBuffer, aLiveAverageBlueBuffer,
                aScaleFactor);
            SaveBuffer(aMinRefRedBuffer, directoryPath, nqFile.MinRedFileName);
            SaveBuffer(aMinRefGreenBuffer, directoryPath, nqFile.MinGreenFileName);
            SaveBuffer(aMinRefBlueBuffer, directoryPath, nqFile.MinBlueFileName);
            SaveBuffer(aMaxRefRedBuffer, directoryPath, nqFile.MaxRedFileName);
            SaveBuffer(aMaxRefGreenBuffer, directoryPath, nqFile.MaxGreenFileName);
            SaveBuffer(aMaxRefBlueBuffer, directoryPath, nqFile.MaxBlueFileName);
            SaveChannels(aMinRefRedBuffer, aMinRefGreenBuffer, aMinRefBlueBuffer, aScaleFactor,
                directoryPath, nqFile.MinCombinedFileName);
            SaveChannels(aMaxRefRedBuffer, aMaxRefGreenBuffer, aMaxRefBlueBuffer, aScaleFactor,
                directoryPath, nqFile.MaxCombinedFileName);
            SaveBuffer(aInspectionZonesBuffer, directoryPath, nqFile.GetInspectionZonesFileName
                (aIsRunCoarseInspection, aIsRunFineInspection));
            // Save Canny output file if High Resolution inspection active.
            if (aCannyFeatureBuffer != null)
            {
                SaveBuffer(aCannyFeatureBuffer, directoryPath, nqFile.HRInspectionFeatureMapFileName);
            }
            // FileMode.Create overwrites any existing Info.txt. The writer is closed only on the
            // normal path, so an exception here leaves the file open.
            StreamWriter fileListStream = new StreamWriter(new FileStream(Path.Combine(directoryPath,
                String.Format("Info.txt")), FileMode.Create));
            fileListStream.WriteLine("Info.txt");
            fileListStream.WriteLine(String.Format("aRepeatCounterTotal={0}", aRepeatCounterTotal));
            fileListStream.WriteLine(String.Format("aLiveBuffer.TopLine={0}", ((ExclusiveNativeBuffer)aLiveBuffer).TopLine));
            fileListStream.WriteLine(String.Format("aLiveBuffer.NextLine={0}", aLiveBuffer.NextLine));
            fileListStream.WriteLine(String.Format("aLiveBuffer.RowsInUse={0}", ((ExclusiveNativeBuffer)aLiveBuffer).RowsInUse));
            fileListStream.WriteLine(String.Format("aLiveBuffer.ColumnsInUse={0}", ((ExclusiveNativeBuffer)aLiveBuffer).ColumnsInUse));
            // The aRegY label has no equals sign, so parsers of this file must allow for it.
            fileListStream.WriteLine(String.Format("aRegX={0}, aRegY{1}", aRegX, aRegY));
            fileListStream.WriteLine(String.Format("aProcessedLines={0}", aProcessedLines));
            fileListStream.Close();
            return directoryPath;
        }

        // Load RAW emergency save image
        public static ExclusiveNativeBuffer FromFile(string aFileName, int aRowWidth)
        {
            Kernel32.OFSTRUCT ofStruct;
            int fileHandle = Kernel32.OpenFile(aFileName, out ofStruct, Kernel32.OpenFileStyle.OF_READ);
            // OpenFile answers HFILE_ERROR (-1) when the file cannot be opened.
            if (fileHandle == -1)
                throw new IOException($"{aFileName} could not be opened.");
            long fileSize;
            if (!Kernel32.GetFileSizeEx(fileHandle, out fileSize))
            {
                Kernel32.CloseHandle(new IntPtr(fileHandle));
                throw new IOException($"The size of {aFileName} could not be read.");
            }
            // The size is cut to int, so files of 2 GiB or more do not load correctly.
            int fileSizeInt = (int)fileSize;

            // Setting to prefered width
            int DestWidth = aRowWidth;
            // * number of Colors
            int NextLineIncrement = DestWidth * 4;
            // Filesize divided by rowbuffer is how many rows there are
            int DestHeight = fileSizeInt / NextLineIncrement;
            ExclusiveNativeBuffer aBuffer = new ExclusiveNativeBuffer(0, DestWidth, DestHeight, false);

            // Data is copied from file, into buffer system
            aBuffer.Lock();
            uint bytesRead;
            bool read = Kernel32.ReadFile(fileHandle, aBuffer.MemoryPtr, (uint)(NextLineIncrement * DestHeight), out bytesRead, IntPtr.Zero);
            aBuffer.Unlock();

            Kernel32.CloseHandle(new IntPtr(fileHandle));
            // A failed or short read gives no buffer.
            if (!read || bytesRead < (uint)(NextLineIncrement * DestHeight))
            {
                aBuffer.Dispose();
                throw new IOException($"{aFileName} could not be read.");
            }

            aBuffer.RowsInUse = aBuffer.Height;
            aBuffer.ColumnsInUse = aBuffer.Width;
            return aBuffer;
        }
        // Load RAW emergency save image as bitmap
        public static Bitmap BitmapFromFile(string aFileName, int aRowsInUse, int aRowWidth)
        {
            using(ExclusiveNativeBuffer aBuffer = nqUtilities.FromFile(aFileName, aRowWidth))
            {
                // This limits the rows to render. It must not exceed the loaded Height.
                aBuffer.RowsInUse = aRowsInUse;
                // The bitmap is created before the buffer is disposed, so the returned image does
                // not depend on it.
                return aBuffer.ToBitmap(false);
            }
        }
    }
}
