/*
 * Adapts a delegate to IProgress<T>: Report calls it directly on the reporting thread, and does
 * nothing when the delegate is null.
 */
using System;

namespace FenvaBex
{
    public class ProgressAction<T> : IProgress<T>
    {
        private readonly Action<T> action;

        public ProgressAction(Action<T> pAction)
        {
            action = pAction;
        }

        public void Report(T value)
        {
            if (action != null)
                action(value);
        }
    }
}
