/*
 * Models roll direction as a closed set of instances rather than an enum, each with a code name,
 * an integer value and a display name. Every constructor call registers its instance in static
 * lookup tables, and the explicit conversions from string, int and the configuration enum resolve
 * against those tables. The TypeConverter reuses the string conversions so property text maps to
 * and from instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace TubeWpfControls.RollMap
{
	/// <summary>
	/// ConvertFrom casts the value to string, so empty or whitespace text yields Default and
	/// unrecognised text throws InvalidCastException; ConvertTo writes the code name such as
	/// "LeftToRight", not the display name, and returns null for a null value.
	/// </summary>
	public class RollDirectionConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return (RollDirection)(String)value;
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (value != null)
				return (String)(RollDirection)value;
			return null;
		}
	}

	[TypeConverter(typeof(RollDirectionConverter))]
	public sealed class RollDirection
	{
		/// <summary>
		/// Static fields initialise in textual order, so these lists and dictionaries must stay
		/// above LeftRight and RightLeft, whose constructors write into them.
		/// </summary>
		private static readonly List<string> GUINamesList = new List<string>();
		private static string[] GUINamesStrings = null;
		private readonly string name;
		private readonly int value;
		private readonly string defaultGUIName;

		private static readonly Dictionary<string, RollDirection> instanceName = new Dictionary<string, RollDirection>();
		private static readonly Dictionary<string, RollDirection> instanceGUI = new Dictionary<string, RollDirection>();
		private static readonly Dictionary<int, RollDirection> instanceValue = new Dictionary<int, RollDirection>();

		public static readonly RollDirection LeftRight = new RollDirection(0, "LeftToRight", "Left to right");
		public static readonly RollDirection RightLeft = new RollDirection(1, "RightToLeft", "Right to left");
		public static readonly RollDirection Default = LeftRight;

		private RollDirection(int value, String name, String GUI)
		{
			this.name = name;
			this.value = value;
			this.defaultGUIName = GUI;
			// Keys are lower-cased so lookups ignore case: "lefttoright" and "LEFT TO RIGHT" both
			// resolve to LeftRight.
			instanceName[name.ToLowerInvariant()] = this;
			instanceValue[value] = this;
			instanceGUI[GUI.ToLowerInvariant()] = this;
			GUINamesList.Add(GUI);
		}

		public override string ToString()
		{
			return name;
		}

		public string ToGuiString()
		{
			return defaultGUIName;
		}

		public static explicit operator string(RollDirection rollDirection)
		{
			return rollDirection.name;
		}

		public static explicit operator RollDirection(string str)
		{
			if (String.IsNullOrWhiteSpace(str))
				return RollDirection.Default;
			RollDirection rs;
			if (RollDirection.instanceName.TryGetValue(str.ToLowerInvariant(), out rs))
				return rs;
			else if (RollDirection.instanceGUI.TryGetValue(str.ToLowerInvariant(), out rs))
				return rs;
			// Text matching neither a code name nor a display name is rejected rather than
			// replaced by Default.
			throw new InvalidCastException();
		}

		/// <summary>
		/// 0 gives LeftRight, 1 gives RightLeft, and any other integer throws InvalidCastException.
		/// </summary>
		public static explicit operator RollDirection(int val)
		{
			RollDirection rs;
			if (RollDirection.instanceValue.TryGetValue(val, out rs))
				return rs;
			throw new InvalidCastException();
		}

		/// <summary>
		/// The roll map settings' direction (TubeBase) is the same thing by value.
		/// </summary>
		public static explicit operator RollDirection(TubeBase.nqRollMapConfiguration.RollmapSettingsRollDirection val) => (RollDirection)(int)val;

		public static explicit operator TubeBase.nqRollMapConfiguration.RollmapSettingsRollDirection(RollDirection rollDirection) => (TubeBase.nqRollMapConfiguration.RollmapSettingsRollDirection)rollDirection.value;

		public static string[] GUINames()
		{
			// Built on the first call and the same array is returned afterwards, holding the
			// display names in construction order: "Left to right", then "Right to left".
			if (GUINamesStrings == null)
				GUINamesStrings = GUINamesList.ToArray();
			return GUINamesStrings;
		}
	}
}
