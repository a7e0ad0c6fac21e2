/*
 * Holds the start-up side of the bus communication class: registration for its events, the
 * built-in table of module types with their output and input counts, the entry into the polling
 * loop and the start of network listeners. Every event keeps its subscribers in a private delegate
 * field and updates it with a lock-free compare-and-exchange retry loop, so concurrent adds and
 * removes from different threads never overwrite each other. The module table is written into the
 * shared _availableModule collection. Listeners are opened on each qualifying local IPv4 address
 * and on loopback, and scanning errors go to the text log rather than being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Threading;
using System.Timers;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Uses custom accessors over the thermostatTemperatureHandler field instead of a
        /// field-like event, so registration goes through the retry loops below.
        /// </summary>
        public event ThermostatTermperatureEventHandler ThermostatTemperatureEvent
        {
            // Takes a snapshot of the field and builds a new combined delegate from it. The result
            // is stored only if the field still holds the snapshot. Delegates are immutable, so
            // Combine returns a new list and never alters the snapshot.
            add
            {
                // This first read may already be stale by the time it is used; the
                // compare-and-exchange below detects that and retries, so no lock is needed.
                ThermostatTermperatureEventHandler thermostatTermperatureEventHandler = thermostatTemperatureHandler;
                ThermostatTermperatureEventHandler thermostatTermperatureEventHandler2;
                do
                {
                    thermostatTermperatureEventHandler2 = thermostatTermperatureEventHandler;
                    // CompareExchange returns what the field held. Example: thread A snapshots
                    // [h1], then thread B stores [h1,h2]. A's exchange finds [h1,h2], which
                    // differs from its snapshot, so A retries from [h1,h2] and stores [h1,h2,h3]
                    // instead of dropping h2.
                    thermostatTermperatureEventHandler = System.Threading.Interlocked.CompareExchange(ref thermostatTemperatureHandler, (ThermostatTermperatureEventHandler)Delegate.Combine(thermostatTermperatureEventHandler2, value), thermostatTermperatureEventHandler2);
                }
                while (thermostatTermperatureEventHandler != thermostatTermperatureEventHandler2);
            }
            // Same retry loop using Delegate.Remove, which drops the last occurrence of value.
            // Removing a handler that was never added leaves the list as it was, and removing the
            // only handler sets the field to null.
            remove
            {
                ThermostatTermperatureEventHandler thermostatTermperatureEventHandler = thermostatTemperatureHandler;
                ThermostatTermperatureEventHandler thermostatTermperatureEventHandler2;
                do
                {
                    thermostatTermperatureEventHandler2 = thermostatTermperatureEventHandler;
                    // If another thread changed the field since the snapshot, the removal is
                    // recomputed from the newer list, so a handler added in between is kept.
                    thermostatTermperatureEventHandler = System.Threading.Interlocked.CompareExchange(ref thermostatTemperatureHandler, (ThermostatTermperatureEventHandler)Delegate.Remove(thermostatTermperatureEventHandler2, value), thermostatTermperatureEventHandler2);
                }
                while (thermostatTermperatureEventHandler != thermostatTermperatureEventHandler2);
            }
        }

        /// <summary>
        /// Same lock-free registration, on udpFileReceiveHandler. A null value leaves the list
        /// unchanged, because Combine and Remove both return the other operand when one is null.
        /// </summary>
        public event UDPFileReceiveHandler UDPFileReceive
        {
            add
            {
                UDPFileReceiveHandler uDPFileReceiveHandler = udpFileReceiveHandler;
                UDPFileReceiveHandler uDPFileReceiveHandler2;
                do
                {
                    uDPFileReceiveHandler2 = uDPFileReceiveHandler;
                    uDPFileReceiveHandler = System.Threading.Interlocked.CompareExchange(ref udpFileReceiveHandler, (UDPFileReceiveHandler)Delegate.Combine(uDPFileReceiveHandler2, value), uDPFileReceiveHandler2);
                }
                while (uDPFileReceiveHandler != uDPFileReceiveHandler2);
            }
            remove
            {
                UDPFileReceiveHandler uDPFileReceiveHandler = udpFileReceiveHandler;
                UDPFileReceiveHandler uDPFileReceiveHandler2;
                do
                {
                    uDPFileReceiveHandler2 = uDPFileReceiveHandler;
                    uDPFileReceiveHandler = System.Threading.Interlocked.CompareExchange(ref udpFileReceiveHandler, (UDPFileReceiveHandler)Delegate.Remove(uDPFileReceiveHandler2, value), uDPFileReceiveHandler2);
                }
                while (uDPFileReceiveHandler != uDPFileReceiveHandler2);
            }
        }

        /// <summary>
        /// Private, so only code inside BBusComunication can subscribe. It is backed by
        /// logEventHandler and uses the same retry loop.
        /// </summary>
        private event LogEventHandler LogEvent
        {
            add
            {
                LogEventHandler handler = logEventHandler;
                LogEventHandler logEventHandler2;
                do
                {
                    logEventHandler2 = handler;
                    handler = System.Threading.Interlocked.CompareExchange(ref logEventHandler, (LogEventHandler)Delegate.Combine(logEventHandler2, value), logEventHandler2);
                }
                while (handler != logEventHandler2);
            }
            remove
            {
                LogEventHandler handler = logEventHandler;
                LogEventHandler logEventHandler2;
                do
                {
                    logEventHandler2 = handler;
                    handler = System.Threading.Interlocked.CompareExchange(ref logEventHandler, (LogEventHandler)Delegate.Remove(logEventHandler2, value), logEventHandler2);
                }
                while (handler != logEventHandler2);
            }
        }

        /// <summary>
        /// Appends 21 entries to _availableModule in a fixed order. Each entry is a new
        /// ModuleConfiguration whose Model and port counts come from CodeValues.to or from the
        /// literals 0 and 1. Nothing here clears the collection first, so a second call appends
        /// another 21 entries after the first set.
        /// </summary>
        private void LoadModuleConfigurations()
        {
            ModuleConfiguration moduleConfiguration = new ModuleConfiguration();
            // Model is cast from the CodeValues.to result, and the counts are narrowed to byte,
            // which is the type the casts here give AvailableOutputs and AvailableInputs.
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(26);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(11);
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(11);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(9);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(12);
            // A literal 0 gives an entry with no inputs. Entries without outputs set
            // AvailableOutputs to 0 in the same way.
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(27);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(17);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(28);
            moduleConfiguration.AvailableOutputs = 0;
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(11);
            _availableModule.Add(moduleConfiguration);
            // Repeats the first entry's model and counts. The later entry built from
            // CodeValues.to(9) likewise repeats the second, so the table holds two models twice
            // each.
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(26);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(11);
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(11);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(29);
            moduleConfiguration.AvailableOutputs = 0;
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(12);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(30);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(12);
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(12);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(9);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(12);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(31);
            moduleConfiguration.AvailableOutputs = 0;
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(14);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(32);
            moduleConfiguration.AvailableOutputs = 0;
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(17);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(33);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(17);
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(17);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(16);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(12);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            // The entry built from CodeValues.to(19) is the only one with neither outputs nor
            // inputs.
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(19);
            moduleConfiguration.AvailableOutputs = 0;
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(21);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(17);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(22);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(17);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(23);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(17);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(34);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(12);
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(35);
            // Here and in the last entry the output count is the literal 1. The two entries in
            // between take theirs from CodeValues.to(1) instead.
            moduleConfiguration.AvailableOutputs = 1;
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(11);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(18);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(1);
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(11);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(36);
            moduleConfiguration.AvailableOutputs = (byte)CodeValues.to(1);
            moduleConfiguration.AvailableInputs = (byte)CodeValues.to(11);
            _availableModule.Add(moduleConfiguration);
            moduleConfiguration = new ModuleConfiguration();
            moduleConfiguration.Model = (ModuleModel)CodeValues.to(37);
            moduleConfiguration.AvailableOutputs = 1;
            moduleConfiguration.AvailableInputs = 0;
            _availableModule.Add(moduleConfiguration);
        }

        /// <summary>
        /// Blocks its caller until RunPollingLoop returns or throws, so the code that calls it
        /// decides which thread the polling runs on.
        /// </summary>
        private void RunPollingThread()
        {
            // SafeInvoke runs RunPollingLoop at once on this thread, catching any exception and
            // logging it once logging has started.
            SafeInvoke(new Action(RunPollingLoop));
        }

        /// <summary>
        /// Private and backed by lanDebugEventHandler. A null value or an unknown handler leaves
        /// the list unchanged, as with the other events.
        /// </summary>
        private event LanDebugHandler LanDebugEvent
        {
            add
            {
                LanDebugHandler lanDebugEvent = lanDebugEventHandler;
                LanDebugHandler lanDebugEvent2;
                do
                {
                    lanDebugEvent2 = lanDebugEvent;
                    // Same lock-free add as the other events, applied to lanDebugEventHandler.
                    lanDebugEvent = System.Threading.Interlocked.CompareExchange(ref lanDebugEventHandler, (LanDebugHandler)Delegate.Combine(lanDebugEvent2, value), lanDebugEvent2);
                }
                while (lanDebugEvent != lanDebugEvent2);
            }
            remove
            {
                LanDebugHandler lanDebugEvent = lanDebugEventHandler;
                LanDebugHandler lanDebugEvent2;
                do
                {
                    lanDebugEvent2 = lanDebugEvent;
                    // Same lock-free remove, applied to lanDebugEventHandler.
                    lanDebugEvent = System.Threading.Interlocked.CompareExchange(ref lanDebugEventHandler, (LanDebugHandler)Delegate.Remove(lanDebugEvent2, value), lanDebugEvent2);
                }
                while (lanDebugEvent != lanDebugEvent2);
            }
        }

        /// <summary>
        /// Parameterless construction is the same as calling the bool overload with true. The body
        /// is empty, so all setup happens in that overload.
        /// </summary>
        public BBusComunication()
            : this(true)
        {
        }

        /// <summary>
        /// Starts one external-socket listener per local IPv4 address, plus loopback.
        /// Loopback is always appended last, so it listens even when no local address qualifies.
        /// </summary>
        private void ListenOnAllAddresses()
        {
            try
            {
                // The steps run in order: filter the scanned addresses, map each one through
                // GetAddress, then add IPAddress.Loopback. The Concat comes after the Where, so
                // loopback never goes through the IsIPv4 filter. ToArray forces the whole
                // query to run here, inside the try, so any failure in scanning or filtering is
                // caught below.
                IPAddress[] addresses = AddressScanner.GetLocalAddresses()
                    .Where(FilterCache.Instance.IsIPv4)
                    .Select(FilterCache.Instance.GetAddress)
                    .Concat(new IPAddress[1] { IPAddress.Loopback })
                    .ToArray();
                // The array is fixed before the loop starts, so the listener count is the number
                // of filtered addresses plus one for loopback. For example, two qualifying IPv4
                // addresses give three listeners.
                foreach (IPAddress ip in addresses)
                {
                    // ListenForClientsAsync is async and not awaited, so it never throws into this
                    // loop; a listener failure ends up in its Task and is not caught below. Every
                    // address gets its own listener.
                    ListenForClientsAsync(ip);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as text rather than rethrown, so a failed address scan
                // never propagates to the caller.
                LogMessageText(ex.ToString());
            }
        }
    }
}
