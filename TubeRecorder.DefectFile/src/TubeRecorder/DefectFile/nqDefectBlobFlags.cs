/*
 * Defines the enums used by the defect file code: the entry type stored in index entries,
 * reference pixel formats with their byte counts, and flag sets for repeats, blobs and lanes.
 */
using System;

namespace TubeRecorder.DefectFile
{
    /// <summary>
    /// ushort-backed to match the 2-byte type field of each index entry; the index file writes 1
    /// for reference and 2 for defect entries.
    /// </summary>
    public enum nqDefectFileEntryType : ushort
    {
        dfeReference = 0x1,
        dfeDefect    = 0x2,
    }

    public enum nqReferenceEntryPixelFormat : uint
    {
        refUnknown = 0x0,
        refBGRA    = 0x1,
        refBGR     = 0x2,
    }

    public static class nqReferenceEntryBytesPerPixels
    {
        /// <summary>
        /// Returns 4 for BGRA, 3 for BGR, and 0 for refUnknown or any other value.
        /// </summary>
        public static uint Value(nqReferenceEntryPixelFormat aFormat)
        {
            switch (aFormat)
            {
                case nqReferenceEntryPixelFormat.refBGRA:
                    return 4;
                case nqReferenceEntryPixelFormat.refBGR:
                    return 3;
                default:
                    return 0;
            }
        }
    }

    [Flags]
    public enum nqDefectRepeatFlags : ulong
    {
        rfNone                = 0x0,
        drfHasLaneInformation = 0x1,
        drfHasBlobInformation = 0x2,
    }

    [Flags]
    public enum nqDefectBlobFlags : ushort
    {
        dbfHasPosition             = 0x1,
        dbfHasDefectPixels         = 0x2,
        dbfHasLivePixels           = 0x4,
        dbfInBackground            = 0x8,
        dbfInForeground            = 0x10,
        dbfBlobDefectTypePrimary   = 0x20,
        dbfBlobDefectTypeSecondary = 0x40,
        dbfBlobDefectTypeMatrix    = 0x80,
        // the blob types under the names of the inspection that found them
        dbfIsProduceDefect         = dbfBlobDefectTypePrimary,
        dbfIsMetalDefect           = dbfBlobDefectTypeSecondary,
        dbfIsTransitionDefect      = dbfBlobDefectTypeMatrix,
    }

    /// <summary>
    /// Declares no named flags.
    /// </summary>
    [Flags]
    public enum nqDefectLaneFlags : uint
    {
    }
}
