/*
 * Holds one defect hit, made of a position and two storage indexes, and persists it as a
 * fixed-size binary record through IBinaryAccess. BinaryRead and BinaryWrite handle only
 * DefectPosition and DefectStorageIndex, in that order. EventStorageIndex therefore lives only in
 * memory, and after a read into a new object it stays -1. AssignFrom copies all three values.
 */
using System;
using System.Linq;
using TubeStorage.Binary;
using System.IO;

namespace TubeSystem.Objects
{
	public class LaneError : IBinaryAccess
	{
		/// <summary>
		/// All three fields start at -1 rather than 0; BinaryRead later replaces only the first
		/// two.
		/// </summary>
		public LaneError()
		{
			this.DefectPosition = -1;
			this.DefectStorageIndex = -1;
			this.EventStorageIndex = -1;
		}

		#region IBinaryAccess

		/// <summary>
		/// Reads must follow the write order exactly: an 8-byte double, then a 4-byte Int32. Both
		/// directions return the same 12-byte size.
		/// </summary>
		int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
		{
			this.DefectPosition = reader.ReadDouble();
			this.DefectStorageIndex = reader.ReadInt32();

			return this._storageSize;
		}

		int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
		{
			writer.Write(this.DefectPosition);
			writer.Write(this.DefectStorageIndex);

			return this._storageSize;
		}

		short IBinaryBase.Version { 
			get { return this._version; } 
			set { /*never app managed version*/ } 
		}

		bool IBinaryBase.IsFixedSize {
			get { return true; }
		}

		int IBinaryBase.StorageSize {
			get { return this._storageSize; }
		}
		#endregion IBinaryAccess

		#region IAssignable

		/// <summary>
		/// The cast throws InvalidCastException if from is not a LaneError.
		/// </summary>
		public void AssignFrom(IAssignable from)
		{
			var v = (LaneError)from;
			this.DefectPosition = v.DefectPosition;
			this.DefectStorageIndex = v.DefectStorageIndex;
			this.EventStorageIndex = v.EventStorageIndex;
		}

		#endregion IAssignable

		#region Overrides
		public override string ToString()
		{
			return string.Format("DefectPosition: {0}, DefectStorageIndex: {1}, EventStorageIndex: {2}", this.DefectPosition, this.DefectStorageIndex, this.EventStorageIndex);
		}
		#endregion

		public Double DefectPosition;
		public Int32 DefectStorageIndex;
		public Int32 EventStorageIndex;

		private short _version = 0;
		/// <summary>
		/// Size matches the stored double and the Int32 written after it, so the returned size
		/// equals the 12 bytes that go to the stream.
		/// </summary>
		private Int32 _storageSize = sizeof(Double) + sizeof(Int32);
	}
}
