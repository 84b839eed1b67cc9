namespace TubeBase
{
    /// <summary>
    /// What a template generation is asked to make: the min/max images, the inspection zones or
    /// both, each into the buffer set not in use (the shadow set or the normal one), for these lanes.
    /// </summary>
    public class nqTemplateGeneratorInput
    {
        public bool CalculateMinMaxTemplates { get; set; }
        public bool CalculateInspectionZonesTemplates { get; set; }
        public bool CalculateMinMaxUseShadowBuffer { get; set; }
        public bool CalculateInspectionZonesUseShadowBuffer { get; set; }
        public LANEstruc[] Lanes { get; set; }
    }

    /// <summary>
    /// What a template generation made, and in which buffer set; Failed when it broke off.
    /// </summary>
    public class nqTemplateGeneratorResult
    {
        public bool NewMinMaxReady { get; set; }
        public bool NewMinMaxUseShadowBuffer { get; set; }
        public bool NewInspectionZonesReady { get; set; }
        public bool NewInspectionZonesUseShadowBuffer { get; set; }
        public LANEstruc[] NewInspectionZonesLanes { get; set; }
        public bool Failed { get; set; }
        public int[] testValues { get; set; }
    }
}
