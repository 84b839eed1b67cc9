using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Linq;
using System.IO;

using AuxiliaryFunctions.Convert;
using static AuxiliaryFunctions.Convert.Color;

namespace TubeCalibration {
    public static class nqCalibrationCode {

        public enum SaturationTypes {
            NotSaturated = 0,
            AlmostSaturated = 1,
            Saturated = 2
        }

        /// <summary>
        /// Scans every pixel as 32-bit ARGB and recolours it in place, so the caller's image is
        /// changed. A pure red or pure orange pixel is ARGB in the same way as any other pixel, so
        /// a second pass over the same image reports it as saturated.
        /// </summary>
        public static SaturationTypes  fucking_GetSaturationType (IntPtr imageData, int width, int height, byte maxUnsaturatedValue) {
            SaturationTypes retVal = SaturationTypes.NotSaturated;

            unsafe {
                uint* fImageData = (uint*)imageData.ToPointer();
                uint* pImageData = fImageData;

                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++) {
                        //extract from UInt array
                        byte fA, fR, fG, fB;
                        FromUIntToArgb(*pImageData, out fA, out fR, out fG, out fB);
                        //test and set for saturation
                        if (fR == byte.MaxValue || fG == byte.MaxValue || fB == byte.MaxValue) {
                            // Saturated outranks AlmostSaturated. A later near-saturated pixel
                            // must never downgrade the result, which is why line 43 checks first.
                            retVal = SaturationTypes.Saturated;
                            *pImageData = 0xffff0000; //this pixel is saturated - set it to red
                        } else //test and set for near saturation
                          if (fR > maxUnsaturatedValue || fG > maxUnsaturatedValue || fB > maxUnsaturatedValue) {
                            if (retVal != SaturationTypes.Saturated) {
                                retVal = SaturationTypes.AlmostSaturated;
                            }
                            *pImageData = 0xffff8000; //this pixel is almost saturated - set it to orange
                        }

                        //advance to next pixel
                        pImageData++;
                    }
            }

            return retVal;
        }


        /// <summary>
        /// Same classification and in-place recolouring as fucking_GetSaturationType, but the
        /// channels are unpacked inline. A channel at exactly 255 counts as saturated. A channel
        /// above maxUnsaturatedValue but below 255 counts as almost saturated. With
        /// maxUnsaturatedValue = 254, nothing can be almost saturated.
        /// </summary>
        public static unsafe SaturationTypes DetectAndWritePixelsSaturation(IntPtr inOutImageData, int width, int height, byte maxUnsaturatedValue)
        {
            //pretty much same as fucking_GetSaturationType, but faster
            bool anySaturation = false;
            // Two flags are kept so that the precedence is decided once after the loop, instead of
            // being re-checked for every pixel.
            bool anyAlmostSaturation = false;

            // Widened once so that the comparisons below are uint against uint.
            uint uiMaxUnsaturatedValue = maxUnsaturatedValue;

            uint* pImageData = (uint*)inOutImageData.ToPointer();
            unsafe
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        //cache pixel value - cannot pass ref in pointer context
                        uint pixValue = *pImageData;

                        //extract from UInt value (assume we are working with aRGB pixel values)
                        uint fR = (pixValue & 0x00FF0000) >> 16;
                        uint fG = (pixValue & 0x0000FF00) >> 8;
                        uint fB = (pixValue & 0x000000FF);

                        //there is definitely a room for more optimization, but I think it's not needed
                        if (fR == byte.MaxValue || fG == byte.MaxValue || fB == byte.MaxValue)
                        {
                            anySaturation = true;
                            *pImageData = 0xffff0000; //this pixel is saturated - set it to red
                        }
                        else if (fR > uiMaxUnsaturatedValue || fG > uiMaxUnsaturatedValue || fB > uiMaxUnsaturatedValue)
                        {
                            anyAlmostSaturation = true;
                            *pImageData = 0xffff8000; //this pixel is almost saturated - set it to orange
                        }

                        //advance to next pixel
                        pImageData++;
                    }
            }

            // Saturated wins over AlmostSaturated, even if both kinds of pixel are present.
            SaturationTypes retVal = SaturationTypes.NotSaturated;
            if (anySaturation)
            {
                retVal = SaturationTypes.Saturated;
            } else if (anyAlmostSaturation) {
                retVal = SaturationTypes.AlmostSaturated;
            }

            return retVal;
        }


        public static unsafe void GetGradient (int gradientAndDistanceLineRadiusY, int gradientAndDistanceLineLength, int gradientAndDistanceLineRadiusX, int gradientAndDistanceLineWidth, IntPtr imageData, int width, int height, int x, int yOffset, bool blackToWhite, out double maxGradient, out double maxGradientPositionY) {
            // Integer division happens first, and the cast truncates; -0.5 and +0.5 cancel.
            // Example: height 480 and yOffset 3 give y = 240 + 3 = 243.
            int y = (int)((height / 2) - 0.5 + yOffset + 0.5);
            double minVal = 255, maxVal = 0;
            double[] grayscales = new double[gradientAndDistanceLineLength];
            // One fewer than the samples: each gradient is the step between two neighbouring rows.
            double[] gradients = new double[gradientAndDistanceLineLength - 1];
            double maxGradientValue = 0;
            //fill the grayscales
            uint* fImageData = (uint*)imageData.ToPointer();
            // The profile runs down the image, starting radiusY rows above y, at column x. The
            // caller must keep rows y-radiusY .. y-radiusY+length-1 and columns x-radiusX ..
            // x+radiusX inside the image; nothing here checks the bounds.
            uint* pImageData = fImageData + (y - gradientAndDistanceLineRadiusY) * width + x;
            for (int gradientLine = 0; gradientLine < gradientAndDistanceLineLength; gradientLine++) {
                double toAdd = 0;
                for (int i = -gradientAndDistanceLineRadiusX; i <= gradientAndDistanceLineRadiusX; i++) {
                    toAdd += FromUIntToGrayscale(pImageData[i]);
                }
                // The divisor is taken as given and is not derived from radiusX. It gives the mean
                // only when gradientAndDistanceLineWidth equals 2*radiusX+1. Example: radiusX 2
                // averages 5 pixels, so the width must be 5.
                grayscales[gradientLine] = toAdd / gradientAndDistanceLineWidth;
                minVal = Math.Min(minVal, grayscales[gradientLine]);
                maxVal = Math.Max(maxVal, grayscales[gradientLine]);
                pImageData += width;
            }
            //fill the gradients
            if (blackToWhite) {
                for (int i = 0; i < gradientAndDistanceLineLength - 1; i++) {
                    gradients[i] = Math.Max(grayscales[i + 1] - grayscales[i], 0);
                }
            } else {
                for (int i = 0; i < gradientAndDistanceLineLength - 1; i++) {
                    gradients[i] = Math.Min(grayscales[i + 1] - grayscales[i], 0);
                }
            }

            //max or min (isn't it the same ?)
            for (int i = 0; i < gradientAndDistanceLineLength - 2; i++) {
                // The sum of two consecutive steps spans three samples, so an edge that is spread
                // over two rows still counts fully.
                double newGradientToCompare = gradients[i] + gradients[i + 1];
                if (blackToWhite) {
                    maxGradientValue = Math.Max(maxGradientValue, newGradientToCompare);
                } else {
                    maxGradientValue = Math.Min(maxGradientValue, newGradientToCompare);
                }
            }

            // The steepness is normalised by the contrast of the profile. A flat profile makes
            // maxVal - minVal zero, so the double result becomes NaN or infinity.
            maxGradient = maxGradientValue / (maxVal - minVal);

            //find the intersect of the average grayscale with the max gradient
            double averageGrayscale = (maxVal + minVal) / 2;
            double delta = double.MaxValue;
            int intersectDown = 1;
            // The search starts at 1 and stops at length-2, so the neighbour chosen below (±1)
            // always stays inside grayscales.
            for (int i = 1; i < gradientAndDistanceLineLength - 1; i++) {
                double toCompare = Math.Abs(grayscales[i] - averageGrayscale);
                if (toCompare < delta) {
                    delta = toCompare;
                    intersectDown = i;
                }
            }

            int intersectUp;
            // The neighbour is chosen on the other side of the midpoint, given the edge direction,
            // so that the two samples bracket the crossing.
            if (blackToWhite) {
                if (grayscales[intersectDown] - averageGrayscale >= 0) {
                    intersectUp = intersectDown - 1;
                } else {
                    intersectUp = intersectDown + 1;
                }
            } else {
                if (grayscales[intersectDown] - averageGrayscale >= 0) {
                    intersectUp = intersectDown + 1;
                } else {
                    intersectUp = intersectDown - 1;
                }
            }
            //store in the global maxGradientPositionY
            double fraction = ((averageGrayscale - grayscales[intersectDown]) / (grayscales[intersectUp] - grayscales[intersectDown]));
            maxGradientPositionY = (1 - fraction) * intersectDown + fraction * intersectUp;
            // Converts the index into an offset relative to y, the centre of the sampled line. The
            // +0.5 moves the value to pixel-centre coordinates.
            maxGradientPositionY = maxGradientPositionY + (0.5 - gradientAndDistanceLineRadiusY);
        }

        //--------------------------------------------------------------------
        // function getBitmapWithEffect
        //--------------------------------------------------------------------
        /// <summary>
        /// Returns a BitmapSource once an effect has been applied on a BitmapSource
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="effect">The effect.</param>
        public static BitmapSource GetBitmapWithEffect(BitmapSource source, Effect effect) {
            // The Image is never shown. Arrange gives it a layout size, so that Render draws
            // something.
            var image = new Image();
            image.CacheMode = new BitmapCache();
            image.Effect = effect;
            image.Source = source;
            // Arrange uses Width/Height, which are device-independent units. The target uses
            // PixelWidth/PixelHeight. The two match only at 96 DPI.
            image.Arrange(new System.Windows.Rect(0, 0, source.Width, source.Height));
            RenderTargetBitmap target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Default);
            target.Render(image);
            // Frozen so that the result can be used from other threads.
            target.Freeze();
            return target;
        }

        /// <summary>
        /// Writes an uncompressed BMP. FileMode.Create overwrites an existing file.
        /// </summary>
        public static void SaveBitmapSource(BitmapSource source, string destination) {
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            FileStream fs = new FileStream(destination, FileMode.Create, FileAccess.Write);
            encoder.Save(fs);
            fs.Close();
        }


        /// <summary>
        /// Adds one ARGB frame into separate per-channel sums, indexed [x, y]. A uint channel holds
        /// about 16.8 million frames of 255 before it wraps.
        /// </summary>
        public static unsafe void fucking_ImageAdd(uint[,] redSumImage, uint[,] greenSumImage, uint[,] blueSumImage, IntPtr sourceImageData, int width, int height)
        {
            uint* fSourceImageData = (uint*)sourceImageData.ToPointer();
            uint* pSourceImageData = fSourceImageData;

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    byte fA, fR, fG, fB;
                    FromUIntToArgb(*pSourceImageData++, out fA, out fR, out fG, out fB);
                    redSumImage[x, y] += fR;
                    greenSumImage[x, y] += fG;
                    blueSumImage[x, y] += fB;
                }
        }

        public static unsafe void better_ImageAdd(uint[,] redSumImage, uint[,] greenSumImage, uint[,] blueSumImage, IntPtr sourceImageData, int width, int height)
        {
            uint* fSourceImageData = (uint*)sourceImageData.ToPointer();
            uint* pSourceImageData = fSourceImageData;

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    //this should be faster than passing according variables by ref and calculating
                    //directly in sum-image later on

                    //cache current pixel value
                    uint currentPixVal = (*pSourceImageData++);

                    //extract pixel channels' values
                    uint fR = (currentPixVal & 0x00_FF_00_00) >> 16;
                    uint fG = (currentPixVal & 0x00_00_FF_00) >> 8;
                    uint fB = (currentPixVal & 0x00_00_00_FF);

                    //write values to individual summation image channels
                    redSumImage[x, y] += fR;
                    greenSumImage[x, y] += fG;
                    blueSumImage[x, y] += fB;
                }
        }

        /// <summary>
        /// Packs R, G and B of each pixel into 16-bit fields of one ulong: R in bits 32-47, G in
        /// 16-31, B in 0-15. Each field holds 65535 / 255 = 257 frames of full white; more frames
        /// carry into the next channel. The image is read two pixels per ulong, so width must be
        /// even. Unlike the uint versions, sumImage is indexed [y, x].
        /// </summary>
        public static unsafe void much_faster_ImageAdd(ulong[,] sumImage, IntPtr sourceImageData, int width, int height)
        {
            /* NOTE: TO GET AVERAGE OUT FROM SUM YOU NEED TO SHIFT (DIVIDE)
             *       BY A NUMBER THAT'S SMALLER THEN A NUMBER OF SUMMED IMAGES
             *
             * NOTE: SEE COMMENTS BELOW FOR DISCLAIMERS AND ASSUMPTIONS
             */

            ulong* pSourceImageData = (ulong*)sourceImageData.ToPointer();

            //for each line on source image data
            for (int y = 0; y < height; y++)
            {
                //for every two pixels... cause there will be 2 pixels in one ULong
                for (int x = 0; x < width; x += 2)
                {
                    //cache source pix data ...
                    ulong tmpSourceData = (*pSourceImageData++);

                    //split source data into individual pixel data - the upper half holds the second pixel
                    ulong highPixData = tmpSourceData >> 32;

                    //NOTE ABOUT PTR ARITHMETIC DANGERS:
                    //plus/minus operators of pointer do positive/negative OFFSET OF THE SIZE OF THE VARIABLE TYPE (ulong in this case)
                    //so basically pSourceImageData++ moves it right by 8 bytes (size of ulong), NOT bt one BYTE
                    //so ix you wan to do some BYTEwise stuff on memory adress using pointer, you need to cast it as byte* (PTR TO BYTE / PTR TO ONE OF 256 PWNABLE NUMBERS IN BYTE)

                    //spread the channels of the first pixel so that each channel gets its own 16 bits (alpha is dropped)
                    ulong smallPixData1 = ((tmpSourceData & 0x00_FF_00_00)) << 16 |     //RED
                                          ((tmpSourceData & 0x00_00_FF_00)) << 8 |      //GREEN
                                          ((tmpSourceData & 0x00_00_00_FF));            //BLUE

                    //same for the second pixel
                    ulong smallPixData2 = ((highPixData & 0x00_FF_00_00)) << 16 |
                                          ((highPixData & 0x00_00_FF_00)) << 8 |
                                          ((highPixData & 0x00_00_00_FF));

                    //write it's values to summation image (each ulong of the source holds 2 pixels)
                    sumImage[y, x] += smallPixData1;
                    // The upper 32 bits are the second pixel, because memory is little-endian.
                    sumImage[y, x + 1] += smallPixData2;
                }
            }
        }

        /// <summary>
        /// Reverses an earlier add of the same frame. uint sums wrap if more is subtracted than was
        /// added.
        /// </summary>
        private static unsafe void fucking_ImageSubtract(uint[,] redSumImage, uint[,] greenSumImage, uint[,] blueSumImage, IntPtr sourceImageData, int width, int height)
        {
            uint* fSourceImageData = (uint*)sourceImageData.ToPointer();
            uint* pSourceImageData = fSourceImageData;

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    byte fA, fR, fG, fB;
                    FromUIntToArgb(*pSourceImageData++, out fA, out fR, out fG, out fB);
                    redSumImage[x, y] -= fR;
                    greenSumImage[x, y] -= fG;
                    blueSumImage[x, y] -= fB;
                }
        }

        private static unsafe void ImageSubtract(uint[,] redSumImage, uint[,] greenSumImage, uint[,] blueSumImage, IntPtr sourceImageData, int width, int height)
        {
            uint* fSourceImageData = (uint*)sourceImageData.ToPointer();
            uint* pSourceImageData = fSourceImageData;

            unsafe
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        //cache current pixel value
                        uint currentPixVal = (*pSourceImageData++);

                        //extract pixel channels' values
                        uint fR = (currentPixVal & 0x00_FF_00_00) >> 16;
                        uint fG = (currentPixVal & 0x00_00_FF_00) >> 8;
                        uint fB = (currentPixVal & 0x00_00_00_FF);

                        //write values to individual summation image channels
                        redSumImage[x, y] -= fR;
                        greenSumImage[x, y] -= fG;
                        blueSumImage[x, y] -= fB;
                    }
            }
        }

        /// <summary>
        /// The cast to byte keeps only the low 8 bits. A mean above 255, for example from a divisor
        /// smaller than the frame count, wraps around. The alpha is written as 0.
        /// </summary>
        public static unsafe void fucking_ImageDivide(IntPtr destinationImageData, uint[,] redSumImage, uint[,] greenSumImage, uint[,] blueSumImage, int width, int height, int divisor)
        {
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();
            uint* pDestinationImageData = fDestinationImageData;

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    byte avR = (byte)(((long)(redSumImage[x, y])) / divisor);
                    byte avG = (byte)(((long)(greenSumImage[x, y])) / divisor);
                    byte avB = (byte)(((long)(blueSumImage[x, y])) / divisor);
                    uint value = FromArgbToUInt(0, avR, avG, avB);
                    *pDestinationImageData++ = value;
                }
        }

        /// <summary>
        /// Here nothing truncates: an average above 255 spills into the next channel of the packed
        /// pixel. Alpha stays 0 when every average fits in 8 bits.
        /// </summary>
        public static unsafe void ImageDivide(IntPtr destinationImageData, uint[,] redSumImage, uint[,] greenSumImage, uint[,] blueSumImage, int width, int height, int divisor)
        {
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();
            uint* pDestinationImageData = fDestinationImageData;


            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    uint avR = (redSumImage[x, y]) / ((uint)divisor);
                    uint avG = (greenSumImage[x, y]) / ((uint)divisor);
                    uint avB = (blueSumImage[x, y]) / ((uint)divisor);
                    //assume alpha-channel = 0 at the end of the day
                    uint value = (avR << 16) | (avG << 8) | (avB);
                    *pDestinationImageData++ = value;
                }
        }

        /// <summary>
        /// Powers of two from 2 to 16 use shifts. These truncate exactly like integer division, for
        /// example 4000 &gt;&gt; 4 = 250 = 4000 / 16. Every other divisor uses real division; zero
        /// throws.
        /// </summary>
        public static unsafe void much_faster_ImageDivide(IntPtr destinationImageData,
                                                          ulong[,] sumImage,
                                                          int width, int height,
                                                          int divisor)
        {
            //Because division is an expensive operation in every case I had an idea to
            //write this function in a separate divisors based chunks - meaning that
            //it will be a little faster when doing divide by powers of 2 when there
            //is a bit shift involved instead of generic division
            switch (divisor)
            {
                case 16: ImageDivideByRShift4(destinationImageData, sumImage, width, height, divisor); break;
                case 8: ImageDivideByRShift3(destinationImageData, sumImage, width, height, divisor); break;
                case 4: ImageDivideByRShift2(destinationImageData, sumImage, width, height, divisor); break;
                case 2: ImageDivideByRShift1(destinationImageData, sumImage, width, height, divisor); break;
                default: ImageDivideReal(destinationImageData, sumImage, width, height, divisor); break;
            }

        }

        private static unsafe void ImageDivideReal(IntPtr destinationImageData, ulong[,] sumImage, int width, int height, int divisor)
        {
            //cast pointer
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();

            // The cast through uint makes a negative divisor a huge value, so every channel
            // becomes 0.
            ulong uiDivisor = (uint)divisor;
            unsafe
            {
                //For each line ....
                for (int y = 0; y < height; y++)
                {
                    //for each 2 pixels in a line
                    for (int x = 0; x < width; x += 2)
                    {
                        ulong sum1 = sumImage[y, x];
                        ulong sum2 = sumImage[y, x + 1];

                        //bitwise and it with mask - i need only the values up to 65535 (2^16 - 1), rest are source image data carry bits and will be omited

                        //divide each value channel with divisor (later on I can bitshift to get average value)
                        ulong r1 = ((sum1 >> 32) & 0x00_00_FF_FF) / uiDivisor;
                        ulong g1 = ((sum1 >> 16) & 0x00_00_FF_FF) / uiDivisor;
                        ulong b1 = ((sum1) & 0x00_00_FF_FF) / uiDivisor;

                        ulong r2 = ((sum2 >> 32) & 0x00_00_FF_FF) / uiDivisor;
                        ulong g2 = ((sum2 >> 16) & 0x00_00_FF_FF) / uiDivisor;
                        ulong b2 = ((sum2) & 0x00_00_FF_FF) / uiDivisor;

                        //and transform it back into pixel representation
                        uint destPixel1 = (uint)(r1 << 16 | g1 << 8 | b1);
                        uint destPixel2 = (uint)(r2 << 16 | g2 << 8 | b2);

                        //Put it into destination image data (assume aRGB, also *fDest++ can inlude memory access in pipeline)
                        *fDestinationImageData++ = destPixel1;
                        *fDestinationImageData++ = destPixel2;
                    }
                }
            }
        }

        /// <summary>
        /// The divisor parameter is not read; the shift by 4 fixes the divisor at 16.
        /// </summary>
        private static unsafe void ImageDivideByRShift4(IntPtr destinationImageData, ulong[,] sumImage, int width, int height, int divisor)
        {
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();

            unsafe
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x += 2)
                    {
                        ulong sum1 = sumImage[y, x];
                        ulong sum2 = sumImage[y, x + 1];

                        //we assume >> 16 in the mask thing....
                        uint r1 = (uint)((((sum1 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 4));
                        uint g1 = (uint)((((sum1 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 4));
                        uint b1 = (uint)(((sum1 & 0x00_00_00_00_00_00_FF_FF) >> 4));

                        uint r2 = (uint)((((sum2 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 4));
                        uint g2 = (uint)((((sum2 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 4));
                        uint b2 = (uint)(((sum2 & 0x00_00_00_00_00_00_FF_FF) >> 4));

                        uint destPixel1 = r1 << 16 | g1 << 8 | b1;
                        uint destPixel2 = r2 << 16 | g2 << 8 | b2;

                        *fDestinationImageData++ = destPixel1;
                        *fDestinationImageData++ = destPixel2;
                    }
                }
            }
        }

        /// <summary>
        /// The shift by 3 fixes the divisor at 8; the parameter is not read.
        /// </summary>
        private static unsafe void ImageDivideByRShift3(IntPtr destinationImageData, ulong[,] sumImage, int width, int height, int divisor)
        {
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();

            unsafe
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x += 2)
                    {
                        ulong sum1 = sumImage[y, x];
                        ulong sum2 = sumImage[y, x + 1];


                        //we assume >> 16 in the mask thing....
                        uint r1 = (uint)(((sum1 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 3);
                        uint g1 = (uint)(((sum1 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 3);
                        uint b1 = (uint)((sum1 & 0x00_00_00_00_00_00_FF_FF) >> 3);

                        uint r2 = (uint)(((sum2 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 3);
                        uint g2 = (uint)(((sum2 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 3);
                        uint b2 = (uint)((sum2 & 0x00_00_00_00_00_00_FF_FF) >> 3);

                        uint destPixel1 = r1 << 16 | g1 << 8 | b1;
                        uint destPixel2 = r2 << 16 | g2 << 8 | b2;

                        *fDestinationImageData++ = destPixel1;
                        *fDestinationImageData++ = destPixel2;
                    }
                }
            }
        }


        /// <summary>
        /// The shift by 2 fixes the divisor at 4; the parameter is not read.
        /// </summary>
        private static unsafe void ImageDivideByRShift2(IntPtr destinationImageData, ulong[,] sumImage, int width, int height, int divisor)
        {
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();

            unsafe
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x += 2)
                    {
                        ulong sum1 = sumImage[y, x];
                        ulong sum2 = sumImage[y, x + 1];


                        //we assume >> 16 in the mask thing....
                        uint r1 = (uint)(((sum1 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 2);
                        uint g1 = (uint)(((sum1 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 2);
                        uint b1 = (uint)((sum1 & 0x00_00_00_00_00_00_FF_FF) >> 2);

                        uint r2 = (uint)(((sum2 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 2);
                        uint g2 = (uint)(((sum2 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 2);
                        uint b2 = (uint)((sum2 & 0x00_00_00_00_00_00_FF_FF) >> 2);

                        uint destPixel1 = r1 << 16 | g1 << 8 | b1;
                        uint destPixel2 = r2 << 16 | g2 << 8 | b2;

                        *fDestinationImageData++ = destPixel1;
                        *fDestinationImageData++ = destPixel2;
                    }
                }
            }
        }

        /// <summary>
        /// The shift by 1 fixes the divisor at 2; the parameter is not read.
        /// </summary>
        private static unsafe void ImageDivideByRShift1(IntPtr destinationImageData, ulong[,] sumImage, int width, int height, int divisor)
        {
            uint* fDestinationImageData = (uint*)destinationImageData.ToPointer();

            unsafe
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x += 2)
                    {
                        ulong sum1 = sumImage[y, x];
                        ulong sum2 = sumImage[y, x + 1];


                        //we assume >> 16 in the mask thing....
                        uint r1 = (uint)(((sum1 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 1);
                        uint g1 = (uint)(((sum1 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 1);
                        uint b1 = (uint)((sum1 & 0x00_00_00_00_00_00_FF_FF) >> 1);

                        uint r2 = (uint)(((sum2 >> 32) & 0x00_00_00_00_00_00_FF_FF) >> 1);
                        uint g2 = (uint)(((sum2 >> 16) & 0x00_00_00_00_00_00_FF_FF) >> 1);
                        uint b2 = (uint)((sum2 & 0x00_00_00_00_00_00_FF_FF) >> 1);

                        uint destPixel1 = r1 << 16 | g1 << 8 | b1;
                        uint destPixel2 = r2 << 16 | g2 << 8 | b2;

                        *fDestinationImageData++ = destPixel1;
                        *fDestinationImageData++ = destPixel2;
                    }
                }
            }
        }
    }
}
