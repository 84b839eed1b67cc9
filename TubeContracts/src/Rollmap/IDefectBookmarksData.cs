/*
 * Collects bookmark positions of four kinds: defects, inspection off, inspection on, and
 * references. It also has a direction flag, a way to clear the bookmarks and a way to start a new
 * range.
 */
namespace TubeContracts.Rollmap
{
    public interface IDefectBookmarksData
    {
        void AddNewDefectBookmark(double defectBookmarkPosition);
        void AddNewInspectionOffBookmark(double offBookmarkPosition);
        void AddNewInspectionOnBookmark(double onBookmarkPosition);
        void AddNewReferenceBookmark(double referenceBookmarkPosition);
        void Clear();
        bool ReverseDirection { get; set; }
        void NewBookmarksRange();
    }
}
