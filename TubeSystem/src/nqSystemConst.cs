/*
 * Collects system-wide limits: lane counts, SIMD memory alignments, the camera resolution range,
 * the height compensation range and viewing direction names.
 */
using TubeInterop;

namespace TubeSystem
{
    public static class nqSystemConst
    {
        public const int MaxNoOfLanes = 20;
        public const int MaxNoOfLanesForSIMDAlgorithms = 32;
        public const int MaxNumberOfImagesPerLane = 4;

        /// <summary>
        /// Each exponent is the base-2 log of its alignment: 2^4 = 16 bytes for SSE and 2^5 = 32
        /// bytes for AVX2.
        /// </summary>
        public const int MemoryAlignmentForSSEExponent = 4;	// Needed for compiler
        public const int MemoryAlignmentForSSE = 16;
        public const int MemoryAlignmentForAVX2Exponent = 5;
        public const int MemoryAlignmentForAVX2 = 32;

        public const double StripeCamera_MinCameraResolution_lines_per_mm = 0.05; // per TubeScan System Specification v0.0.12 SOW-:5.3/:2.2.3
        public const double StripeCamera_MaxCameraResolution_lines_per_mm = 10;   // per TubeScan System Specification v0.0.12 SOW-:5.3/:2.2.3


        /// <summary>
        /// The factor may deviate from 1 by at most 10 percent.
        /// </summary>
        public const double MinHeightCompensationFactor = 0.9;
        public const double MaxHeightCompensationFactor = 1.1;

        public const string WebViewingDirectionNormal = "NORMAL";											// % Ok

        public const string WebViewingDirectionAlt1 = "ALT1";											 // % Ok

    }
}
