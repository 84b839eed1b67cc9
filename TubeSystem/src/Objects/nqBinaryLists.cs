/*
 * Typed lists over BinaryList, one per item kind. Each one only forwards its constructors to the
 * base and overrides FullType to return its own class. nqListLaneWaste also adds a position
 * lookup. nqListLaneDisabled, nqListLaneError and nqListUserWasteZone carry [Serializable] and
 * [CollectionDataContract].
 */
using TubeStorage.Binary;
using TubeStorage.Binary.BaseGenericClasses;


namespace TubeSystem.Objects
{
  public class nqListOffOn : BinaryList<nqOffOn>
  {
    public nqListOffOn() { }
    protected nqListOffOn(int capacity) : base(capacity) { }
    public nqListOffOn(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

    public override System.Type FullType
    {
      get
      {
        // FullType is a typeof constant, so an instance of a subclass still reports this class.
        return typeof(nqListOffOn);
      }
    }
  }

  [System.Serializable()]
  [System.Runtime.Serialization.CollectionDataContract]
  public class nqListLaneDisabled : BinaryList<nqLaneDisabledStartStop>
  {
    public nqListLaneDisabled() : base() { }
    protected nqListLaneDisabled(int capacity) : base(capacity) { }
    public nqListLaneDisabled(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

    public override System.Type FullType
    {
      get
      {
        return typeof(nqListLaneDisabled);
      }
    }
  }

  public class nqListLaneWaste : BinaryList<nqWasteStartStop>
  {
    public nqListLaneWaste() : base() { }
    protected nqListLaneWaste(int capacity) : base(capacity) { }
    public nqListLaneWaste(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

    public nqWasteStartStop IsWaste(double position)
    {
      // The range is closed at both ends. For Start 10 and Stop 20, positions 10 and 20 match and
      // 20.5 does not; the result is whatever the inherited Find returns for that test.
      return Find(x => { return (x.Start <= position) && (position <= x.Stop); });
    }

    public override System.Type FullType
    {
      get
      {
        return typeof(nqListLaneWaste);
      }
    }

  }

  [System.Serializable()]
  [System.Runtime.Serialization.CollectionDataContract]
  public class nqListLaneError : BinaryList<LaneError>
  {
    public nqListLaneError() : base() { }
    protected nqListLaneError(int capacity) : base(capacity) { }
    public nqListLaneError(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

    public override System.Type FullType
    {
      get
      {
        return typeof(nqListLaneError);
      }
    }
  }

  [System.Serializable()]
  [System.Runtime.Serialization.CollectionDataContract]
  public class nqListUserWasteZone : BinaryList<nqUserWasteZone>
  {
    public nqListUserWasteZone() : base() { }
    /// <summary>
    /// Unlike the other four lists, this one makes its capacity-only constructor public.
    /// </summary>
    public nqListUserWasteZone(int capacity) : base(capacity) { }
    public nqListUserWasteZone(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

    public override System.Type FullType
    {
      get
      {
        return typeof(nqListUserWasteZone);
      }
    }
  }

}
