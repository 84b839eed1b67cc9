/*
 * Implements an order status as a closed set of named instances, like an enum that also carries a
 * display name and an internal number. Each private constructor call registers its instance in a
 * lowercase name map, a lowercase display-name map, a value map and the display-name list. Lookups
 * therefore work only once the static initialisers have run. Conversions from string or int use
 * these maps and throw InvalidCastException on a miss, while GUINames serves the display names to
 * a property grid.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;


namespace TubeSystem.Objects.Orders
{	
	/// <summary>
	/// Summary description for nqOrderStatus.
	/// </summary>
	[ TypeConverter(typeof(nqOrderStatusConverter))]
	public sealed class nqOrderStatus
	{
		private readonly string name;
		private readonly int value;
        private readonly string defaultGUIName;
        private readonly uint internalValue; 
		
		// Entries for quick access:
		private static readonly List<string> GUINamesList = new List<string>();
		static private string[] GUINamesStrings = null;
		private static readonly Dictionary<string, nqOrderStatus> instanceName = new Dictionary<string, nqOrderStatus>();
		private static readonly Dictionary<string, nqOrderStatus> instanceGUI = new Dictionary<string, nqOrderStatus>();
		private static readonly Dictionary<int, nqOrderStatus> instanceValue = new Dictionary<int, nqOrderStatus>();
		
		// Define the instances:
		public static readonly nqOrderStatus None = new nqOrderStatus(0, "NONE", "None", 0);
		public static readonly nqOrderStatus Sealed = new nqOrderStatus(1, "SEALED", "Sealed", 1);
		public static readonly nqOrderStatus Skipped = new nqOrderStatus(1, "SKIPPED", "Skipped", 2);
		public static readonly nqOrderStatus Deleted = new nqOrderStatus(1, "DELETED", "Deleted", 3);
        /// <summary>
        /// Default is declared after None, so textual-order initialisation gives it the None
        /// instance rather than null.
        /// </summary>
        public static readonly nqOrderStatus Default = None;
     
		/// <summary>
		/// Registration runs during static field initialisation, which goes in textual order, so
		/// the lookup maps are declared before the instances.
		/// </summary>
		private nqOrderStatus(int value, string name, string GUI, uint InternalValue)
		{
			this.name = name;
			this.value = value;
            this.defaultGUIName = GUI;
            this.internalValue = InternalValue;
			
			// Register instances:
			instanceName[name.ToLowerInvariant()] = this;
			instanceValue[value] = this;
			instanceGUI[GUI.ToLowerInvariant()] = this;
			GUINamesList.Add(GUI);
		}
		public override string ToString() { return name; }
        public string ToGuiString() { return defaultGUIName; }

        /// <summary>
        /// Returns all Enum Gui values. 
        /// This function is used a data source for the PropertyGrid. 
        /// </summary>
        static public string[] GUINames()
		{
            // The array is built from the list on the first call and reused afterwards; the list
            // grows only in the private constructor, so the cached copy stays complete.
            if (GUINamesStrings == null)
            {
                GUINamesStrings = GUINamesList.ToArray();
            }
            return GUINamesStrings;
		}
                
        // Define string conversions:
		public static explicit operator string(nqOrderStatus nqOrderStatus)
		{
			return nqOrderStatus.name;
		}
		public static explicit operator nqOrderStatus(string str)
		{
            // Null, empty or whitespace input yields Default instead of throwing, so "  " converts
            // to None.
            if (string.IsNullOrWhiteSpace(str))
            {
                return Default;
            }  
			else
			{
                nqOrderStatus result;
			    // Internal names are tried before display names, both case-insensitively, so
			    // "sealed" and "SEALED" both resolve to Sealed.
			    if (instanceName.TryGetValue(str.ToLowerInvariant(), out result)) return result;
                if (instanceGUI.TryGetValue(str.ToLowerInvariant(), out result)) return result;
		    }
		    throw new InvalidCastException(); 
		}
        // Define value conversions:
	    public static explicit operator nqOrderStatus(Int32 val)
	    {
		    nqOrderStatus result;
            // Only the int value given to the constructor is matched here; InternalValue is not
            // consulted.
            if (instanceValue.TryGetValue(val, out result)) return result;
		    throw new InvalidCastException(); 
	    }

        /// <summary>
        /// XmlIgnore keeps InternalValue out of XmlSerializer output.
        /// </summary>
        [XmlIgnore]
        public uint InternalValue 
        { 
            get
            {
                return this.internalValue;
            }

        }
	}
	
	
	
	
}
