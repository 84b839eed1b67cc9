/*
 * One off/on position pair, stored as a fixed 16-byte binary record. Off is written first, then
 * On, and BinaryRead must consume them in that same order. AssignFrom copies both values from
 * another nqOffOn.
 */
using System;
using System.IO;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    public class nqOffOn : IBinaryAccess
    {
        public Double Off = 0;
        public Double On = 0;


        #region IAssignable Methods
        public void AssignFrom(IAssignable from)
        {
            var v = (nqOffOn)from;
            this.Off = v.Off;
            this.On = v.On;
        }
        #endregion IAssignable Methods

        #region IAccessMethods
        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            Off = reader.ReadDouble();
            On = reader.ReadDouble();
            return this._storageSize;
        }
        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            writer.Write(Off);
            writer.Write(On);
            return this._storageSize;
        }
        #endregion IAccessMethods

        #region IBaseMethods
        /// <summary>
        /// The setter discards assignments, so this type always reports version 0.
        /// </summary>
        short IBinaryBase.Version { get { return _version; } set { /*never app managed version*/ } }
        bool IBinaryBase.IsFixedSize { get { return true; } }
        int IBinaryBase.StorageSize { get { return this._storageSize; } }
        #endregion IBaseMethods

        short _version = 0;
        private int _storageSize = 2 * sizeof(Double);
    }
}
