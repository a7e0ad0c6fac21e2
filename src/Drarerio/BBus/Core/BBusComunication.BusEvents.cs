/*
 * Gives this class seven public events, each with add and remove accessors that update a private
 * delegate field with a lock-free compare-and-swap loop instead of a lock. Every accessor follows
 * the same steps: take a snapshot of the field, build a new combined or reduced delegate from it,
 * and write it back only if no other thread changed the field in the meantime. Subscribers on
 * different threads can therefore attach and detach at the same time without losing each other's
 * handlers. Raising the events happens elsewhere in the class, by reading these same backing
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;



namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Subscriptions are stored in comPortHandler, and both accessors below retry until their
        /// update lands on an unchanged field.
        /// </summary>
        public event ComPortEventHandler ComPortEvent
        {
            add
            {
                ComPortEventHandler comPortEventHandler;
                // Snapshot of the current invocation list; the loop re-reads it only through the
                // value CompareExchange hands back.
                ComPortEventHandler _ComPortEvent = this.comPortHandler;
                while (true)
                {
                    comPortEventHandler = _ComPortEvent;
                    // Delegate.Combine never changes the snapshot but returns a new delegate, and
                    // Combine(null, value) is just value, so the first subscriber needs no special
                    // case. CompareExchange stores the new delegate only if the field still holds
                    // the snapshot, and it returns whatever the field held. Example: snapshot A,
                    // new delegate A+B, but another thread stored A+C first; the call returns A+C,
                    // which is not A, so the loop builds A+C+B on the next pass.
                    _ComPortEvent = Interlocked.CompareExchange<ComPortEventHandler>(ref this.comPortHandler, (ComPortEventHandler)Delegate.Combine(comPortEventHandler, value), comPortEventHandler);
                    // The object casts force a reference comparison, which matches the identity
                    // test CompareExchange made; the delegate equality operator would compare
                    // invocation lists by content instead.
                    if ((object)_ComPortEvent != (object)comPortEventHandler)
                    {
                        continue;
                    }
                    break;
                }
                return;
            }
            remove
            {
                ComPortEventHandler comPortEventHandler;
                ComPortEventHandler _ComPortEvent = this.comPortHandler;
                while (true)
                {
                    comPortEventHandler = _ComPortEvent;
                    // Delegate.Remove drops the last occurrence of value, returns the list
                    // unchanged if value was never added, and returns null when the last handler
                    // goes, so an empty event is stored as null.
                    _ComPortEvent = Interlocked.CompareExchange<ComPortEventHandler>(ref this.comPortHandler, (ComPortEventHandler)Delegate.Remove(comPortEventHandler, value), comPortEventHandler);
                    if ((object)_ComPortEvent != (object)comPortEventHandler)
                    {
                        continue;
                    }
                    break;
                }
                return;
            }
        }


        /// <summary>
        /// DataReceived keeps its handlers in dataReceivedHandler, using the same retry loop as
        /// ComPortEvent.
        /// </summary>
        public event MyEventHandler DataReceived
        {
            add
            {
                MyEventHandler myEventHandler;
                MyEventHandler _DataReceived = this.dataReceivedHandler;
                while (true)
                {
                    myEventHandler = _DataReceived;
                    // Adding the same handler twice keeps both entries, so it will be invoked
                    // twice until removed twice.
                    _DataReceived = Interlocked.CompareExchange<MyEventHandler>(ref this.dataReceivedHandler, (MyEventHandler)Delegate.Combine(myEventHandler, value), myEventHandler);
                    if ((object)_DataReceived != (object)myEventHandler)
                    {
                        continue;
                    }
                    break;
                }

                return;
                
            }
            remove
            {
                MyEventHandler myEventHandler;
                MyEventHandler _DataReceived = this.dataReceivedHandler;
                while (true)
                {
                    myEventHandler = _DataReceived;
                    // If a concurrent add or remove wins the race, the returned list differs from
                    // the snapshot and the removal is redone against that newer list.
                    _DataReceived = Interlocked.CompareExchange<MyEventHandler>(ref this.dataReceivedHandler, (MyEventHandler)Delegate.Remove(myEventHandler, value), myEventHandler);
                    if ((object)_DataReceived != (object)myEventHandler)
                    {
                        continue;
                    }
                    break;
                }

                return;
               
            }
        }
        
        /// <summary>
        /// BBwiUsbReadyEvent handlers live in bbWiUsbReadyHandler and are updated with the same
        /// compare-and-swap loop.
        /// </summary>
        public event BBWiUsbReady BBwiUsbReadyEvent
        {
            add
            {
                BBWiUsbReady bBWiUsbReady;
                BBWiUsbReady _BBwiUsbReadyEvent = this.bbWiUsbReadyHandler;
                while (true)
                {
                    bBWiUsbReady = _BBwiUsbReadyEvent;
                    // A retry rebuilds from the value CompareExchange returned, so no handler
                    // added by another thread is overwritten.
                    _BBwiUsbReadyEvent = Interlocked.CompareExchange<BBWiUsbReady>(ref this.bbWiUsbReadyHandler, (BBWiUsbReady)Delegate.Combine(bBWiUsbReady, value), bBWiUsbReady);
                    if ((object)_BBwiUsbReadyEvent != (object)bBWiUsbReady)
                    {
                        continue;
                    }
                    break;
                }

                return;
            
            }
            remove
            {
                BBWiUsbReady bBWiUsbReady;
                BBWiUsbReady _BBwiUsbReadyEvent = this.bbWiUsbReadyHandler;
                while (true)
                {
                    bBWiUsbReady = _BBwiUsbReadyEvent;
                    // Removing a handler that was never attached leaves the field holding the same
                    // reference, so the swap succeeds at once with no change.
                    _BBwiUsbReadyEvent = Interlocked.CompareExchange<BBWiUsbReady>(ref this.bbWiUsbReadyHandler, (BBWiUsbReady)Delegate.Remove(bBWiUsbReady, value), bBWiUsbReady);
                    if ((object)_BBwiUsbReadyEvent != (object)bBWiUsbReady)
                    {
                        continue;
                    }
                    break;
                }
                return;
                
            }
        }

        /// <summary>
        /// AutoAdrRollCallEndEvent keeps its handlers in rollCallEndHandler, using the same
        /// lock-free add and remove loop.
        /// </summary>
        public event AutoAdrRollCallEndEventHandler AutoAdrRollCallEndEvent
        {
            add
            {
                AutoAdrRollCallEndEventHandler autoAdrRollCallEndEventHandler;
                AutoAdrRollCallEndEventHandler _AutoAdrRollCallEndEvent = this.rollCallEndHandler;
                while (true)
                {
                    autoAdrRollCallEndEventHandler = _AutoAdrRollCallEndEvent;
                    _AutoAdrRollCallEndEvent = Interlocked.CompareExchange<AutoAdrRollCallEndEventHandler>(ref this.rollCallEndHandler, (AutoAdrRollCallEndEventHandler)Delegate.Combine(autoAdrRollCallEndEventHandler, value), autoAdrRollCallEndEventHandler);
                    if ((object)_AutoAdrRollCallEndEvent != (object)autoAdrRollCallEndEventHandler)
                    {
                        continue;
                    }
                    break;
                }
                return;
               
            }
            remove
            {
                AutoAdrRollCallEndEventHandler autoAdrRollCallEndEventHandler;
                AutoAdrRollCallEndEventHandler _AutoAdrRollCallEndEvent = this.rollCallEndHandler;
                while (true)
                {
                    autoAdrRollCallEndEventHandler = _AutoAdrRollCallEndEvent;
                    // The loop ends once the field still held the snapshot when the reduced list
                    // was written, meaning no other thread's change was lost.
                    _AutoAdrRollCallEndEvent = Interlocked.CompareExchange<AutoAdrRollCallEndEventHandler>(ref this.rollCallEndHandler, (AutoAdrRollCallEndEventHandler)Delegate.Remove(autoAdrRollCallEndEventHandler, value), autoAdrRollCallEndEventHandler);
                    if ((object)_AutoAdrRollCallEndEvent != (object)autoAdrRollCallEndEventHandler)
                    {
                        continue;
                    }
                    break;
                }
            
            }
        }

        /// <summary>
        /// BusNotConnectEvent handlers are kept in busNotConnectHandler and changed only through
        /// these two retry loops.
        /// </summary>
        public event BusNotConnectEventHandler BusNotConnectEvent
        {
            add
            {
                BusNotConnectEventHandler _BusNotConnectEvent;
                BusNotConnectEventHandler _BusNotConnectEvent2 = this.busNotConnectHandler;
                while (true)
                {
                    _BusNotConnectEvent = _BusNotConnectEvent2;
                    // Here the snapshot is _BusNotConnectEvent, and _BusNotConnectEvent2 receives
                    // the field's actual value from CompareExchange for the comparison and any
                    // retry.
                    _BusNotConnectEvent2 = Interlocked.CompareExchange<BusNotConnectEventHandler>(ref this.busNotConnectHandler, (BusNotConnectEventHandler)Delegate.Combine(_BusNotConnectEvent, value), _BusNotConnectEvent);
                    if ((object)_BusNotConnectEvent2 != (object)_BusNotConnectEvent)
                    {
                        continue;
                    }
                    break;
                }

                return;
            }
            remove
            {
                BusNotConnectEventHandler _BusNotConnectEvent;
                BusNotConnectEventHandler _BusNotConnectEvent2 = this.busNotConnectHandler;
                while (true)
                {
                    _BusNotConnectEvent = _BusNotConnectEvent2;
                    // Removal follows the same rules as the other events: last occurrence removed,
                    // unknown handler ignored, and null once the list is empty.
                    _BusNotConnectEvent2 = Interlocked.CompareExchange<BusNotConnectEventHandler>(ref this.busNotConnectHandler, (BusNotConnectEventHandler)Delegate.Remove(_BusNotConnectEvent, value), _BusNotConnectEvent);
                    if ((object)_BusNotConnectEvent2 != (object)_BusNotConnectEvent)
                    {
                        continue;
                    }
                    break;
                }
              
            }
        }

        /// <summary>
        /// BusConnectEvent uses busConnectHandler as its backing field, with the same snapshot,
        /// build and swap steps.
        /// </summary>
        public event BusConnectEventHandler BusConnectEvent
        {
            add
            {
                BusConnectEventHandler _BusConnectEvent;
                BusConnectEventHandler _BusConnectEvent2 = this.busConnectHandler;
                while (true)
                {
                    _BusConnectEvent = _BusConnectEvent2;
                    // The swap only succeeds when busConnectHandler still equals the snapshot;
                    // otherwise the returned value becomes the next snapshot.
                    _BusConnectEvent2 = Interlocked.CompareExchange<BusConnectEventHandler>(ref this.busConnectHandler, (BusConnectEventHandler)Delegate.Combine(_BusConnectEvent, value), _BusConnectEvent);
                    if ((object)_BusConnectEvent2 != (object)_BusConnectEvent)
                    {
                        continue;
                    }
                    break;
                }

                return;

            }
            remove
            {
                BusConnectEventHandler _BusConnectEvent;
                BusConnectEventHandler _BusConnectEvent2 = this.busConnectHandler;
                while (true)
                {
                    _BusConnectEvent = _BusConnectEvent2;
                    // Under contention the loop may run several times, but each pass is a fresh
                    // Remove on the latest list, so the result matches a removal done under a
                    // lock.
                    _BusConnectEvent2 = Interlocked.CompareExchange<BusConnectEventHandler>(ref this.busConnectHandler, (BusConnectEventHandler)Delegate.Remove(_BusConnectEvent, value), _BusConnectEvent);
                    if ((object)_BusConnectEvent2 != (object)_BusConnectEvent)
                    {
                        continue;
                    }
                    break;
                }
              
            }
        }


        /// <summary>
        /// BusToExternalCommunicationeSocketEvent stores its subscribers in
        /// busToExternalSocketHandler, updated by the same lock-free loop as the other events.
        /// </summary>
        public event BusToExternalCommunicationSocket BusToExternalCommunicationeSocketEvent
        {
            add
            {
                BusToExternalCommunicationSocket _Event;
                BusToExternalCommunicationSocket _Event2 = this.busToExternalSocketHandler;
                while (true)
                {
                    _Event = _Event2;
                    // _Event is the snapshot and _Event2 the value the field held at the swap;
                    // equal values mean the combined delegate was stored.
                    _Event2 = Interlocked.CompareExchange<BusToExternalCommunicationSocket>(ref this.busToExternalSocketHandler, (BusToExternalCommunicationSocket)Delegate.Combine(_Event, value), _Event);
                    if ((object)_Event2 != (object)_Event)
                    {
                        continue;
                    }
                    break;
                }

                return;

            }
            remove
            {
                BusToExternalCommunicationSocket _Event;
                BusToExternalCommunicationSocket _Event2 = this.busToExternalSocketHandler;
                while (true)
                {
                    _Event = _Event2;
                    // A null value passed to remove leaves the list unchanged, so the swap
                    // succeeds on the first pass when no other thread interferes.
                    _Event2 = Interlocked.CompareExchange<BusToExternalCommunicationSocket>(ref this.busToExternalSocketHandler, (BusToExternalCommunicationSocket)Delegate.Remove(_Event, value), _Event);
                    if ((object)_Event2 != (object)_Event)
                    {
                        continue;
                    }
                    break;
                }

                return;

            }
        }


    }
}
