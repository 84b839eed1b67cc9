/*
 * Holds five Int64 defect and label counters for one lane and derives from them the labels lost
 * inside user waste zones and the net difference. Clear and CopyTo handle all five fields. The
 * binary reader and writer move them as five consecutive Int64 values. The explicit interface
 * members forward to protected virtual methods, which a derived class can override.
 */
using System;
using System.Runtime.CompilerServices;
using TubeStorage.Binary;

namespace TubeSystem.Workflow.NetCounters
{
    [Serializable]
    public class LaneNetCountersSupport : IBinaryAccess
    {

        protected internal Int64 notAcceptedSingleDefectsInsideUwzCount = 0;
        protected internal Int64 notAcceptedOverflowDefectsInsideUwzCount = 0;
        protected internal Int64 acceptedSingleDefectsInsideUwzCount = 0;
        protected internal Int64 zonesSpaceInLabels = 0;
        protected internal Int64 acceptedSingleDefectsOutsideUwzCount = 0;

        public Int64 NotAcceptedTotalDefectsCount
        {
            get { return notAcceptedSingleDefectsInsideUwzCount + notAcceptedOverflowDefectsInsideUwzCount; }
        }

        public Int64 NotAcceptedSingleDefectsCount
        {
            get { return notAcceptedSingleDefectsInsideUwzCount; }
        }

        public Int64 NotAcceptedOverflowDefectsCount
        {
            get { return notAcceptedOverflowDefectsInsideUwzCount; }
        }
        public Int64 AcceptedLabelsCount
        {
            get { return acceptedSingleDefectsInsideUwzCount; }
        }

        public Int64 ZonesSpaceInLabels
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return zonesSpaceInLabels; }
        }
        /// <summary>
        /// Zone space minus the three inside-zone counts: space 50 with 10 single, 5 overflow and 3
        /// accepted gives 32 lost labels.
        /// </summary>
        public Int64 LostLabelsInUserWasteZones
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return zonesSpaceInLabels - notAcceptedSingleDefectsInsideUwzCount - notAcceptedOverflowDefectsInsideUwzCount - acceptedSingleDefectsInsideUwzCount; }
        }

        public Int64 WonLabelsByAcceptedErrorCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return acceptedSingleDefectsOutsideUwzCount; }
        }

        /// <summary>
        /// Continuing the example, 4 accepted defects outside the zones give 4 - 32 = -28; the
        /// result is negative whenever lost labels exceed that count.
        /// </summary>
        public Int64 TotalDifference
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return acceptedSingleDefectsOutsideUwzCount - LostLabelsInUserWasteZones ; }
        }

        /// <summary>
        /// Same as TotalDifference with the outside-accepted count left out, so the example gives
        /// -32.
        /// </summary>
        public Int64 TotalDifferenceExclSingleAccepted
        {
            get { return 0 - LostLabelsInUserWasteZones; }
        }

        public virtual void Clear()
        {
            notAcceptedSingleDefectsInsideUwzCount = 0;
            notAcceptedOverflowDefectsInsideUwzCount = 0;
            acceptedSingleDefectsInsideUwzCount = 0;
            zonesSpaceInLabels = 0;
            acceptedSingleDefectsOutsideUwzCount = 0;
        }

        /// <summary>
        /// Copies only these five fields; a derived class holding more state needs to override it
        /// to copy that too, as with Clear.
        /// </summary>
        public virtual void CopyTo(LaneNetCountersSupport dest)
        {
            dest.notAcceptedSingleDefectsInsideUwzCount = this.notAcceptedSingleDefectsInsideUwzCount;
            dest.notAcceptedOverflowDefectsInsideUwzCount = this.notAcceptedOverflowDefectsInsideUwzCount;
            dest.acceptedSingleDefectsInsideUwzCount = this.acceptedSingleDefectsInsideUwzCount;
            dest.zonesSpaceInLabels = this.zonesSpaceInLabels;
            dest.acceptedSingleDefectsOutsideUwzCount = this.acceptedSingleDefectsOutsideUwzCount;
        }


        #region IBinaryAccess Member

        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, System.IO.BinaryWriter writer)
        {
            return BinaryWrite(io, writer);
        }

        /// <summary>
        /// Writes 40 bytes, five Int64 values in a fixed order that BinaryRead mirrors; an override
        /// adding data must keep both methods in step.
        /// </summary>
        protected virtual int BinaryWrite(IBinaryTypeIO io, System.IO.BinaryWriter writer)
        {
            writer.Write(notAcceptedSingleDefectsInsideUwzCount);
            writer.Write(notAcceptedOverflowDefectsInsideUwzCount);
            writer.Write(acceptedSingleDefectsInsideUwzCount);
            writer.Write(zonesSpaceInLabels);
            writer.Write(acceptedSingleDefectsOutsideUwzCount);

            // Returns _fixedStorageSize, which nothing in this class assigns after its initializer
            // of -1.
            return this._fixedStorageSize;
        }

        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, System.IO.BinaryReader reader, short aObjectVersion)
        {
            return BinaryRead(io, reader, aObjectVersion);
        }

        /// <summary>
        /// Reads in the same order as BinaryWrite; the stream must hold five more Int64 values, or
        /// ReadInt64 throws EndOfStreamException.
        /// </summary>
        protected virtual int BinaryRead(IBinaryTypeIO io, System.IO.BinaryReader reader, short aObjectVersion)
        {
            notAcceptedSingleDefectsInsideUwzCount = reader.ReadInt64();
            notAcceptedOverflowDefectsInsideUwzCount = reader.ReadInt64();
            acceptedSingleDefectsInsideUwzCount = reader.ReadInt64();
            zonesSpaceInLabels = reader.ReadInt64();
            acceptedSingleDefectsOutsideUwzCount = reader.ReadInt64();

            return this._fixedStorageSize;
        }

        #endregion

        #region IBinaryBase Member
        short _version = 0;
        /// <summary>
        /// The setter discards its value, so Version always reads 0.
        /// </summary>
        short IBinaryBase.Version { get { return _version; } set { } }
    
        bool IBinaryBase.IsFixedSize { get { return false; } }

        int IBinaryBase.StorageSize
        {
            get { return this._fixedStorageSize; }
        }
        private int _fixedStorageSize = -1;

        #endregion
    }
}
