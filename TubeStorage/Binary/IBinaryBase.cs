namespace TubeStorage.Binary
{
  /// <summary>
  /// Describes how an object is stored: the version written with it and whether its records have
  /// a fixed size.
  /// </summary>
  public interface IBinaryBase
  {
    short Version { get; set; }
    bool IsFixedSize { get; }
    int StorageSize { get; }
  }

  /// <summary>
  /// An object that writes and reads its own data; the type tag and version around it come from
  /// the IBinaryTypeIO passed in, which also writes and reads nested objects.
  /// </summary>
  public interface IBinaryAccess : IBinaryBase
  {
    int BinaryRead(IBinaryTypeIO io, System.IO.BinaryReader reader, short aObjectVersion);
    int BinaryWrite(IBinaryTypeIO io, System.IO.BinaryWriter writer);
  }

  /// <summary>
  /// Copies the data of another object of the same kind into this one.
  /// </summary>
  public interface IAssignable
  {
    void AssignFrom(IAssignable from);
  }

  /// <summary>
  /// Writes and reads objects of registered types.
  /// </summary>
  public interface IBinaryTypeIO
  {
    /// <summary>Reads one tagged object (or null) and returns it as its stored type.</summary>
    dynamic BinaryRead(System.IO.BinaryReader reader);

    /// <summary>Writes the object with its type tag, so BinaryRead can create it again.</summary>
    void BinaryWrite<T>(System.IO.BinaryWriter writer, T value);

    /// <summary>Writes only the data of the object, without its type tag.</summary>
    void BinaryWriteData(System.IO.BinaryWriter writer, object obj);

    /// <summary>Reads data written by BinaryWriteData into an existing object.</summary>
    void ReadObjectData(System.IO.BinaryReader reader, object obj);
  }
}
