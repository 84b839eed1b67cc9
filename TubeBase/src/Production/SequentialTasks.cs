using System.Collections.Concurrent;

using TubeSystem.Objects.Orders;

namespace TubeBase
{
    /// <summary>
    /// The work handed to the data-processing thread (ConcurrentTasks) and to the QLink
    /// rewinder's viewing thread (ConcurrentTasksQLink), taken in the order queued.
    /// </summary>
    public static class SequentialTasks
    {
        public static readonly BlockingCollection<SequentialTask> ConcurrentTasks = new BlockingCollection<SequentialTask>(new ConcurrentQueue<SequentialTask>());
        public static readonly BlockingCollection<SequentialTask> ConcurrentTasksQLink = new BlockingCollection<SequentialTask>(new ConcurrentQueue<SequentialTask>());
    }

    public enum SequentialTaskType
    {
        /// <summary>Ends the consumer's current fetch lap (after which it checks whether to finish).</summary>
        Break,
        TimeOut,
        CreateDefaultBlobFilters,
        ProcessNormalData,
        ShowNewDefectQueueImage,
        SpecialDefectImageProcessFromDefectQueueBuffer,
        SpecialConfigurationChangedContinue,
        SpecialShowLastDefaultLiveView,
        ShowDefectImage,
        ShowDefectImageTask = ShowDefectImage,
    }

    /// <summary>
    /// One piece of work; its type tells the consumer what to do with it.
    /// </summary>
    public abstract class SequentialTask
    {
        protected SequentialTask(SequentialTaskType aTaskType)
        {
            TaskType = aTaskType;
        }

        public SequentialTaskType TaskType { get; }
    }

    public class BreakTask : SequentialTask
    {
        public BreakTask() : base(SequentialTaskType.Break) { }
    }

    /// <summary>
    /// The machine stopped or started: nothing to process, the consumer wakes up.
    /// </summary>
    public class TimeOutTask : SequentialTask
    {
        public TimeOutTask() : base(SequentialTaskType.TimeOut) { }
    }

    /// <summary>
    /// The blob filters are made (again) by the consumer, which alone uses them.
    /// </summary>
    public class ReinitBlobFilterTask : SequentialTask
    {
        public ReinitBlobFilterTask() : base(SequentialTaskType.CreateDefaultBlobFilters) { }
    }

    /// <summary>
    /// New stripes arrived: the lines acquired and accumulated per camera, the lines a missed
    /// trigger left to correct.
    /// </summary>
    public class NormalInspectionTask : SequentialTask
    {
        public NormalInspectionTask() : base(SequentialTaskType.ProcessNormalData) { }

        public int[] AcquiredLines;
        public long[] AccumulatedLines;
        public int MaxCorrectionLines;
        public int[] MasterCorrectionLines;
        public bool EmergencyError;
    }

    /// <summary>
    /// A defect of the defect queue is processed again from the ring buffer.
    /// </summary>
    public class SpecialFromDefectQueueTask : SequentialTask
    {
        public SpecialFromDefectQueueTask() : base(SequentialTaskType.SpecialDefectImageProcessFromDefectQueueBuffer) { }

        public long DataLinePrev;
        public int RegXPrev;
        public long DataLine;
        public int RegX;
        public int RegY;
        public double RegQuality;
        public int RepeatID;
        public bool IsSkippable;
    }

    /// <summary>
    /// The roll map released its freeze: live processing continues.
    /// </summary>
    public class SpecialFromRollMapContinueTask : SequentialTask
    {
        public SpecialFromRollMapContinueTask() : base(SequentialTaskType.SpecialConfigurationChangedContinue) { }
    }

    public class SpecialShowLastDefaultLiveViewTask : SequentialTask
    {
        public SpecialShowLastDefaultLiveViewTask() : base(SequentialTaskType.SpecialShowLastDefaultLiveView) { }
    }

    /// <summary>
    /// A defect picked in the roll map, read from the defect file into DefectImages, to be shown
    /// with its roll's repeat layout and waste.
    /// </summary>
    public class ShowDefectImageTask : SequentialTask
    {
        public ShowDefectImageTask(DefectImageBuffers aDefectImages, RollTicket aRollTicket, uint aWasteMask, double aRegQuality)
            : base(SequentialTaskType.ShowDefectImage)
        {
            DefectImages = aDefectImages;
            RollTicket = aRollTicket;
            WasteMask = aWasteMask;
            RegQuality = aRegQuality;
        }

        public DefectImageBuffers DefectImages { get; }
        public RollTicket RollTicket { get; }
        public uint WasteMask { get; }
        public double RegQuality { get; }
    }

    /// <summary>
    /// The camera line and the top line in the ring at which the traversing camera was triggered.
    /// </summary>
    public struct AbsLine_TopLine
    {
        public long AbsLine;
        public int TopLine;
    }

    public delegate void SenderHandler();

    /// <summary>
    /// A defect image's orientation in quarter turns.
    /// </summary>
    public enum nqOrientationIndex
    {
        a0,
        a90,
        a180,
        a270,
    }
}
