using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using ManagementObject = System.Management.ManagementObject;
using ManagementObjectSearcher = System.Management.ManagementObjectSearcher;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        private sealed partial class AdrChangeContext
        {
            internal void Encode()
            {
                if (NewAddress == null || Mac == null)
                    return;

                // NewAddress and Mac are parsed as Int32 and widened to long, so a non-numeric value
                // throws here before any frame is built.
                long newAddress = Convert.ToInt32(NewAddress);
                long mac = Convert.ToInt32(Mac);
                // Slots not assigned below stay zero, because a new byte array is
                // zero-initialised.
                byte[] frame = new byte[CodeValues.to(8)];
                frame[CodeValues.to(5)] = (byte)CodeValues.to(9);
                frame[CodeValues.to(0)] = (byte)CodeValues.to(10);
                frame[CodeValues.to(1)] = (byte)CodeValues.to(5);
                // The new address is split into a quotient and a remainder by the same divisor.
                // Convert.ToByte throws OverflowException if the quotient does not fit in a byte,
                // so the new address must stay below 256 times that divisor.
                frame[CodeValues.to(11)] = Convert.ToByte(newAddress / CodeValues.to(7));
                // The remainder is computed from the byte already stored, so this slot must be
                // written after the quotient slot.
                frame[CodeValues.to(12)] = Convert.ToByte(newAddress - frame[CodeValues.to(11)] * CodeValues.to(7));
                frame[CodeValues.to(13)] = (byte)CodeValues.to(69);
                frame[CodeValues.to(14)] = (byte)CodeValues.to(5);
                frame[CodeValues.to(15)] = (byte)CodeValues.to(11);
                // The MAC is split into three digits. This top digit uses a larger divisor and is
                // subject to the same overflow rule as the new-address quotient.
                frame[CodeValues.to(17)] = Convert.ToByte(mac / CodeValues.to(72));
                // This intermediate remainder feeds the next two slots, so the three MAC writes
                // must stay in this order.
                long remainder = mac - frame[CodeValues.to(17)] * CodeValues.to(72);
                frame[CodeValues.to(53)] = Convert.ToByte(remainder / CodeValues.to(7));
                long low = remainder - frame[CodeValues.to(53)] * CodeValues.to(7);
                // What is left after both divisions goes into the last slot. It fits in a byte
                // only if the inner divisor is at most 256.
                frame[CodeValues.to(6)] = Convert.ToByte(low);
                Owner.LoadTx(frame);
            }
        }

        private sealed class FrameEncoder
        {
            public string Mac;
            public BBusComunication Owner;

            internal void Encode()
            {
                // This frame follows the same layout as the address-change frame, with fixed
                // values where that frame puts the input address. Only the three-digit split of
                // Mac varies.
                long value = Convert.ToInt32(Mac);
                byte[] frame = new byte[CodeValues.to(8)];
                frame[CodeValues.to(5)] = (byte)CodeValues.to(9);
                frame[CodeValues.to(0)] = (byte)CodeValues.to(10);
                frame[CodeValues.to(1)] = (byte)CodeValues.to(5);
                frame[CodeValues.to(11)] = (byte)CodeValues.to(5);
                frame[CodeValues.to(12)] = (byte)CodeValues.to(5);
                frame[CodeValues.to(13)] = (byte)CodeValues.to(69);
                frame[CodeValues.to(14)] = (byte)CodeValues.to(13);
                frame[CodeValues.to(15)] = (byte)CodeValues.to(11);
                // Same three-level split as the MAC in the address-change frame. The
                // quotient must fit in a byte or Convert.ToByte throws.
                frame[CodeValues.to(17)] = Convert.ToByte(value / CodeValues.to(72));
                long remainder = value - frame[CodeValues.to(17)] * CodeValues.to(72);
                frame[CodeValues.to(53)] = Convert.ToByte(remainder / CodeValues.to(7));
                long low = remainder - frame[CodeValues.to(53)] * CodeValues.to(7);
                frame[CodeValues.to(6)] = Convert.ToByte(low);
                Owner.LoadTx(frame);
            }
        }

        private sealed class FirstAddressFilter
        {
            public byte HighByte;
            public byte LowByte;

            internal bool Matches(ModuleInfo module)
            {
                return module.AdrH == HighByte && module.AdrL == LowByte;
            }
        }

        private sealed class SecondAddressFilter
        {
            public byte HighByte;
            public byte LowByte;

            internal bool Matches(ModuleInfo module)
            {
                return module.AdrH == HighByte && module.AdrL == LowByte;
            }
        }

        private sealed class ModeRequest
        {
            public byte HighByte;
            public byte LowByte;

            internal bool Matches(ModuleInfo module)
            {
                return module.AdrH == HighByte && module.AdrL == LowByte;
            }
        }

        private sealed class FourthAddressFilter
        {
            public byte HighByte;
            public byte LowByte;

            internal bool Matches(ModuleInfo module)
            {
                return module.AdrH == HighByte && module.AdrL == LowByte;
            }
        }

        private sealed class ModuleAddressFilter
        {
            public byte HighByte;
            public byte LowByte;

            internal bool Matches(ModuleInfo module)
            {
                return module.AdrH == HighByte && module.AdrL == LowByte;
            }
        }

        private sealed class DataReceivedWaiter
        {
            public byte AddressHigh;
            public byte AddressLow;
            public byte Location;
            public byte Value;
            public ManualResetEventSlim Signal;

            internal void OnDataReceived(object sender, DataReceivedEventArgs e)
            {
                // The length test guards the highest index that the match below reads.
                if (e.DataStream.Length <= CodeValues.to(17))
                    return;

                // A reply counts only when all five positions match: four supplied markers plus
                // one fixed value.
                if (e.DataStream[CodeValues.to(11)] == AddressHigh
                    && e.DataStream[CodeValues.to(12)] == AddressLow
                    && e.DataStream[CodeValues.to(13)] == CodeValues.to(67)
                    && e.DataStream[CodeValues.to(14)] == Location
                    && e.DataStream[CodeValues.to(17)] == Value)
                {
                    // Set is never reset here, so any further matching frames leave the event
                    // signalled. The waiter owns the reset.
                    Signal.Set();
                }
            }
        }

        private sealed class ModuleResetWorker
        {
            public BBusComunication Owner;
            public int ModuleId;
            public bool IsForced;
            public ModuleModel Model;

            internal void Run()
            {
                Owner.ResetEEpromLocations(ModuleId, IsForced, Model);
            }
        }

        private sealed class ModuleDeleteContext
        {
            public ModuleModel Model;

            internal bool MatchesModel(ModuleConfiguration configuration)
            {
                return configuration.Model == Model;
            }
        }

        private sealed class PingHostsAction
        {
            public BBusComunication Owner;
            public string LocalIp;

            internal void Execute()
            {
                Owner.PingHosts(LocalIp);
            }
        }

        private sealed class ConnectWorker
        {
            public BBusComunication Owner;
            public string Ip;
            public int Port;

            internal void Execute()
            {
                Owner.ConnectToHost(Ip, Port);
            }
        }

        private sealed class ConnectSyncWorker
        {
            public BBusComunication Owner;
            public string Ip;
            public int Port;

            internal void Execute()
            {
                Owner.ConnectToHost(Ip, Port);
            }
        }

        private sealed class PendingWrite
        {
            public BBusComunication Owner;
            public string Text;

            internal void Notify()
            {
                Owner.AddPendingLine(Text);
                if (Owner.logEventHandler != null)
                    Owner.logEventHandler.Invoke(Text);
                // Keeps aliveLogText non-null after listeners run, in case a handler cleared it.
                Owner.aliveLogText = Owner.aliveLogText ?? "";
            }
        }

        private sealed class LogMessage
        {
            public BBusComunication Owner;
            public string Message;

            internal void Route()
            {
                // While recording, only messages containing the marker text get through.
                // Everything else is dropped before it is stored or raised.
                if (Owner.isRecording && !Message.Contains(StringTable.tk(14364)))
                    return;

                // The line is stored and queued before listeners are called, so a handler that
                // throws cannot lose it.
                Owner.LogLines.Add(Message);
                Owner.AddPendingLine(Message);
                if (Owner.logEventHandler != null)
                    Owner.logEventHandler.Invoke(Message);
                Owner.aliveLogText = Owner.aliveLogText ?? "";
            }
        }

        private sealed class ConsoleSession
        {
            public BBusComunication Owner;
            public int Port;
            public ThreadStart Worker;

            internal void Launch()
            {
                // The consoleStarted flag lets only one worker start. A second launch while it is
                // set is ignored.
                if (Owner.consoleStarted)
                    return;

                if (Worker == null)
                    Worker = RunWorker;
                // The thread is background, so it does not keep the process alive on exit.
                new Thread(Worker) { IsBackground = true }.Start();
                // The flags are set after Start, so the worker may already be running before
                // consoleStarted becomes true. Two launches racing here can both pass the check.
                Owner.LoggingOn = true;
                Owner.consoleStarted = true;
                Owner.isLogEnabled = true;
            }

            internal void RunWorker()
            {
                Owner.RunConsoleListener(Port);
            }
        }

        private sealed partial class CommandState
        {
            public int Port;
            public BBusComunication Owner;
        }
    }
}
