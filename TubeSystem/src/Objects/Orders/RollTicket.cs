/*
 * Describes one inspected roll and its repeat geometry. RepeatConfig carries repeat and lane sizes
 * and can rescale them into pixel units. RollTicket carries names, counters and lifecycle
 * timestamps, copies itself through SetValues, and persists as a DataContractSerializer XML string
 * that the binary path wraps as one length-prefixed string. Order status is kept as its string
 * name, and nqOrderStatusConverter offers the same string mapping to TypeConverter users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using TubeStorage.Binary;
using TubeStorage.Persistence;
using TubeStorage.Xml;

namespace TubeSystem.Objects.Orders
{
	/// <summary>
	/// Pairs a waste bit mask with the repeat geometry it applies to; the mask starts with no bits
	/// set.
	/// </summary>
	public class WasteInfo
	{
		public UInt32 WasteMask = 0;
		public RepeatConfig RepeatConfig;
	}

	/// <summary>
	/// Horizontal extent of one lane as a left edge and a width. The values are fixed after
	/// construction, so ScaleToWidth builds scaled copies instead of changing them.
	/// </summary>
	[Serializable]
	public struct LaneSize
	{
		public double Left { get; private set; }
		public double Width { get; private set; }

		public LaneSize(double aLeft, double aWidth)
			: this()
		{
			Left = aLeft;
			Width = aWidth;
		}
	}

	[Serializable]
	public class RepeatConfig
	{
		public RepeatConfig()
		{
		}

		/// <summary>
		/// Clones aLanes so later changes to the caller's array do not reach this config, which
		/// means aLanes must not be null here. LaneCount is stored as given and is not compared
		/// with the length of aLanes.
		/// </summary>
		public RepeatConfig(double aRepeatHeight, double aRepeatWidth,double aResolution, int aLaneCount, int aImagesPerLane,
				bool aRotateLiveImage, LaneSize[] aLanes)
		{
			RepeatHeight = aRepeatHeight;
			RepeatWidth = aRepeatWidth;
			Resolution = aResolution;
			LaneCount = aLaneCount;
			ImagesPerLane = aImagesPerLane;
			RotateLiveImage = aRotateLiveImage;
			Lanes = (LaneSize[])aLanes.Clone();
		}

		public RepeatConfig(RepeatConfig other)
		{
			RepeatHeight = other.RepeatHeight;
			RepeatWidth = other.RepeatWidth;
			Resolution = other.Resolution;
			LaneCount = other.LaneCount;
			ImagesPerLane = other.ImagesPerLane;
			RotateLiveImage = other.RotateLiveImage;

			// Unlike the other constructor, this one accepts a null Lanes, which stays null.
			Lanes = (LaneSize[])(other.Lanes != null ? other.Lanes.Clone() : null);
		}

		public double RepeatHeight { get; private set; }
		public double RepeatWidth { get; private set; }
		public double Resolution { get; private set; }
		public int LaneCount { get; private set; }
		public int ImagesPerLane { get; private set; }
		public bool RotateLiveImage { get; private set; }
		public LaneSize[] Lanes { get; private set; }

		/// <summary>
		/// Cache for InPixels, filled on the first read; the properties have private setters, so
		/// the cached copy is reused afterwards.
		/// </summary>
		RepeatConfig inPixels;
		[XmlIgnore]
		public RepeatConfig InPixels
		{
			get
			{
				// Scaling to RepeatWidth / Resolution makes the ratio equal to Resolution, so
				// every length is divided by it and the result's Resolution becomes 1. Example:
				// RepeatWidth 500 with Resolution 0.25 gives width 2000, ratio 0.25, RepeatWidth
				// 2000 and Resolution 1. If ScaleToWidth returns null, the cache stays null and is
				// rebuilt on the next read.
				if (inPixels == null)
					inPixels = ScaleToWidth(RepeatWidth / Resolution);

				return inPixels;
			}
		}
		/// <summary>
		/// Divides every length, lane edges included, by ratio = RepeatWidth / width, so the copy's
		/// RepeatWidth equals width; counts and the rotate flag are copied unchanged. Example:
		/// RepeatWidth 500 scaled to width 1000 gives ratio 0.5, so a RepeatHeight of 300 becomes
		/// 600. Lanes must be non-null because LaneSizesPx reads its length.
		/// </summary>
		public RepeatConfig ScaleToWidth(double width)
		{
			double ratio = RepeatWidth / width;

			// A zero ratio, from a RepeatWidth of 0 or an infinite width, would make every
			// division infinite, so no copy is made and null is returned.
			if (ratio == 0.0)
				return null;

			return new RepeatConfig()
			{
				RepeatHeight = RepeatHeight / ratio,
				RepeatWidth = RepeatWidth / ratio,
				Resolution = Resolution / ratio,
				RotateLiveImage = RotateLiveImage,
				LaneCount = LaneCount,
				ImagesPerLane = ImagesPerLane,
				Lanes = LaneSizesPx(Lanes, ratio)
			};
		}

		/// <summary>
		/// The second argument is the divisor, not a resolution. Each lane's Left and Width are
		/// divided by it into a new array, and the input array is left untouched.
		/// </summary>
		static LaneSize[] LaneSizesPx(LaneSize[] value, double aResolution)
		{
			var dolly = new List<LaneSize>();

			for (int i = 0; i < value.Length; ++i)
			{
				dolly.Add(new LaneSize(value[i].Left / aResolution, value[i].Width / aResolution));
			}

			return dolly.ToArray();
		}
	}

	[Serializable]
	public class RollTicket : IBinaryAccess, DirectoryItem
	{
		#region Naming
		public const string PublicName = "OrderPart";
		/// <summary>
		/// Stored form of the order status. OrderStatus converts to and from this string, and
		/// XmlSerializeNonPublic lets the XML layer include this protected field. It starts as the
		/// name of the default status.
		/// </summary>
		[XmlSerializeNonPublic]
		protected string OrderStatusName = nqOrderStatus.Default.ToString();
		#endregion Naming

		#region Public Static
		/// <summary>
		/// Placeholder ticket. RollNumber 0 makes RollName return the product name, and the Guid
		/// constructor leaves the timestamps at DateTime's default.
		/// </summary>
		public static readonly RollTicket Dummy = new RollTicket("No Roll Loaded", 0, default(Guid)) { InspectionMachineSerialNumber = String.Empty };
		#endregion

		#region Ctor & Dtor
		public RollTicket(String aProductName, int aRollNumber, RepeatConfig config)
		{
			// One DateTime.Now read feeds both creation times, so the local and UTC values
			// describe the same instant. A fresh GUID string becomes RollId.
			DateTime aNow;

			this.LocalCreationTime = aNow = DateTime.Now;
			this.UtcCreationTime = aNow.ToUniversalTime();

			this.RollId = Guid.NewGuid().ToString();
			this.ProductName = aProductName;
			this.RollNumber = aRollNumber;

			OrderStatus = nqOrderStatus.None;

			this.RepeatConfig = config;
		}

		/// <summary>
		/// Used by Clone and by deserialization; the status stays at the default name from the
		/// field initializer.
		/// </summary>
		public RollTicket()
		{ }

		/// <summary>
		/// Sets no timestamps, so they remain DateTime.MinValue, and the status stays at the
		/// field-initializer default rather than None.
		/// </summary>
		public RollTicket(String aProductName, int aRollNumber, Guid id)
		{
			this.ProductName = aProductName;
			this.RollNumber = aRollNumber;
			this.RollId = id.ToString();
		}
		#endregion

		#region Properties
		public String TicketName { get; set; }
		public String Operator { get; set; }
		public String RollId { get; set; }
		public RepeatConfig RepeatConfig { get; set; }
		[XmlIgnore]
		public String RollName
		{
			get
			{
				// Roll 0 falls back to the product name; for example, RollNumber 7 gives "Roll 7".
				return RollNumber == 0 ? ProductName : String.Format("Roll {0}", RollNumber);
			}
		}
		public String ProductName { get; set; }
		public Int32 RollNumber { get; set; }
		public Int32 RepeatCounter { get; set; }
		public Int32 DefectCounter { get; set; }
		public Int32 InspectionOffCounter { get; set; }
		public Int32 DefectDuringInspectionOffCounter { get; set; }
		public String AbsoluteDirectory { get; set; }
		public String RelativeDirectory { get; set; }
		public String InspectionMachineSerialNumber { get; set; }
		public DateTime LocalCreationTime { get; set; }
		public DateTime UtcCreationTime { get; set; }
		public DateTime LocalFinishTime { get; set; }
		public DateTime UtcFinishTime { get; set; }
		public DateTime LocalSealedTime { get; set; }
		public DateTime UtcSealedTime { get; set; }
		public DateTime LocalSkippedTime { get; set; }
		public DateTime UtcSkippedTime { get; set; }
		public DateTime LocalGarbageTime { get; set; }
		public DateTime UtcGarbageTime { get; set; }
        /// <summary>
        /// RepeatCounter times RepeatHeight, divided by 1000; for example, 500 repeats of height
        /// 600 give 300. RepeatConfig must be set.
        /// </summary>
        [XmlIgnore]
        public Double TotalLength_m { get { return RepeatCounter * RepeatConfig.RepeatHeight / 1000.0; } }
		
		/// <summary>
		/// Not serialized itself. Reads and writes go through OrderStatusName using nqOrderStatus's
		/// explicit string conversions.
		/// </summary>
		[XmlIgnore]
		public nqOrderStatus OrderStatus
		{
			get
			{
				return (nqOrderStatus)OrderStatusName;
			}
			set
			{
				OrderStatusName = (string)value;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Copies through SetValues, so the four counters and FileNameWithoutExt are not carried
		/// over and start at their defaults in the copy.
		/// </summary>
		public RollTicket Clone()
		{
			var dolly = new RollTicket();
			dolly.SetValues(this);

			return dolly;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// RepeatConfig is deep-copied through its copy constructor. When the source has none, this
		/// instance keeps whatever RepeatConfig it already had.
		/// </summary>
		private void SetValues(RollTicket other)
		{
			this.TicketName = other.TicketName;
			this.Operator = other.Operator;
			this.RollId = other.RollId;
			this.ProductName = other.ProductName;
			this.RollNumber = other.RollNumber;
			this.AbsoluteDirectory = other.AbsoluteDirectory;
			this.RelativeDirectory = other.RelativeDirectory;
			this.InspectionMachineSerialNumber = other.InspectionMachineSerialNumber;
			this.LocalCreationTime = other.LocalCreationTime;
			this.UtcCreationTime = other.UtcCreationTime;
			this.LocalFinishTime = other.LocalFinishTime;
			this.UtcFinishTime = other.UtcFinishTime;
			this.LocalSealedTime = other.LocalSealedTime;
			this.UtcSealedTime = other.UtcSealedTime;
			this.LocalSkippedTime = other.LocalSkippedTime;
			this.UtcSkippedTime = other.UtcSkippedTime;
			this.LocalGarbageTime = other.LocalGarbageTime;
			this.UtcGarbageTime = other.UtcGarbageTime;
			
			this.OrderStatus = other.OrderStatus;

			if (other.RepeatConfig != null)
			{
				this.RepeatConfig = new RepeatConfig(other.RepeatConfig);
			}
		}
		#endregion

		#region Overrides
		public override string ToString()
		{
			return this.TicketName;
		}
		#endregion

		#region Serialization
		/// <summary>
		/// Serializes to XML in memory, rewinds to the start and reads the bytes back as text. Load
		/// reverses this by encoding the text as UTF-8.
		/// </summary>
		public String Store()
		{
			using (var ms = new MemoryStream())
			{
				var ser = new DataContractSerializer(typeof(RollTicket));

				ser.WriteObject(ms, this);

				ms.Position = 0;
				using (StreamReader rd = new StreamReader(ms))
				{
					return rd.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Reads into a new object and copies via SetValues plus the counters, so the other fields
		/// SetValues skips keep their current values here.
		/// </summary>
		public void Load(string data)
		{
			using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
			{
				var ser = new DataContractSerializer(typeof(RollTicket));

				var loaded = (RollTicket)ser.ReadObject(ms);
				this.SetValues(loaded);
				this.RepeatCounter = loaded.RepeatCounter;
				this.DefectCounter = loaded.DefectCounter;
				this.InspectionOffCounter = loaded.InspectionOffCounter;
				this.DefectDuringInspectionOffCounter = loaded.DefectDuringInspectionOffCounter;
			}
		}
		#endregion
		#region IBinaryAccess

		/// <summary>
		/// BinaryWriter.Write(string) writes a length prefix before the text, and BinaryRead's
		/// ReadString relies on that prefix. Both methods report -1 as the size, alongside
		/// IsFixedSize being false.
		/// </summary>
		int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
		{
			writer.Write(this.Store());
			return this._fixedStorageSize;
		}

		int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
		{
			this.Load(reader.ReadString());
			return this._fixedStorageSize;
		}

		short IBinaryBase.Version { get { return this._version; } set { /*never app managed version*/ } }

		bool IBinaryBase.IsFixedSize
		{
			get { return false; }
		}

		int IBinaryBase.StorageSize
		{
			get { return this._fixedStorageSize; }
		}
		#endregion

		#region DirectiryItem properties
		/// <summary>
		/// Exposes the local creation time, not the UTC one.
		/// </summary>
		[XmlIgnore]
		public DateTime CreationDate { get { return this.LocalCreationTime; } }

		private String fileNameWithoutExt;
		[XmlIgnore]
		public String FileNameWithoutExt
		{
			// Falls back to TicketName when no explicit name has been set.
			get { return this.fileNameWithoutExt ?? this.TicketName; }
			set { this.fileNameWithoutExt = value; }
		}
		#endregion

		#region private Fields
		short _version = 0;
		private Int32 _fixedStorageSize = -1;
		#endregion
	}

	/// <summary>
	/// Lets TypeConverter-based code map between strings and nqOrderStatus using the same explicit
	/// casts that OrderStatus uses. Only string is accepted in either direction.
	/// </summary>
	public class nqOrderStatusConverter : System.ComponentModel.TypeConverter
	{
		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			return (nqOrderStatus)(string)value;
		}
		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string);
		}
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			// A null value converts to null instead of going through the cast.
			return value != null ? (string)(nqOrderStatus)value : null;
		}
	}
}
