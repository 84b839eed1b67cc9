using TubeRecorder.DefectFile;
using TubeSystem.Objects;

namespace TubeBase.RollMapOffline
{
    /// <summary>
    /// The roll map of a finished roll, from its defect file.
    /// </summary>
    public static class nqRollMapOffline
    {
        /// <summary>
        /// Fills the roll map's data from the defect file: each defective lane of a defect entry
        /// becomes a defect at its repeat (the file counts lanes from 1, the roll map from 0; the
        /// entry as its storage index), each reference entry a reference bookmark; the map reaches
        /// to the last repeat.
        /// </summary>
        public static void ParseRollMap(nqDefectFile aDefectFile, DefectsData aDefectsData)
        {
            aDefectsData.Clear();
            double lastRepeat = 0;
            for (ulong index = 0; index < aDefectFile.TotalNumberOfEntries; index++)
            {
                aDefectFile.GotoAndReadEntry(index);
                nqDefectFile.EntryData entry = aDefectFile.CurrentEntry;
                double repeat = entry.CurrentRepeatNumber;
                if (entry.IsReference)
                {
                    aDefectsData.Bookmarks.AddNewReferenceBookmark(repeat);
                    continue;
                }
                for (uint lane = 0; lane < entry.NumberOfDefectiveLanes; lane++)
                {
                    entry.CurrentLane.SelectIndexedPosition(lane);
                    aDefectsData.AddLaneDefect(entry.CurrentLane.RealLaneNumber - 1, (int)repeat, (int)index);
                }
                if (repeat > lastRepeat)
                    lastRepeat = repeat;
            }
            aDefectsData.Maximum = lastRepeat;
        }
    }
}
