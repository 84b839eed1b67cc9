using System;
using System.Collections.Generic;
using System.Linq;

namespace TubeBase
{
    /// <summary>
    /// The last values of a measured quantity (e.g. the repeat height in lines) and their average.
    /// Push accepts a value only within the tolerance (a fraction of the average); PushOnly takes
    /// it as it is. EvtAverageValue tells the average changed.
    /// </summary>
    public class nqToleranceQueue<TValue, TAverage> where TValue : IConvertible
    {
        public delegate void AverageValueHandler(double aOldValue, double aNewValue);

        public event AverageValueHandler EvtAverageValue;

        private readonly Queue<double> values = new Queue<double>();
        private readonly int length;
        private readonly double tolerance;

        /// <param name="aLength">How many of the last accepted values the average takes.</param>
        /// <param name="aTolerance">How far (a fraction of the average) a pushed value may lie off.</param>
        /// <param name="aInitialValue">The value the queue starts with.</param>
        public nqToleranceQueue(int aLength, double aTolerance, TValue aInitialValue)
        {
            length = aLength;
            tolerance = aTolerance;
            Add(aInitialValue.ToDouble(null));
        }

        public double AverageValue { get; private set; }

        public double LastAcceptedValue { get; private set; }

        /// <summary>
        /// Takes the value if it lies within the tolerance of the average; true when it did.
        /// </summary>
        public bool Push(TValue aValue)
        {
            double value = aValue.ToDouble(null);
            if (Math.Abs(value - AverageValue) > tolerance * Math.Abs(AverageValue))
                return false;
            Add(value);
            return true;
        }

        /// <summary>
        /// Takes the value without asking the tolerance.
        /// </summary>
        public void PushOnly(TValue aValue)
        {
            Add(aValue.ToDouble(null));
        }

        private void Add(double aValue)
        {
            double old = AverageValue;
            lock (values)
            {
                values.Enqueue(aValue);
                while (values.Count > length)
                    values.Dequeue();
                LastAcceptedValue = aValue;
                AverageValue = values.Average();
            }
            if (AverageValue != old)
                EvtAverageValue?.Invoke(old, AverageValue);
        }
    }
}
