using System;
using System.Xml.Serialization;

namespace TubeSystem.Objects
{	
	/// <summary>
	/// Summary description for nqLaneState.
	/// </summary>
	[Flags]
	public enum nqLaneState
	{
		/// <summary>
		/// Flags: a lane can be both user-disabled and selected.
		/// </summary>
		lsNormal = 0,
		lsUserDisabled = 1,
		lsUserSelected = 2,
	}
}
