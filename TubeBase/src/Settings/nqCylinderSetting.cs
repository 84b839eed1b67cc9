using System;
using System.Collections.Generic;
using System.Linq;

namespace TubeBase
{
    /// <summary>
    /// A printing cylinder: its length as the user entered it and the correction that the
    /// traversing camera's images showed.
    /// </summary>
    public class nqCylinderSetting
    {
        public string Name;
        public double UserEnteredLength_mm;
        public double LengthOffset_mm;

        /// <summary>
        /// The distance the web moves in one turn of the cylinder.
        /// </summary>
        public double RealLength_mm
        {
            get { return UserEnteredLength_mm + LengthOffset_mm; }
        }
    }

    /// <summary>
    /// The cylinders of the machine (a file of their own beside ini.xml).
    /// </summary>
    public class nqCylinderSettings : List<nqCylinderSetting>
    {
        /// <summary>
        /// The cylinder of that name; none for none.
        /// </summary>
        public nqCylinderSetting ElementFromName(string aName)
        {
            return aName == null ? null : this.FirstOrDefault(c => c.Name == aName);
        }

        /// <summary>
        /// By name, as the lists show them.
        /// </summary>
        public List<nqCylinderSetting> ToSortedList()
        {
            return this.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
