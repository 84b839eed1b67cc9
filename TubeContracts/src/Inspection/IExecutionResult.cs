/*
 * Result of a timed run: a failure flag and message, iteration count, total and average times, and
 * a formatted text form.
 */
using System;

namespace TubeContracts.Inspection
{
    public interface IExecutionResult
    {
        bool HasFailed { get; }
        int Iterations { get; }
        TimeSpan AverageExecutionTime { get; }
        TimeSpan TotalExecutionTime { get; }
        string FailureMessage { get; }
        string ToFormattedString();
    }
}
