using Objects = TubeSystem.Objects;

namespace TubeSystem.Objects
{
	public enum NotifyAction
	{
		Invalidate,
		UpdateMaximum,
		NavigateToCurrent,
		StopBackgroundWorker,
		StartBackgroundWorker,
		PauseBackgroundWorker,
		ResumeBackgroundWorker,
		Update,
		AddDefect,
		AddEvent,
		StopInspection,
		InspectionRunning,
		InspectionPause,
		InspectionResume,
		StopUpdate,
	}

	/// <summary>
	/// Receives defect data updates together with the action the presenter should take.
	/// </summary>
	public interface nqIDefectsPresenter
	{
        void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction);
	}
}
