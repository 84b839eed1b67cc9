/*
 * Start and stop positions of a lane-disabled span, persisted either as DataContract members or as
 * a fixed 16-byte binary record. BinaryRead takes Start then Stop, the same order BinaryWrite
 * emits, and both report the 16-byte size.
 */
using System;
using System.Runtime.Serialization;
using System.IO;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
	[Serializable]
	[DataContract]
	public class nqLaneDisabledStartStop : IBinaryAccess
	{
		[DataMember]
		public double Start = 0;
		[DataMember]
		public double Stop = 0;


		#region IAssignable methods
		/// <summary>
		/// The cast throws InvalidCastException when from is another type.
		/// </summary>
		public void AssignFrom(IAssignable from)
		{
			var v = (nqLaneDisabledStartStop)from;
			this.Start = v.Start;
			this.Stop = v.Stop;
		}
		#endregion IMethods

		#region IAccessMethods
		int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
		{
			Start = reader.ReadDouble();
			Stop = reader.ReadDouble();
			return this._storageSize;
		}
		int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
		{
			writer.Write(Start);
			writer.Write(Stop);
			return this._storageSize;
		}
		#endregion IAccessMethods

		#region IBaseMethods
		short IBinaryBase.Version { get { return _version; } set { /*never app managed version*/ } }
		bool IBinaryBase.IsFixedSize { get { return true; } }
		int IBinaryBase.StorageSize { get { return this._storageSize; } }
		#endregion IMethods

		short _version = 0;
		private int _storageSize = 2 * sizeof(Double);
	}


}
