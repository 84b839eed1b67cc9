/*
 * Selects which distance measurements get a protocol entry, from every measurement through
 * fractions of good ones to defects only or none.
 */
namespace TubeContracts.Enums
{
    public enum DistanceMonitoringProtocolEntryFrequency
    {
        AllMeasurements,
        HalfOfGoods,
        ThirdOfGoods,
        QuarterOfGoods,
        FifthOfGoods,
        TenthOfGoods,
        DefectsOnly,
        Disabled
    }
}
