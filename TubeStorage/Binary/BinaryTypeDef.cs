using System;
using System.Collections.Generic;
using System.Linq;

namespace TubeStorage.Binary
{
  /// <summary>
  /// The table of types that may be stored, each under the numeric id written into files.
  /// Registering the same type under the same id again changes nothing; an id or type already
  /// taken by another pairing is refused, since stored data would load as the wrong type.
  /// </summary>
  public class BinaryTypeDef
  {
    public static BinaryTypeDef Instance { get; } = new BinaryTypeDef();

    private readonly Dictionary<int, Type> typesById = new Dictionary<int, Type>();
    private readonly Dictionary<Type, int> idsByType = new Dictionary<Type, int>();

    public void RegisterType(Type type, int id)
    {
      if (type == null)
        throw new ArgumentNullException(nameof(type));
      if (id == BinaryTypeIO.NullId)
        throw new ArgumentOutOfRangeException(nameof(id), "Id 0 marks a null object.");

      lock (typesById)
      {
        Type known;
        int knownId;
        bool hasId = typesById.TryGetValue(id, out known);
        bool hasType = idsByType.TryGetValue(type, out knownId);
        if (hasId && hasType && known == type && knownId == id)
          return;
        if (hasId || hasType)
          throw new ArgumentException(string.Format("Type {0} with id {1} clashes with a registered type.", type, id));

        typesById.Add(id, type);
        idsByType.Add(type, id);
      }
    }

    /// <summary>
    /// The registered types in id order, e.g. as the known types of a serializer.
    /// </summary>
    public IList<Type> RegisteredTypes
    {
      get
      {
        lock (typesById)
        {
          return typesById.OrderBy(x => x.Key).Select(x => x.Value).ToList();
        }
      }
    }

    internal int GetId(Type type)
    {
      lock (typesById)
      {
        int id;
        if (!idsByType.TryGetValue(type, out id))
          throw new InvalidOperationException(string.Format("Type {0} is not registered for binary storage.", type));
        return id;
      }
    }

    internal Type GetType(int id)
    {
      lock (typesById)
      {
        Type type;
        if (!typesById.TryGetValue(id, out type))
          throw new System.IO.InvalidDataException(string.Format("Stored type id {0} is not registered.", id));
        return type;
      }
    }
  }
}
