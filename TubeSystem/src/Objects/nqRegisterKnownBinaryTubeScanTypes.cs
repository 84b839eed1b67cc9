/*
 * Builds, once, a binary type registry that pairs each persisted tube-scan type with a number from
 * 1 to 19, including the array forms of three list types. The first read of Instance runs
 * GetInstance and caches the result in the public mInstance field.
 */
using TubeStorage.Binary;
using TubeSystem.Workflow.NetCounters;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Objects
{
	public class nqRegisterKnownBinaryTubeScanTypes
	{
		public static BinaryTypeDef mInstance;
		public static BinaryTypeDef Instance
		{
			get { mInstance = mInstance ?? GetInstance(); return mInstance; }
		}

		private static BinaryTypeDef GetInstance()
		{
			// Registers into the shared BinaryTypeDef.Instance rather than a new object, so these
			// entries appear wherever that shared definition is used. Each number must stay paired
			// with its type.
			var dolly = BinaryTypeDef.Instance;
		
			dolly.RegisterType(typeof(DefectsData), 1);
			dolly.RegisterType(typeof(nqLaneDisabledStartStop), 2);
			dolly.RegisterType(typeof(nqListLaneDisabled), 3);
			dolly.RegisterType(typeof(nqListLaneDisabled[]), 4);
			dolly.RegisterType(typeof(nqWasteStartStop), 5);
			dolly.RegisterType(typeof(nqListLaneWaste), 6);
			dolly.RegisterType(typeof(nqListLaneWaste[]), 7);
			dolly.RegisterType(typeof(nqDefectBookmarksData), 8);
			dolly.RegisterType(typeof(nqOffOn), 9);
			dolly.RegisterType(typeof(nqListOffOn), 10);
			dolly.RegisterType(typeof(LaneError), 11);
			dolly.RegisterType(typeof(nqListLaneError), 12);
			dolly.RegisterType(typeof(nqListLaneError[]), 13);
			dolly.RegisterType(typeof(DefectWorkflowData), 14);
			dolly.RegisterType(typeof(nqListUserWasteZone), 15);
			dolly.RegisterType(typeof(nqUserWasteZone), 16);

			dolly.RegisterType(typeof(LaneNetCountersSupport), 17);
			dolly.RegisterType(typeof(WebNetCountersSupport), 18);
			dolly.RegisterType(typeof(RollTicket), 19);

			return dolly;
		}
	}
}
