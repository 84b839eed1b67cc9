/*
 * Receives bookmark data together with a reverse-direction flag through NotifyUpdate.
 */
namespace TubeContracts.Rollmap
{
    public interface IDefectBookmarksPresenter
    {
        void NotifyUpdate(bool aReverseDirection, IDefectBookmarksData defectBookmarksData);
    }
}
