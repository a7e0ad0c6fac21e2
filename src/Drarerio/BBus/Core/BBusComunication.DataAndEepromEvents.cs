/*
 * Exposes the class's events through custom accessors that keep each subscriber list in a backing
 * delegate field and update it without locks. Every add and remove goes through the two generic
 * helpers, which build a new delegate and publish it with a compare-and-swap.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        public event EventHandler<DataReceivedEventArgs> DataReceivedEvent
        {
            // Passing the field by reference lets one helper update whichever backing field the
            // event uses.
            add { AddHandler(ref dataReceivedEventHandler, value); }
            remove { RemoveHandler(ref dataReceivedEventHandler, value); }
        }

        public event MyEventHandler debugEvent
        {
            add { AddHandler(ref debugHandler, value); }
            remove { RemoveHandler(ref debugHandler, value); }
        }

        public event DimmerStatusChangedHandler DimmerStatusChanged
        {
            add { AddHandler(ref dimmerStatusChangedHandler, value); }
            remove { RemoveHandler(ref dimmerStatusChangedHandler, value); }
        }

        public event EcoPowerValueEventHandler EcoPowerValueEvent
        {
            add { AddHandler(ref ecoPowerHandler, value); }
            remove { RemoveHandler(ref ecoPowerHandler, value); }
        }

        public event EEpromWriteOk EEpromWriteOkEvent
        {
            add { AddHandler(ref eepromWriteOkHandler, value); }
            remove { RemoveHandler(ref eepromWriteOkHandler, value); }
        }

        public event EndResetEEpromHandler EndResetEEprom
        {
            add { AddHandler(ref eepromResetEndHandler, value); }
            remove { RemoveHandler(ref eepromResetEndHandler, value); }
        }

        public event ErrorResetEEpromHandler ErrorResetEEpromEvent
        {
            add { AddHandler(ref eepromResetErrorHandler, value); }
            remove { RemoveHandler(ref eepromResetErrorHandler, value); }
        }

        /// <summary>
        /// Combines the handler into a snapshot and stores the result only if the field still holds
        /// that snapshot. Otherwise CompareExchange returns the newer value, which becomes the next
        /// snapshot. Combining into a null field yields just the new handler.
        /// </summary>
        private static void AddHandler<T>(ref T field, T value) where T : Delegate
        {
            T current = field;
            T seen;
            do
            {
                seen = current;
                T combined = (T)Delegate.Combine(seen, value);
                current = Interlocked.CompareExchange(ref field, combined, seen);
            }
            while (current != seen);
        }

        private static void RemoveHandler<T>(ref T field, T value) where T : Delegate
        {
            T current = field;
            T seen;
            do
            {
                seen = current;
                // Delegate.Remove drops the last matching occurrence and leaves the list unchanged
                // if the handler is absent. It gives null once the last subscriber is gone,
                // returning the field to its unsubscribed state.
                T reduced = (T)Delegate.Remove(seen, value);
                current = Interlocked.CompareExchange(ref field, reduced, seen);
            }
            while (current != seen);
        }
    }
}
