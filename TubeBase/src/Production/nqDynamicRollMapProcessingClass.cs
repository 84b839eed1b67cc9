using System;
using System.Collections.Concurrent;
using System.Threading;

using TubeLog;
using TubeRecorder.DefectFile;
using TubeSystem.Objects.Orders;

namespace TubeBase
{
    /// <summary>
    /// The roll map's defect viewer: a thread that reads the defect picked in the roll map from
    /// the roll's defect file (a reader of its own beside the one writing it) into the defect image
    /// buffers and hands them to the data-processing thread to show (a ShowDefectImageTask).
    /// </summary>
    public class nqDynamicRollMapProcessingClass : IDisposable
    {
        private struct Selection
        {
            public int DefectStorageIndex;
            public int EventStorageIndex;
            public uint WasteMask;
        }

        private readonly DefectImageBuffers imageBuffers;
        private readonly BlockingCollection<Selection> selections = new BlockingCollection<Selection>();
        private readonly Thread thread;
        private readonly object fileLock = new object();
        private RollTicket rollTicket;
        private nqDefectFile defectFile;
        private nqDefectFile reader;

        /// <param name="convertSlotsToRollMapsIfRequired">Kept for the callers, which all pass false: the
        /// mask is handed as one byte a pixel.</param>
        public nqDynamicRollMapProcessingClass(DefectImageBuffers aImageBuffers, RollTicket aRollTicket, nqDefectFile aDefectFile, bool convertSlotsToRollMapsIfRequired)
        {
            imageBuffers = aImageBuffers;
            SetDefectFile(aDefectFile, aRollTicket);
            thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            thread.Start();
        }

        /// <summary>
        /// Where the tasks to show a defect go.
        /// </summary>
        protected virtual BlockingCollection<SequentialTask> Tasks
        {
            get { return SequentialTasks.ConcurrentTasks; }
        }

        /// <summary>
        /// Another roll: its defect file and ticket.
        /// </summary>
        public void SetDefectFile(nqDefectFile aDefectFile, RollTicket aRollTicket)
        {
            lock (fileLock)
            {
                if (reader != defectFile)
                    reader?.Dispose();
                defectFile = aDefectFile;
                reader = null;
                rollTicket = aRollTicket;
            }
        }

        /// <summary>
        /// The defect (its entry in the defect file; the event's entry when it has none) to show.
        /// </summary>
        public void SelectStorageIndicies(int aDefectStorageIndex, int aEventStorageIndex, uint aWasteMask)
        {
            selections.Add(new Selection { DefectStorageIndex = aDefectStorageIndex, EventStorageIndex = aEventStorageIndex, WasteMask = aWasteMask });
        }

        private void Run()
        {
            foreach (Selection selection in selections.GetConsumingEnumerable())
            {
                try
                {
                    Show(selection);
                }
                catch (Exception ex)
                {
                    nqLog.LogException(ex, "The defect of the roll map can't be read.");
                }
            }
        }

        private void Show(Selection aSelection)
        {
            int index = aSelection.DefectStorageIndex >= 0 ? aSelection.DefectStorageIndex : aSelection.EventStorageIndex;
            if (index < 0)
                return;
            double regQuality;
            RollTicket ticket;
            lock (fileLock)
            {
                if (defectFile == null)
                    return;
                if (reader == null)
                    reader = defectFile.Mode == nqDefectFile.nqDefectFileMode.fmWrite ? defectFile.CreateSharedReadOnlyInstance() : defectFile;
                reader.GotoAndReadEntry((ulong)index);
                nqDefectFile.EntryData entry = reader.CurrentEntry;
                entry.AsDefectImageToBuffer(imageBuffers.DefectImageBuffer);
                entry.AsDefectMaskToByteBuffer(imageBuffers.DefectMaskImageBuffer);
                entry.AsReferenceImageToBuffer(imageBuffers.ReferenceImageBuffer);
                regQuality = entry.RegQuality;
                ticket = rollTicket;
            }
            Tasks.Add(new ShowDefectImageTask(imageBuffers, ticket, aSelection.WasteMask, regQuality));
        }

        public void Dispose()
        {
            selections.CompleteAdding();
            thread.Join();
            lock (fileLock)
            {
                if (reader != defectFile)
                    reader?.Dispose();
                reader = null;
            }
        }
    }

    /// <summary>
    /// The QLink rewinder's defect viewer: the defects go to the rewinder's viewing thread.
    /// </summary>
    public class nQLinkDynamicRollMapProcessingClass : nqDynamicRollMapProcessingClass
    {
        public nQLinkDynamicRollMapProcessingClass(DefectImageBuffers aImageBuffers, RollTicket aRollTicket, nqDefectFile aDefectFile, bool convertMaskToBgra)
            : base(aImageBuffers, aRollTicket, aDefectFile, convertMaskToBgra)
        {
        }

        protected override BlockingCollection<SequentialTask> Tasks
        {
            get { return SequentialTasks.ConcurrentTasksQLink; }
        }
    }
}
