using Native;

namespace TubeSystem
{
    public static partial class nqUtilities
    {
        /// <summary>
        /// Copies a new reference out of the ring: aRepeats repeats of the snapshot's repeat height
        /// (its RowsInUse less the extra lines at both ends), from aCameraRepeatY lines below the
        /// snapshot's top on, with aExtraLines more before and after. The reference's row 0 is the
        /// repeat's first line, the extra lines lie before it and after the last repeat (the
        /// reference keeps room for them); RowsInUse is one repeat, ColumnsInUse aStripeWidth.
        /// </summary>
        public static void CopyBufferNTimesLength(ExclusiveNativeSnapshootBuffer aSource, ExclusiveNativeBuffer aReference, int aRepeats,
            int aCameraRepeatY, int aExtraLines, int aStripeWidth)
        {
            int repeatHeight = aSource.RowsInUse - 2 * aExtraLines;
            aReference.CopyLines(aSource, 0, aCameraRepeatY, -aExtraLines, aRepeats * repeatHeight + 2 * aExtraLines);
            aReference.RowsInUse = repeatHeight;
            aReference.ColumnsInUse = aStripeWidth;
        }
    }
}
