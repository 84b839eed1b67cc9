/*
 * Defines the notification a presenter receives, carrying a DefectsData object and the action to
 * take.
 */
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
		// The roll map's names for the same actions.
		Update = Invalidate,
		AddDefect = UpdateMaximum,
		AddEvent = NavigateToCurrent,
		StopInspection = StopBackgroundWorker,
		InspectionRunning = StartBackgroundWorker,
		InspectionPause = PauseBackgroundWorker,
		InspectionResume = ResumeBackgroundWorker,
		/// <summary>
		/// StopUpdate is a second alias of StopBackgroundWorker beside StopInspection; because the
		/// values are equal, a switch cannot list two of these names as separate cases.
		/// </summary>
		StopUpdate = StopBackgroundWorker,
	}

	public interface nqIDefectsPresenter
	{
        void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction);
	}
}
