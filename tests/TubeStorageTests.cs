/*
 * Round-trips objects through TubeStorage's binary and XML formats and checks its
 * watched-directory queues. The binary tests register four types with numeric IDs in a
 * BinaryTypeDef. One BinaryTypeIO then writes a start code and objects into a stream and reads
 * them back from it. Span is a fixed 16-byte record and SpanList a BinaryList of it. Holder is a
 * variable-size container: it nests a list and an array of lists, plus a Span written by
 * BinaryWriteData and read into its existing Inner by ReadObjectData. The queue test uses two
 * Queues objects on one root folder as writer and reader.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using TubeStorage.Binary;
using TubeStorage.Binary.BaseGenericClasses;
using TubeStorage.Persistence;
using TubeStorage.Xml;
using Xunit;

namespace Tests
{
  public class TubeStorageTests
  {
    // Written the way TubeSystem's records and containers implement IBinaryAccess.
    public class Span : IBinaryAccess
    {
      public double Start, Stop;
      protected Span() { }
      public Span(double start, double stop) { Start = start; Stop = stop; }
      /// <summary>
      /// Two doubles make 16 bytes, the count returned and the value StorageSize reports.
      /// </summary>
      int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion) { Start = reader.ReadDouble(); Stop = reader.ReadDouble(); return 16; }
      int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer) { writer.Write(Start); writer.Write(Stop); return 16; }
      short IBinaryBase.Version { get { return 3; } set { } }
      bool IBinaryBase.IsFixedSize => true;
      int IBinaryBase.StorageSize => 16;
    }

    public class SpanList : BinaryList<Span>
    {
      public SpanList() { }
      /// <summary>
      /// The second test shows that bit 5 becomes the mask 1 &lt;&lt; 5 after a local change.
      /// </summary>
      public SpanList(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }
      public override Type FullType => typeof(SpanList);
    }

    public class Holder : IBinaryAccess
    {
      public SpanList Web = new SpanList();
      public SpanList[] Lanes = { new SpanList(), new SpanList() };
      public Span Inner = new Span(0, 0);
      public short ReadVersion;
      protected Holder() { }
      public Holder(int unused) { }
      int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
      {
        // Fields are read in the order BinaryWrite wrote them. Web and Lanes come back as new
        // objects, while Inner is filled in place.
        Web = io.BinaryRead(reader);
        Lanes = io.BinaryRead(reader);
        io.ReadObjectData(reader, Inner);
        // The version written from Version, 7, comes back here for the test to check.
        ReadVersion = aObjectVersion;
        // Both methods return -1, the same value as StorageSize for this variable-size type.
        return -1;
      }
      int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
      {
        io.BinaryWrite(writer, Web);
        io.BinaryWrite(writer, Lanes);
        io.BinaryWriteData(writer, Inner);
        return -1;
      }
      short IBinaryBase.Version { get { return 7; } set { } }
      bool IBinaryBase.IsFixedSize => false;
      int IBinaryBase.StorageSize => -1;
    }

    static BinaryTypeIO NewTypeIO()
    {
      var types = new BinaryTypeDef();
      types.RegisterType(typeof(Span), 1);
      types.RegisterType(typeof(SpanList), 2);
      types.RegisterType(typeof(SpanList[]), 3);
      types.RegisterType(typeof(Holder), 4);
      types.RegisterType(typeof(Span), 1); // a second registration of the same pair is harmless
      return new BinaryTypeIO(types);
    }

    [Fact]
    public void BinaryWriteThenReadGivesTheSameObjects()
    {
      var holder = new Holder(0);
      holder.Web.Add(new Span(1.5, 2.5));
      holder.Lanes[1].Add(new Span(3, double.MaxValue));
      // A null element, an empty lane and double.MaxValue are all covered by this one write.
      holder.Lanes[1].Add(null);
      holder.Inner = new Span(8, 9);

      var stream = new MemoryStream();
      var io = NewTypeIO();
      var writer = new BinaryWriter(stream);
      // WriteStart comes before the objects, and ReadStart must consume it before BinaryRead.
      io.WriteStart(writer);
      io.BinaryWrite(writer, holder);

      stream.Position = 0;
      var reader = new BinaryReader(stream);
      io.ReadStart(reader);
      object read = io.BinaryRead(reader);

      var copy = Assert.IsType<Holder>(read);
      Assert.Equal(7, copy.ReadVersion);
      Assert.Equal(new[] { 1.5, 2.5 }, new[] { copy.Web[0].Start, copy.Web[0].Stop });
      Assert.Equal(2, copy.Lanes.Length);
      Assert.Empty(copy.Lanes[0]);
      Assert.Equal(double.MaxValue, copy.Lanes[1][0].Stop);
      Assert.Null(copy.Lanes[1][1]);
      Assert.Equal(9, copy.Inner.Stop);
      // The read used up exactly what was written.
      Assert.Equal(stream.Length, stream.Position);
    }

    [Fact]
    public void ReadObjectFillsTheTargetAndChecksStartCodeAndType()
    {
      var io = NewTypeIO();
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      io.WriteStart(writer);
      var sent = new SpanList(4, 5) { new Span(1, 2) };
      io.BinaryWrite(writer, sent);

      // The target starts with two items, which ReadObject replaces with the one read.
      var target = new SpanList { new Span(7, 7), new Span(8, 8) };
      stream.Position = 0;
      var reader = new BinaryReader(stream);
      io.ReadStart(reader);
      io.ReadObject(reader, target);
      Assert.Single(target);
      Assert.Equal(2, target[0].Stop);

      stream.Position = 6; // past the start code: a list is no Span
      Assert.Throws<InvalidDataException>(() => io.ReadObject(reader, new Span(0, 0)));
      stream.Position = 6;
      // At that position there is no start code, so ReadStart throws as well.
      Assert.Throws<InvalidDataException>(() => io.ReadStart(reader));

      // No remote bits are set until a local change, and ResetLocalChanges clears them again.
      Assert.Equal(0, sent.GetRemoteMask());
      sent.IncrementLocalChanges();
      Assert.Equal(1L << 5, sent.GetRemoteMask());
      sent.ResetLocalChanges();
      Assert.Equal(0, sent.GetRemoteMask());
    }

    public struct Size
    {
      /// <summary>
      /// The private setter must still be filled by the XML round trip.
      /// </summary>
      public double Width { get; private set; }
      public Size(double width) : this() { Width = width; }
    }

    public class Counter
    {
      public int Value { get; protected set; }
      public void Set(int value) { Value = value; }
    }

    public class Ticket
    {
      [XmlSerializeNonPublic]
      protected string statusName = "None";
      public string Status { get { return statusName; } set { statusName = value; } }
      /// <summary>
      /// The collection has a private setter and Counter.Value a protected one; both must come
      /// back.
      /// </summary>
      public ObservableCollection<Counter> Counters { get; private set; } = new ObservableCollection<Counter> { new Counter() };
      public Size[] Sizes { get; private set; }
      public DateTime Created { get; set; }
      public string Name;
      [XmlIgnore]
      public string Scratch = "kept";
      public Ticket() { }
      public Ticket(int value) { Counters[0].Set(value); Sizes = new[] { new Size(2.5) }; }
    }

    [Fact]
    public void XmlKeepsNonPublicSettersAndMarkedMembers()
    {
      string file = Path.Combine(Path.GetTempPath(), "TubeStorageTests", Guid.NewGuid().ToString(), "ticket.xml");
      // The non-ASCII letter checks that HighAscii encoding keeps it. Scratch is XmlIgnore, so the
      // copy keeps its initial "kept".
      var ticket = new Ticket(42) { Name = "Rolle \u00e4", Status = "SEALED", Scratch = "dropped", Created = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc) };

      CustomXmlSerializer.SerializeToFile(ticket, file, CustomXmlSerializer.EncodingEnum.HighAscii, "Test", "1.0", FileOptions.WriteThrough);
      var copy = CustomXmlDeserializer.DeserializeTypeFile<Ticket>(file, CustomXmlSerializer.EncodingEnum.HighAscii);

      Assert.Equal("SEALED", copy.Status);
      Assert.Equal(42, Assert.Single(copy.Counters).Value);
      Assert.Equal(2.5, Assert.Single(copy.Sizes).Width);
      Assert.Equal(ticket.Created, copy.Created);
      Assert.Equal("Rolle \u00e4", copy.Name);
      Assert.Equal("kept", copy.Scratch);
      Directory.Delete(Path.GetDirectoryName(file), true);
    }

    public class Item : DirectoryItem
    {
      public DateTime Created { get; set; }
      public string Title;
      [XmlIgnore]
      public DateTime CreationDate => Created;
      [XmlIgnore]
      public string FileNameWithoutExt { get; set; }
    }

    class Queues : QLinkWatchingDirectories
    {
      public WatchingDirectoryQueue<Item> Sealed;
      public Queues(string root) : base(root) { CreateQueues(); }
      protected override void CreateQueues()
      {
        // The queue's folder is sealed under the shared root, so both Queues objects watch one
        // folder.
        Sealed = CreateQueue(Path.Combine(Root, "sealed"), "TestMachine", "Sealed rolls");
      }
    }

    [Fact]
    public void WatchingQueueSeesItemsWrittenIntoItsFolder()
    {
      string root = Path.Combine(Path.GetTempPath(), "TubeStorageTests", Guid.NewGuid().ToString());
      var writerSide = new Queues(root);
      var readerSide = new Queues(root);
      using (var changed = new ManualResetEventSlim())
      {
        readerSide.Sealed.Changed += q => changed.Set();
        writerSide.Sealed.Enqueue(new Item { FileNameWithoutExt = "second", Title = "B", Created = new DateTime(2024, 2, 1) });
        writerSide.Sealed.Enqueue(new Item { FileNameWithoutExt = "first", Title = "A", Created = new DateTime(2024, 1, 1) });
        // Changed is raised on the reader side; the wait is capped at 10 seconds.
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));

        var items = readerSide.Sealed.Items;
        // The items were enqueued second then first, yet come back first then second, which is
        // both the Created order and the name order.
        Assert.Equal(new[] { "first", "second" }, new[] { items[0].FileNameWithoutExt, items[1].FileNameWithoutExt });
        Assert.Equal("A", items[0].Title);

        readerSide.Sealed.Remove(items[0]);
        // Removing on the reader side leaves only second in the writer side's Items right after.
        Assert.Equal("second", Assert.Single(writerSide.Sealed.Items).FileNameWithoutExt);
      }
      // Both queues are disposed before the root is deleted, so no watcher runs on the folder
      // being removed.
      writerSide.Sealed.Dispose();
      readerSide.Sealed.Dispose();
      Directory.Delete(root, true);
    }
  }
}
