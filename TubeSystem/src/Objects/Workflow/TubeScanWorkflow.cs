/*
 * Bundles a roll ticket with user waste zones and user-disabled lane numbers. LoadFromFile reads
 * them with CustomXmlDeserializer, using the options named in the class attribute.
 */
using System;
using System.Collections.Generic;
using TubeStorage.Binary;
using System.Xml.Serialization;
using TubeStorage.Xml;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Objects.Workflow
{
	[CustomXmlSerializationOptions(loggingExceptions: false, runningBinaryFormatter: true, useBinaryFormatterIfFailureOnFirstTry: false)]
	public class TubeScanWorkflow
	{
		public RollTicket OrderPart;
		public List<nqUserWasteZone> UserWasteZones;
		public Int32[] UserDisabledLanes;

		public static TubeScanWorkflow LoadFromFile(string fullPath)
		{
			return CustomXmlDeserializer.DeserializeTypeFile<TubeScanWorkflow>(fullPath);
		}
	}
}
