/*
 * Declares seven public events on the communication class, each stored in a delegate field of the
 * class (for example lanPingHandler or motorStatusHandler) that other code reads when raising it.
 * Every add and remove accessor uses the same lock-free retry loop: take a snapshot of the field,
 * build a new invocation list from it, and publish that list with Interlocked.CompareExchange only
 * if the field still holds the snapshot. Because of this, threads that subscribe and unsubscribe
 * at the same time cannot overwrite one another's changes, and no lock is taken.
 */
using System;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Subscribers go into lanPingHandler. Delegates are immutable, so a handler is added by
        /// building a new combined delegate and swapping it into the field, never by changing the
        /// list in place.
        /// </summary>
        public event LanPingEventHandler LanPingFind
        {
            add
            {
                // This first read is only a guess at the current list; the loop below checks it
                // and retries if the guess is stale.
                LanPingEventHandler findEvent = lanPingHandler;
                LanPingEventHandler findEvent2;
                LanPingEventHandler findEvent3;
                do
                {
                    findEvent2 = findEvent;
                    // Combine returns a new list with value at the end. If the field is null the
                    // result is just value, and if value is null the snapshot comes back
                    // unchanged.
                    findEvent3 = (LanPingEventHandler)Delegate.Combine(findEvent2, value);
                    // CompareExchange stores the new list only when the field still holds the
                    // snapshot, and it always returns what it found. For example, thread A reads
                    // [h1] and builds [h1,h2], but thread B stores [h1,h3] first. A's exchange
                    // then returns [h1,h3] and writes nothing, so the loop runs again and builds
                    // [h1,h3,h2]. The loop condition casts to object so it compares references;
                    // delegate == would compare invocation lists by value.
                    findEvent = Interlocked.CompareExchange(ref lanPingHandler, findEvent3, findEvent2);
                }
                while ((object)findEvent != findEvent2);
            }
            remove
            {
                // Unsubscribing takes its snapshot the same way, so a concurrent add is never lost
                // by a remove that started from an older list.
                LanPingEventHandler findEvent = lanPingHandler;
                LanPingEventHandler findEvent2;
                LanPingEventHandler findEvent3;
                do
                {
                    findEvent2 = findEvent;
                    // Remove drops the last occurrence of value only. If value is not in the list,
                    // the same list comes back, the exchange rewrites an identical reference and
                    // the loop ends at once. When the last handler is removed the field becomes
                    // null.
                    findEvent3 = (LanPingEventHandler)Delegate.Remove(findEvent2, value);
                    findEvent = Interlocked.CompareExchange(ref lanPingHandler, findEvent3, findEvent2);
                }
                while ((object)findEvent != findEvent2);
            }
        }

        /// <summary>
        /// Holds subscribers to motorStatusHandler. A handler added twice is stored twice and runs
        /// twice when the event is raised.
        /// </summary>
        public event MotorStatusHandler MotorStatusEvent
        {
            add
            {
                MotorStatusHandler motorStatusEvent = motorStatusHandler;
                MotorStatusHandler motorStatusEvent2;
                MotorStatusHandler motorStatusEvent3;
                do
                {
                    motorStatusEvent2 = motorStatusEvent;
                    // Passing a handler already in motorStatusHandler does not replace it; Combine
                    // appends a second entry.
                    motorStatusEvent3 = (MotorStatusHandler)Delegate.Combine(motorStatusEvent2, value);
                    motorStatusEvent = Interlocked.CompareExchange(ref motorStatusHandler, motorStatusEvent3, motorStatusEvent2);
                }
                while ((object)motorStatusEvent != motorStatusEvent2);
            }
            remove
            {
                MotorStatusHandler motorStatusEvent = motorStatusHandler;
                MotorStatusHandler motorStatusEvent2;
                MotorStatusHandler motorStatusEvent3;
                do
                {
                    motorStatusEvent2 = motorStatusEvent;
                    // One remove call takes away a single entry, so a handler added twice needs
                    // two removes to stop receiving motor status.
                    motorStatusEvent3 = (MotorStatusHandler)Delegate.Remove(motorStatusEvent2, value);
                    motorStatusEvent = Interlocked.CompareExchange(ref motorStatusHandler, motorStatusEvent3, motorStatusEvent2);
                }
                while ((object)motorStatusEvent != motorStatusEvent2);
            }
        }

        /// <summary>
        /// Subscribers go into outputStatusHandler, with the same snapshot, combine and
        /// compare-exchange retry loop as the events above.
        /// </summary>
        public event OutputStatusChangedHandler OutputStatusChanged
        {
            add
            {
                OutputStatusChangedHandler outputStatusChanged = outputStatusHandler;
                OutputStatusChangedHandler outputStatusChanged2;
                OutputStatusChangedHandler outputStatusChanged3;
                do
                {
                    outputStatusChanged2 = outputStatusChanged;
                    outputStatusChanged3 = (OutputStatusChangedHandler)Delegate.Combine(outputStatusChanged2, value);
                    // On contention the returned value becomes the next snapshot, so the next pass
                    // rebuilds from the newest list rather than rereading the field.
                    outputStatusChanged = Interlocked.CompareExchange(ref outputStatusHandler, outputStatusChanged3, outputStatusChanged2);
                }
                while ((object)outputStatusChanged != outputStatusChanged2);
            }
            // Unsubscribing from output status changes only outputStatusHandler and leaves the
            // other six event fields untouched.
            remove
            {
                OutputStatusChangedHandler outputStatusChanged = outputStatusHandler;
                OutputStatusChangedHandler outputStatusChanged2;
                OutputStatusChangedHandler outputStatusChanged3;
                do
                {
                    outputStatusChanged2 = outputStatusChanged;
                    outputStatusChanged3 = (OutputStatusChangedHandler)Delegate.Remove(outputStatusChanged2, value);
                    outputStatusChanged = Interlocked.CompareExchange(ref outputStatusHandler, outputStatusChanged3, outputStatusChanged2);
                }
                while ((object)outputStatusChanged != outputStatusChanged2);
            }
        }

        /// <summary>
        /// Subscribers go into eepromResetPercentHandler; the accessors work on that field alone.
        /// </summary>
        public event ResetEEpromPercentHandler ResetEEpromPercentEvent
        {
            add
            {
                ResetEEpromPercentHandler resetEEpromPercentEvent = eepromResetPercentHandler;
                ResetEEpromPercentHandler resetEEpromPercentEvent2;
                ResetEEpromPercentHandler resetEEpromPercentEvent3;
                do
                {
                    resetEEpromPercentEvent2 = resetEEpromPercentEvent;
                    resetEEpromPercentEvent3 = (ResetEEpromPercentHandler)Delegate.Combine(resetEEpromPercentEvent2, value);
                    // The retry needs no bound: each failed exchange means another thread did
                    // succeed, so the system as a whole always moves forward.
                    resetEEpromPercentEvent = Interlocked.CompareExchange(ref eepromResetPercentHandler, resetEEpromPercentEvent3, resetEEpromPercentEvent2);
                }
                while ((object)resetEEpromPercentEvent != resetEEpromPercentEvent2);
            }
            // The remove accessor mirrors the add accessor, applying Delegate.Remove to the
            // eepromResetPercentHandler snapshot instead of Combine.
            remove
            {
                ResetEEpromPercentHandler resetEEpromPercentEvent = eepromResetPercentHandler;
                ResetEEpromPercentHandler resetEEpromPercentEvent2;
                ResetEEpromPercentHandler resetEEpromPercentEvent3;
                do
                {
                    resetEEpromPercentEvent2 = resetEEpromPercentEvent;
                    resetEEpromPercentEvent3 = (ResetEEpromPercentHandler)Delegate.Remove(resetEEpromPercentEvent2, value);
                    resetEEpromPercentEvent = Interlocked.CompareExchange(ref eepromResetPercentHandler, resetEEpromPercentEvent3, resetEEpromPercentEvent2);
                }
                while ((object)resetEEpromPercentEvent != resetEEpromPercentEvent2);
            }
        }

        /// <summary>
        /// Subscribers go into sensorBatteryHandler.
        /// </summary>
        public event SensorBatteryHandler SensorBatteryEvent
        {
            add
            {
                SensorBatteryHandler sensorBatteryEvent = sensorBatteryHandler;
                SensorBatteryHandler sensorBatteryEvent2;
                SensorBatteryHandler sensorBatteryEvent3;
                do
                {
                    sensorBatteryEvent2 = sensorBatteryEvent;
                    sensorBatteryEvent3 = (SensorBatteryHandler)Delegate.Combine(sensorBatteryEvent2, value);
                    // Any reader that copies sensorBatteryHandler before invoking it gets a
                    // complete list, either before or after this exchange and never half-built,
                    // because the swap is one atomic reference write.
                    sensorBatteryEvent = Interlocked.CompareExchange(ref sensorBatteryHandler, sensorBatteryEvent3, sensorBatteryEvent2);
                }
                while ((object)sensorBatteryEvent != sensorBatteryEvent2);
            }
            // Removing a handler that never subscribed changes nothing and does not throw.
            remove
            {
                SensorBatteryHandler sensorBatteryEvent = sensorBatteryHandler;
                SensorBatteryHandler sensorBatteryEvent2;
                SensorBatteryHandler sensorBatteryEvent3;
                do
                {
                    sensorBatteryEvent2 = sensorBatteryEvent;
                    sensorBatteryEvent3 = (SensorBatteryHandler)Delegate.Remove(sensorBatteryEvent2, value);
                    sensorBatteryEvent = Interlocked.CompareExchange(ref sensorBatteryHandler, sensorBatteryEvent3, sensorBatteryEvent2);
                }
                while ((object)sensorBatteryEvent != sensorBatteryEvent2);
            }
        }

        /// <summary>
        /// SensorDoorEvent uses the SensorOpenCloseHandler delegate type and is stored in
        /// sensorDoorHandler.
        /// </summary>
        public event SensorOpenCloseHandler SensorDoorEvent
        {
            add
            {
                SensorOpenCloseHandler sensorDoorEvent = sensorDoorHandler;
                SensorOpenCloseHandler sensorDoorEvent2;
                SensorOpenCloseHandler sensorDoorEvent3;
                do
                {
                    sensorDoorEvent2 = sensorDoorEvent;
                    sensorDoorEvent3 = (SensorOpenCloseHandler)Delegate.Combine(sensorDoorEvent2, value);
                    // A failed exchange only throws away the combined delegate that was just
                    // built; the field keeps whatever value the other thread wrote.
                    sensorDoorEvent = Interlocked.CompareExchange(ref sensorDoorHandler, sensorDoorEvent3, sensorDoorEvent2);
                }
                while ((object)sensorDoorEvent != sensorDoorEvent2);
            }
            remove
            {
                SensorOpenCloseHandler sensorDoorEvent = sensorDoorHandler;
                SensorOpenCloseHandler sensorDoorEvent2;
                SensorOpenCloseHandler sensorDoorEvent3;
                do
                {
                    sensorDoorEvent2 = sensorDoorEvent;
                    sensorDoorEvent3 = (SensorOpenCloseHandler)Delegate.Remove(sensorDoorEvent2, value);
                    sensorDoorEvent = Interlocked.CompareExchange(ref sensorDoorHandler, sensorDoorEvent3, sensorDoorEvent2);
                }
                while ((object)sensorDoorEvent != sensorDoorEvent2);
            }
        }

        /// <summary>
        /// SensorEndEnrollProcedureEvent uses the SensorEndEnrollProcedure delegate type and is
        /// stored in sensorEndEnrollHandler.
        /// </summary>
        public event SensorEndEnrollProcedure SensorEndEnrollProcedureEvent
        {
            add
            {
                SensorEndEnrollProcedure sensorEndEnrollProcedureEvent = sensorEndEnrollHandler;
                SensorEndEnrollProcedure sensorEndEnrollProcedureEvent2;
                SensorEndEnrollProcedure sensorEndEnrollProcedureEvent3;
                do
                {
                    sensorEndEnrollProcedureEvent2 = sensorEndEnrollProcedureEvent;
                    sensorEndEnrollProcedureEvent3 = (SensorEndEnrollProcedure)Delegate.Combine(sensorEndEnrollProcedureEvent2, value);
                    // The field is passed by ref so CompareExchange can test and replace the field
                    // itself rather than a local copy of it.
                    sensorEndEnrollProcedureEvent = Interlocked.CompareExchange(ref sensorEndEnrollHandler, sensorEndEnrollProcedureEvent3, sensorEndEnrollProcedureEvent2);
                }
                while ((object)sensorEndEnrollProcedureEvent != sensorEndEnrollProcedureEvent2);
            }
            remove
            {
                SensorEndEnrollProcedure sensorEndEnrollProcedureEvent = sensorEndEnrollHandler;
                SensorEndEnrollProcedure sensorEndEnrollProcedureEvent2;
                SensorEndEnrollProcedure sensorEndEnrollProcedureEvent3;
                do
                {
                    sensorEndEnrollProcedureEvent2 = sensorEndEnrollProcedureEvent;
                    sensorEndEnrollProcedureEvent3 = (SensorEndEnrollProcedure)Delegate.Remove(sensorEndEnrollProcedureEvent2, value);
                    // After the last subscriber is removed, sensorEndEnrollHandler holds null, so
                    // code that raises this event has to handle a null field.
                    sensorEndEnrollProcedureEvent = Interlocked.CompareExchange(ref sensorEndEnrollHandler, sensorEndEnrollProcedureEvent3, sensorEndEnrollProcedureEvent2);
                }
                while ((object)sensorEndEnrollProcedureEvent != sensorEndEnrollProcedureEvent2);
            }
        }
    }
}
