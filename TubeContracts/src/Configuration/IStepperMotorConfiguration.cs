/*
 * Exposes one read-only value, the safety distance from the stepper motor's limits, counted in
 * steps.
 */
namespace TubeContracts.Configuration
{
    public interface IStepperMotorConfiguration
    {
        int SafetyDistanceFromLimitsInSteps { get; }
    }
}
