using System;
using System.Collections;
using System.IO;
using TubeStorage.Binary.BaseGenericClasses;

namespace TubeStorage.Binary
{
  /// <summary>
  /// Writes and reads objects of the types registered in a BinaryTypeDef. A stream starts with
  /// WriteStart's start code. A tagged object is its type id (0 for null) followed by its data:
  /// for an IBinaryAccess its version and what its BinaryWrite writes, for a BinaryList or an
  /// array its count and then each item tagged.
  /// </summary>
  public class BinaryTypeIO : IBinaryTypeIO
  {
    internal const int NullId = 0;
    private const uint StartCode = 0x50425554; // "TUBP"
    private const short FormatVersion = 1;

    private readonly BinaryTypeDef typeDef;

    public BinaryTypeIO(BinaryTypeDef typeDef)
    {
      this.typeDef = typeDef ?? throw new ArgumentNullException(nameof(typeDef));
    }

    public void WriteStart(BinaryWriter writer)
    {
      writer.Write(StartCode);
      writer.Write(FormatVersion);
    }

    /// <summary>
    /// Checks the start code; a stream that does not begin with it throws InvalidDataException.
    /// </summary>
    public void ReadStart(BinaryReader reader)
    {
      uint code = reader.ReadUInt32();
      short version = reader.ReadInt16();
      if (code != StartCode || version != FormatVersion)
        throw new InvalidDataException("The stream does not start with the binary storage start code.");
    }

    public void BinaryWrite<T>(BinaryWriter writer, T value)
    {
      if (value == null)
      {
        writer.Write(NullId);
        return;
      }
      writer.Write(typeDef.GetId(StoredType(value)));
      BinaryWriteData(writer, value);
    }

    public dynamic BinaryRead(BinaryReader reader)
    {
      int id = reader.ReadInt32();
      if (id == NullId)
        return null;

      Type type = typeDef.GetType(id);
      if (type.IsArray)
      {
        var array = Array.CreateInstance(type.GetElementType(), reader.ReadInt32());
        for (int i = 0; i < array.Length; i++)
          array.SetValue((object)BinaryRead(reader), i);
        return array;
      }

      // Registered types may have only a protected constructor.
      object obj = Activator.CreateInstance(type, nonPublic: true);
      ReadObjectData(reader, obj);
      return obj;
    }

    /// <summary>
    /// Reads a tagged object into an existing target; the stored type must be the target's type.
    /// </summary>
    public void ReadObject(BinaryReader reader, object target)
    {
      Type type = typeDef.GetType(reader.ReadInt32());
      if (type != StoredType(target))
        throw new InvalidDataException(string.Format("Stored type {0} does not match target type {1}.", type, StoredType(target)));
      ReadObjectData(reader, target);
    }

    public void BinaryWriteData(BinaryWriter writer, object obj)
    {
      if (obj is IBinaryAccess access)
      {
        writer.Write(access.Version);
        access.BinaryWrite(this, writer);
      }
      else if (obj is IBinaryList || obj is Array)
      {
        var items = (IList)obj;
        writer.Write(items.Count);
        foreach (object item in items)
          BinaryWrite(writer, item);
      }
      else
      {
        throw new InvalidOperationException(string.Format("Type {0} cannot be stored.", obj.GetType()));
      }
    }

    public void ReadObjectData(BinaryReader reader, object obj)
    {
      if (obj is IBinaryAccess access)
      {
        short version = reader.ReadInt16();
        access.BinaryRead(this, reader, version);
      }
      else if (obj is IBinaryList list)
      {
        int count = reader.ReadInt32();
        list.Clear();
        for (int i = 0; i < count; i++)
          list.Add((object)BinaryRead(reader));
      }
      else
      {
        throw new InvalidOperationException(string.Format("Type {0} cannot be read in place.", obj.GetType()));
      }
    }

    private static Type StoredType(object value)
    {
      return value is IBinaryList list ? list.FullType : value.GetType();
    }
  }
}
