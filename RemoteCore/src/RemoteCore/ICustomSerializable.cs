/*
 * Lets a type write its own state to a binary stream and rebuild it from one.
 */
using System.IO;

namespace RemoteCore
{
    public interface ICustomSerializable
    {
        void WriteTo(BinaryWriter stream);

        void InitializeFrom(BinaryReader stream);
    }
}
