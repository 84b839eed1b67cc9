/*
 * Declares upgrade-state flags and result-returning start and stop delegates.
 */
using System;
using TubeInterop;


using TubeSystem.Objects;
using System.Runtime.CompilerServices;

namespace TubeSystem
{
	[Flags]
	public enum SystemUpgradeState
	{
		/// <summary>
		/// nusUnknown is zero, meaning no flags are set, so HasFlag(nusUnknown) returns true for
		/// any value.
		/// </summary>
		nusUnknown	= 0,
		nusNo		= 1,
		nusYes		= 2,
		before_4_20_0 = 4,
        before_5_5_0 = 8,
		ConfigurationFilesAreNotCurrent = 16,
		Error = 32,
	}

	public delegate T ThreadStartWithResult<T>();
	public delegate void ThreadStopWithResult<T>(T result);
	
}
