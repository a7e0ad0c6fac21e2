/*
 * Seven public events hold subscriber lists for sensor vibration and for thermostat busy, offset,
 * humidity, humidity set point, temperature set point and status changes. Each event's add and
 * remove accessors replace that event's delegate field through an Interlocked.CompareExchange
 * retry loop instead of a lock. Delegates are immutable, so every accessor builds a fresh
 * invocation list from a snapshot. It publishes that list only if the field still holds the
 * snapshot, so concurrent subscribers cannot overwrite each other's changes. Nothing here invokes
 * the handlers; the accessors only change the fields.
 */
using System;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Subscriptions for this event are stored in the sensorVibrHandler field, which only these
        /// two accessors write in this file.
        /// </summary>
        public event SensorVibrHandler SensorVibrationEvent
        {
            // Adding never fails because another writer won the race; the loop repeats until its
            // own combined list is the one published.
            add
            {
                // The null start is only a placeholder; the first pass of the loop overwrites it
                // with the snapshot read on the next line.
                SensorVibrHandler sensorVibrHandler = null;
                // The snapshot is read once before the loop; later passes reuse the value
                // CompareExchange returns instead of reading the field again.
                SensorVibrHandler sensorVibrHandler2 = this.sensorVibrHandler;
                while (true)
                {
                    // The snapshot becomes the expected value that the field must still hold for
                    // the write to succeed.
                    sensorVibrHandler = sensorVibrHandler2;
                    // Delegate.Combine appends value after the existing handlers, so invocation
                    // follows subscription order. A null field yields just value, a null value
                    // leaves the list as it is, and the same handler added twice appears twice.
                    SensorVibrHandler value2 = (SensorVibrHandler)Delegate.Combine(sensorVibrHandler, value);
                    // CompareExchange writes value2 only if the field still equals the snapshot,
                    // and in every case returns what the field held just before the call.
                    sensorVibrHandler2 = Interlocked.CompareExchange(ref this.sensorVibrHandler, value2, sensorVibrHandler);
                    // Example: the field holds A and this thread builds A+B, but another thread
                    // stores A+C first. The exchange returns A+C, which differs from A, so nothing
                    // is written, and the next pass combines A+C with B into A+C+B.
                    if (object.ReferenceEquals(sensorVibrHandler2, sensorVibrHandler))
                    {
                        break;
                    }
                }
            }
            // Removal uses the same retry loop as add and differs only in calling Delegate.Remove.
            remove
            {
                SensorVibrHandler sensorVibrHandler = null;
                SensorVibrHandler sensorVibrHandler2 = this.sensorVibrHandler;
                while (true)
                {
                    sensorVibrHandler = sensorVibrHandler2;
                    // Delegate.Remove drops the last occurrence of value from the list. If value
                    // is not subscribed the list comes back unchanged, and removing the sole
                    // handler yields null, which leaves the event with no subscribers.
                    SensorVibrHandler value2 = (SensorVibrHandler)Delegate.Remove(sensorVibrHandler, value);
                    sensorVibrHandler2 = Interlocked.CompareExchange(ref this.sensorVibrHandler, value2, sensorVibrHandler);
                    // The comparison is by reference, so a different list with equal contents
                    // still counts as a concurrent change and forces a retry.
                    if (object.ReferenceEquals(sensorVibrHandler2, sensorVibrHandler))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// This event uses the same lock-free add and remove pattern as the vibration event,
        /// applied to the thermostatBusyHandler field.
        /// </summary>
        public event ThermostatBusyHandler ThermostatBusyEvent
        {
            add
            {
                ThermostatBusyHandler thermostatBusyHandler = null;
                ThermostatBusyHandler thermostatBusyHandler2 = this.thermostatBusyHandler;
                while (true)
                {
                    thermostatBusyHandler = thermostatBusyHandler2;
                    ThermostatBusyHandler value2 = (ThermostatBusyHandler)Delegate.Combine(thermostatBusyHandler, value);
                    // When another thread has swapped the field, the returned value becomes the
                    // next snapshot, so no extra read is needed.
                    thermostatBusyHandler2 = Interlocked.CompareExchange(ref this.thermostatBusyHandler, value2, thermostatBusyHandler);
                    if (object.ReferenceEquals(thermostatBusyHandler2, thermostatBusyHandler))
                    {
                        break;
                    }
                }
            }
            // Unsubscribing a handler that was never added still completes one successful
            // exchange, which writes back the same list.
            remove
            {
                ThermostatBusyHandler thermostatBusyHandler = null;
                ThermostatBusyHandler thermostatBusyHandler2 = this.thermostatBusyHandler;
                while (true)
                {
                    thermostatBusyHandler = thermostatBusyHandler2;
                    // A multicast value is removed only where its whole invocation list appears as
                    // a contiguous run in the current list; otherwise nothing is removed.
                    ThermostatBusyHandler value2 = (ThermostatBusyHandler)Delegate.Remove(thermostatBusyHandler, value);
                    thermostatBusyHandler2 = Interlocked.CompareExchange(ref this.thermostatBusyHandler, value2, thermostatBusyHandler);
                    if (object.ReferenceEquals(thermostatBusyHandler2, thermostatBusyHandler))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Offset subscribers live in the thermostatOffsetHandler field and follow the same
        /// compare-and-swap rules.
        /// </summary>
        public event ThermostatOffsetHandler ThermostatOffsetEvent
        {
            add
            {
                ThermostatOffsetHandler thermostatOffsetHandler = null;
                ThermostatOffsetHandler thermostatOffsetHandler2 = this.thermostatOffsetHandler;
                while (true)
                {
                    thermostatOffsetHandler = thermostatOffsetHandler2;
                    // The cast is needed because Delegate.Combine returns the base Delegate type.
                    ThermostatOffsetHandler value2 = (ThermostatOffsetHandler)Delegate.Combine(thermostatOffsetHandler, value);
                    thermostatOffsetHandler2 = Interlocked.CompareExchange(ref this.thermostatOffsetHandler, value2, thermostatOffsetHandler);
                    if (object.ReferenceEquals(thermostatOffsetHandler2, thermostatOffsetHandler))
                    {
                        break;
                    }
                }
            }
            // If the field is null when removing, Delegate.Remove returns null and the exchange
            // succeeds on the first pass.
            remove
            {
                ThermostatOffsetHandler thermostatOffsetHandler = null;
                ThermostatOffsetHandler thermostatOffsetHandler2 = this.thermostatOffsetHandler;
                while (true)
                {
                    thermostatOffsetHandler = thermostatOffsetHandler2;
                    ThermostatOffsetHandler value2 = (ThermostatOffsetHandler)Delegate.Remove(thermostatOffsetHandler, value);
                    thermostatOffsetHandler2 = Interlocked.CompareExchange(ref this.thermostatOffsetHandler, value2, thermostatOffsetHandler);
                    if (object.ReferenceEquals(thermostatOffsetHandler2, thermostatOffsetHandler))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handlers added to ThermostatRh are stored only in thermostatHumidityHandler, so that
        /// field, despite its different name, holds this event's subscribers.
        /// </summary>
        public event ThermostatRhEventHandler ThermostatRh
        {
            add
            {
                ThermostatRhEventHandler thermostatRhEventHandler = null;
                // A stale snapshot is harmless here because a mismatch only triggers another pass.
                ThermostatRhEventHandler thermostatRhEventHandler2 = this.thermostatHumidityHandler;
                while (true)
                {
                    thermostatRhEventHandler = thermostatRhEventHandler2;
                    ThermostatRhEventHandler value2 = (ThermostatRhEventHandler)Delegate.Combine(thermostatRhEventHandler, value);
                    thermostatRhEventHandler2 = Interlocked.CompareExchange(ref this.thermostatHumidityHandler, value2, thermostatRhEventHandler);
                    if (object.ReferenceEquals(thermostatRhEventHandler2, thermostatRhEventHandler))
                    {
                        break;
                    }
                }
            }
            // Removal from the humidity list retries under contention exactly as its add does.
            remove
            {
                ThermostatRhEventHandler thermostatRhEventHandler = null;
                ThermostatRhEventHandler thermostatRhEventHandler2 = this.thermostatHumidityHandler;
                while (true)
                {
                    thermostatRhEventHandler = thermostatRhEventHandler2;
                    ThermostatRhEventHandler value2 = (ThermostatRhEventHandler)Delegate.Remove(thermostatRhEventHandler, value);
                    thermostatRhEventHandler2 = Interlocked.CompareExchange(ref this.thermostatHumidityHandler, value2, thermostatRhEventHandler);
                    if (object.ReferenceEquals(thermostatRhEventHandler2, thermostatRhEventHandler))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Humidity set-point subscribers are kept in thermostatSetPointHumidityHandler, again
        /// under a name that differs from the event's.
        /// </summary>
        public event ThermostatSetPointRhEventHandler ThermostatSetPointRhEvent
        {
            add
            {
                ThermostatSetPointRhEventHandler thermostatSetPointRhEventHandler = null;
                ThermostatSetPointRhEventHandler thermostatSetPointRhEventHandler2 = this.thermostatSetPointHumidityHandler;
                while (true)
                {
                    thermostatSetPointRhEventHandler = thermostatSetPointRhEventHandler2;
                    // Each pass allocates a new delegate, so heavy contention costs extra
                    // allocations but never blocks a thread.
                    ThermostatSetPointRhEventHandler value2 = (ThermostatSetPointRhEventHandler)Delegate.Combine(thermostatSetPointRhEventHandler, value);
                    thermostatSetPointRhEventHandler2 = Interlocked.CompareExchange(ref this.thermostatSetPointHumidityHandler, value2, thermostatSetPointRhEventHandler);
                    if (object.ReferenceEquals(thermostatSetPointRhEventHandler2, thermostatSetPointRhEventHandler))
                    {
                        break;
                    }
                }
            }
            remove
            {
                ThermostatSetPointRhEventHandler thermostatSetPointRhEventHandler = null;
                ThermostatSetPointRhEventHandler thermostatSetPointRhEventHandler2 = this.thermostatSetPointHumidityHandler;
                while (true)
                {
                    thermostatSetPointRhEventHandler = thermostatSetPointRhEventHandler2;
                    ThermostatSetPointRhEventHandler value2 = (ThermostatSetPointRhEventHandler)Delegate.Remove(thermostatSetPointRhEventHandler, value);
                    thermostatSetPointRhEventHandler2 = Interlocked.CompareExchange(ref this.thermostatSetPointHumidityHandler, value2, thermostatSetPointRhEventHandler);
                    if (object.ReferenceEquals(thermostatSetPointRhEventHandler2, thermostatSetPointRhEventHandler))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Temperature set-point subscribers are kept in the thermostatSetPointTHandler field.
        /// </summary>
        public event ThermostatSetPointTEventHandler ThermostatSetPointTEvent
        {
            add
            {
                ThermostatSetPointTEventHandler thermostatSetPointTEventHandler = null;
                ThermostatSetPointTEventHandler thermostatSetPointTEventHandler2 = this.thermostatSetPointTHandler;
                while (true)
                {
                    thermostatSetPointTEventHandler = thermostatSetPointTEventHandler2;
                    ThermostatSetPointTEventHandler value2 = (ThermostatSetPointTEventHandler)Delegate.Combine(thermostatSetPointTEventHandler, value);
                    // The loop ends only on a successful exchange, so on exit the published list
                    // is exactly the last snapshot plus value, and no update from another thread
                    // is lost.
                    thermostatSetPointTEventHandler2 = Interlocked.CompareExchange(ref this.thermostatSetPointTHandler, value2, thermostatSetPointTEventHandler);
                    if (object.ReferenceEquals(thermostatSetPointTEventHandler2, thermostatSetPointTEventHandler))
                    {
                        break;
                    }
                }
            }
            remove
            {
                ThermostatSetPointTEventHandler thermostatSetPointTEventHandler = null;
                ThermostatSetPointTEventHandler thermostatSetPointTEventHandler2 = this.thermostatSetPointTHandler;
                while (true)
                {
                    thermostatSetPointTEventHandler = thermostatSetPointTEventHandler2;
                    // Removing from an empty or unrelated list returns the snapshot itself, so the
                    // exchange compares and stores the same reference.
                    ThermostatSetPointTEventHandler value2 = (ThermostatSetPointTEventHandler)Delegate.Remove(thermostatSetPointTEventHandler, value);
                    thermostatSetPointTEventHandler2 = Interlocked.CompareExchange(ref this.thermostatSetPointTHandler, value2, thermostatSetPointTEventHandler);
                    if (object.ReferenceEquals(thermostatSetPointTEventHandler2, thermostatSetPointTEventHandler))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Status-change subscribers are stored in thermostatStatusChangeHandler, the last of the
        /// seven fields managed this way here.
        /// </summary>
        public event ThermostatStatusChangeEventHandler ThermostatStatusChange
        {
            add
            {
                ThermostatStatusChangeEventHandler thermostatStatusChangeEventHandler = null;
                ThermostatStatusChangeEventHandler thermostatStatusChangeEventHandler2 = this.thermostatStatusChangeHandler;
                while (true)
                {
                    thermostatStatusChangeEventHandler = thermostatStatusChangeEventHandler2;
                    // At the first subscription the field is null, so Combine yields value itself,
                    // which the exchange then stores.
                    ThermostatStatusChangeEventHandler value2 = (ThermostatStatusChangeEventHandler)Delegate.Combine(thermostatStatusChangeEventHandler, value);
                    thermostatStatusChangeEventHandler2 = Interlocked.CompareExchange(ref this.thermostatStatusChangeHandler, value2, thermostatStatusChangeEventHandler);
                    if (object.ReferenceEquals(thermostatStatusChangeEventHandler2, thermostatStatusChangeEventHandler))
                    {
                        break;
                    }
                }
            }
            remove
            {
                ThermostatStatusChangeEventHandler thermostatStatusChangeEventHandler = null;
                ThermostatStatusChangeEventHandler thermostatStatusChangeEventHandler2 = this.thermostatStatusChangeHandler;
                while (true)
                {
                    thermostatStatusChangeEventHandler = thermostatStatusChangeEventHandler2;
                    // A concurrent add on another thread makes this exchange fail, and the next
                    // pass removes value from the list that includes the new handler.
                    ThermostatStatusChangeEventHandler value2 = (ThermostatStatusChangeEventHandler)Delegate.Remove(thermostatStatusChangeEventHandler, value);
                    thermostatStatusChangeEventHandler2 = Interlocked.CompareExchange(ref this.thermostatStatusChangeHandler, value2, thermostatStatusChangeEventHandler);
                    if (object.ReferenceEquals(thermostatStatusChangeEventHandler2, thermostatStatusChangeEventHandler))
                    {
                        break;
                    }
                }
            }
        }
    }
}
