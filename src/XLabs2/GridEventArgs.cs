/*
 * Carries one typed value to event handlers as event data.
 */
using System;

namespace XLabs2
{
    public class GridEventArgs<T> : EventArgs
    {
        public GridEventArgs(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Only the constructor assigns it, so handlers cannot reassign it.
        /// </summary>
        public T Value { get; private set; }
    }
}
