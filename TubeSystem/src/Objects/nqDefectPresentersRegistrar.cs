/*
 * Passes defect update notifications on to whichever presenter is currently assigned, while acting
 * as a presenter itself.
 */
namespace TubeSystem.Objects
{
    public class nqDefectPresentersRegistrar : nqIDefectsPresenter
    {
        public nqIDefectsPresenter Presenter { get; set; }

        public void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
        {
            // With no presenter assigned, the notification is dropped without error.
            if (Presenter == null)
            { return; }

            Presenter.NotifyUpdate(aDefectsData, aNotifyAction);
            return;
        }
    }
}
