/*
 * Lists where scale ticks can be placed and defines start, stop, pause and resume control for
 * types that own a background worker.
 */
using System.Windows;

using TubeSystem.Objects;

namespace TubeWpfControls.RollMap
{
    public enum nqWPFTicksPlacement
    {
        Top, Bottom, Both, None
    };

    public interface IHasSyncBackgroundWorker
    {
        SyncBackgroundWorker backgroundWorker { get; }
        void StopWorker();
        void StartWorker();
        void PauseWorker();
        void ResumeWorker();
    }
}
