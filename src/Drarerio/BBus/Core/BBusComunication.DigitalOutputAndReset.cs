/*
 * Builds fixed-size command packets for one bus module and hands each to LoadTx, one register
 * write per call. Each method fills a shared header once, then rewrites only the register and
 * value bytes between sends, so the order of the LoadTx calls sets the order of the writes.
 * SetDigitalOutput writes an output's function, its timing values, its zone values and its invert
 * flag. The two Logic methods write a command module's split address and output mask. ResetModule
 * sets the shared reset state, then starts a worker thread, and the three On… methods pass reset
 * progress, completion and errors to any attached handlers.
 */
namespace Drarerio.BBus.Core
{
    using System;
    using System.Threading;

    public partial class BBusComunication : ComClass1Interface
    {
        public void SetDigitalOutput(long moduleAddress, byte outputNumber, DigitalOutput function, DigitalParameters par, bool invert)
        {
            // The module address is split into a quotient byte and a remainder byte, so high *
            // divisor + low gives the address back. The cast to byte keeps only the low eight bits
            // of the quotient, so an address too large for that range wraps.
            byte high = (byte) (moduleAddress / CodeValues.to(7));
            byte low = (byte) (moduleAddress - (high * CodeValues.to(7)));
            // One buffer is reused for every write below. The header bytes set here stay fixed,
            // and only the register byte and the value byte change between LoadTx calls.
            byte[] packet = new byte[CodeValues.to(8)];
            packet[CodeValues.to(5)] = (byte) CodeValues.to(9);
            packet[CodeValues.to(0)] = (byte) CodeValues.to(5);
            packet[CodeValues.to(1)] = (byte) CodeValues.to(76);
            packet[CodeValues.to(11)] = high;
            packet[CodeValues.to(12)] = low;
            packet[CodeValues.to(13)] = (byte) CodeValues.to(56);
            packet[CodeValues.to(15)] = (byte) CodeValues.to(0);
            // Register index = block base + outputNumber - offset, so each output number selects
            // its own register in the function block.
            packet[CodeValues.to(14)] = (byte) ((CodeValues.to(22) + outputNumber) - CodeValues.to(0));
            // default(DigitalOutput) is the enum's zero value. That case writes only the function
            // byte and skips the timing writes, but the zone and invert writes below still run.
            if (function == default(DigitalOutput))
            {
                packet[CodeValues.to(17)] = (byte) CodeValues.to(5);
                LoadTx(packet);
            }
            else if ((int) function == CodeValues.to(0))
            {
                // Each timed function first writes its function code to the output's function
                // register.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                LoadTx(packet);
                // Moves to the time-low register block for the same output.
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte rapidHigh = (byte) CodeValues.to(0);
                // Only a time above the threshold gets a computed high part. Otherwise rapidHigh
                // keeps its starting value and the low part below works out to the whole time.
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    rapidHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                // The constant added to rapidHigh is subtracted again here, so low = time - (time
                // / divisor) * divisor, which is the remainder. With no split, the term is zero
                // and low = time.
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((rapidHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                // Both branches write the time-high register of the same block. They differ only
                // in the value: the computed high part, or the same constant that rapidHigh
                // started at.
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = rapidHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
            }
            else if ((int) function == CodeValues.to(1))
            {
                // Same function, time-low and time-high sequence as the case above, with this
                // case's function code.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(1);
                LoadTx(packet);
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte slowHigh = (byte) CodeValues.to(0);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    slowHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((slowHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = slowHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
            }
            else if ((int) function == CodeValues.to(11))
            {
                // Same three-write timing sequence, with this case's function code.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(11);
                LoadTx(packet);
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte stairHigh = (byte) CodeValues.to(0);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    stairHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((stairHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = stairHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
            }
            else if ((int) function == CodeValues.to(12))
            {
                // Same three-write timing sequence, with this case's function code.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(12);
                LoadTx(packet);
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte stairAlwaysHigh = (byte) CodeValues.to(0);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    stairAlwaysHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((stairAlwaysHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = stairAlwaysHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
            }
            else if ((int) function == CodeValues.to(13))
            {
                // Same three-write timing sequence, with this case's function code.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(13);
                LoadTx(packet);
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte sensorHigh = (byte) CodeValues.to(0);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    sensorHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((sensorHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = sensorHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
            }
            else if ((int) function == CodeValues.to(14))
            {
                // This case adds T2 writes around the timing sequence.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(14);
                LoadTx(packet);
                // T2 is written here before the timing values, but only when it is above the
                // threshold.
                if (par.T2 > CodeValues.to(5))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(90) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = par.T2;
                    LoadTx(packet);
                }
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte dimmerHigh = (byte) CodeValues.to(0);
                // A zero TempoGenerale or T2 is replaced by a constant before the timing split and
                // the final T2 write use it. The early T2 write above has already run with the
                // value as passed in.
                if (par.TempoGenerale == 0)
                {
                    par.TempoGenerale = CodeValues.to(0);
                }
                if (par.T2 == 0)
                {
                    par.T2 = (byte) CodeValues.to(0);
                }
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    dimmerHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((dimmerHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = dimmerHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(90) + outputNumber) - CodeValues.to(0));
                packet[CodeValues.to(17)] = par.T2;
                LoadTx(packet);
            }
            else if ((int) function == CodeValues.to(15))
            {
                packet[CodeValues.to(17)] = (byte) CodeValues.to(15);
                LoadTx(packet);
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(45) + outputNumber) - CodeValues.to(0));
                byte dimmerAlwaysHigh = (byte) CodeValues.to(0);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    dimmerAlwaysHigh = (byte) ((par.TempoGenerale / CodeValues.to(7)) + CodeValues.to(0));
                }
                packet[CodeValues.to(17)] = (byte) (par.TempoGenerale - ((dimmerAlwaysHigh - CodeValues.to(0)) * CodeValues.to(7)));
                LoadTx(packet);
                if (par.TempoGenerale > CodeValues.to(10))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = dimmerAlwaysHigh;
                    LoadTx(packet);
                }
                else
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(30) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = (byte) CodeValues.to(0);
                    LoadTx(packet);
                }
                // Unlike the case above, T2 goes to a different register block here and is written
                // only after the timing values.
                packet[CodeValues.to(14)] = (byte) ((CodeValues.to(91) + outputNumber) - CodeValues.to(0));
                packet[CodeValues.to(17)] = par.T2;
                LoadTx(packet);
            }
            else if ((int) function == CodeValues.to(17))
            {
                // Writes only the function byte, with no timing or T2 registers.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(17);
                LoadTx(packet);
            }
            else if ((int) function == CodeValues.to(53))
            {
                // Writes the function byte, then T2 only when T2 is above the threshold, with no
                // timing writes.
                packet[CodeValues.to(17)] = (byte) CodeValues.to(53);
                LoadTx(packet);
                if (par.T2 > CodeValues.to(5))
                {
                    packet[CodeValues.to(14)] = (byte) ((CodeValues.to(90) + outputNumber) - CodeValues.to(0));
                    packet[CodeValues.to(17)] = par.T2;
                    LoadTx(packet);
                }
            }
            // Walks the zone indices and writes only the zones flagged in WriteZone. par.WriteZone
            // and par.Zone must both cover every index the loop reaches, or the indexing throws.
            for (int zone = CodeValues.to(5); zone < CodeValues.to(17); zone += CodeValues.to(0))
            {
                if (par.WriteZone[zone])
                {
                    // Zones before the split point sit in one register block and later zones in
                    // another block, renumbered from zero. In both, register = block base +
                    // zoneIndex * stride + outputNumber - offset, so each zone owns a stride-wide
                    // run with one slot per output.
                    if (zone < CodeValues.to(12))
                    {
                        packet[CodeValues.to(14)] = (byte) (((CodeValues.to(48) + (zone * CodeValues.to(17))) + outputNumber) - CodeValues.to(0));
                    }
                    else
                    {
                        packet[CodeValues.to(14)] = (byte) (((CodeValues.to(92) + ((zone - CodeValues.to(12)) * CodeValues.to(17))) + outputNumber) - CodeValues.to(0));
                    }
                    packet[CodeValues.to(17)] = par.Zone[zone];
                    LoadTx(packet);
                }
            }
            // The last write for every function is the invert register, which gets one of two
            // constants chosen by invert.
            packet[CodeValues.to(14)] = (byte) ((CodeValues.to(93) + outputNumber) - CodeValues.to(0));
            byte invertValue = (byte) CodeValues.to(5);
            if (invert)
            {
                invertValue = (byte) CodeValues.to(0);
            }
            packet[CodeValues.to(17)] = invertValue;
            LoadTx(packet);
        }

        public void LogicSetOperand(long moduleAddress, byte commandAddress, byte commandOutput, bool inOutMon, byte function, byte operand)
        {
            // The module address and commandAddress are each split into quotient and remainder
            // bytes, the same way as in SetDigitalOutput.
            byte high = (byte) (moduleAddress / CodeValues.to(7));
            byte low = (byte) (moduleAddress - (high * CodeValues.to(7)));
            byte commandHigh = (byte) (commandAddress / CodeValues.to(7));
            byte commandLow = (byte) (commandAddress - (commandHigh * CodeValues.to(7)));
            // The mask is the base raised to (commandOutput - offset), so each output number gives
            // its own power. Convert.ToByte rounds the double and throws OverflowException when
            // the power does not fit in a byte.
            byte mask = Convert.ToByte(Math.Pow(CodeValues.tr(3), commandOutput - CodeValues.to(0)));
            byte[] packet = new byte[CodeValues.to(8)];
            packet[CodeValues.to(5)] = (byte) CodeValues.to(9);
            packet[CodeValues.to(0)] = (byte) CodeValues.to(5);
            packet[CodeValues.to(1)] = (byte) CodeValues.to(76);
            packet[CodeValues.to(11)] = high;
            packet[CodeValues.to(12)] = low;
            packet[CodeValues.to(13)] = (byte) CodeValues.to(56);
            packet[CodeValues.to(15)] = (byte) CodeValues.to(0);
            // Register = block base + stride * (function - offset) + (operand - offset). Each
            // function owns a stride-wide run of registers, one per operand.
            packet[CodeValues.to(14)] = (byte) ((CodeValues.to(48) + (CodeValues.to(17) * (function - CodeValues.to(0)))) + (operand - CodeValues.to(0)));
            packet[CodeValues.to(17)] = commandHigh;
            LoadTx(packet);
            // The low address byte goes to the same function and operand slot in a second block.
            packet[CodeValues.to(14)] = (byte) ((CodeValues.to(22) + (CodeValues.to(17) * (function - CodeValues.to(0)))) + (operand - CodeValues.to(0)));
            packet[CodeValues.to(17)] = commandLow;
            LoadTx(packet);
            // The mask goes to the same slot in a third block. All three writes must land for the
            // operand to be fully set.
            packet[CodeValues.to(14)] = (byte) ((CodeValues.to(94) + (CodeValues.to(17) * (function - CodeValues.to(0)))) + (operand - CodeValues.to(0)));
            packet[CodeValues.to(17)] = mask;
            LoadTx(packet);
        }

        /// <summary>
        /// Writes the same high, low and mask trio as LogicSetOperand, but into per-function
        /// registers with no operand slot.
        /// </summary>
        public void LogicSetCommand(long moduleAddress, byte commandAddress, byte commandOutput, byte function)
        {
            byte high = (byte) (moduleAddress / CodeValues.to(7));
            byte low = (byte) (moduleAddress - (high * CodeValues.to(7)));
            byte commandHigh = (byte) (commandAddress / CodeValues.to(7));
            byte commandLow = (byte) (commandAddress - (commandHigh * CodeValues.to(7)));
            byte mask = Convert.ToByte(Math.Pow(CodeValues.tr(3), commandOutput - CodeValues.to(0)));
            byte[] packet = new byte[CodeValues.to(8)];
            packet[CodeValues.to(5)] = (byte) CodeValues.to(9);
            packet[CodeValues.to(0)] = (byte) CodeValues.to(5);
            packet[CodeValues.to(1)] = (byte) CodeValues.to(76);
            packet[CodeValues.to(11)] = high;
            packet[CodeValues.to(12)] = low;
            packet[CodeValues.to(13)] = (byte) CodeValues.to(56);
            packet[CodeValues.to(15)] = (byte) CodeValues.to(0);
            // Register = block base + (function - offset), so each function has one register in
            // each of the three blocks.
            packet[CodeValues.to(14)] = (byte) (CodeValues.to(83) + (function - CodeValues.to(0)));
            packet[CodeValues.to(17)] = commandHigh;
            LoadTx(packet);
            packet[CodeValues.to(14)] = (byte) (CodeValues.to(84) + (function - CodeValues.to(0)));
            packet[CodeValues.to(17)] = commandLow;
            LoadTx(packet);
            packet[CodeValues.to(14)] = (byte) (CodeValues.to(85) + (function - CodeValues.to(0)));
            packet[CodeValues.to(17)] = mask;
            LoadTx(packet);
        }

        private void OnEndResetEEprom(long address)
        {
            // Nothing is raised when no handler is attached, and no error is reported.
            if (this.eepromResetEndHandler != null)
            {
                this.eepromResetEndHandler(address);
            }
        }

        private void OnErrorResetEEprom(long address, byte errorCode)
        {
            // Passes the address and error code on only when a handler is attached.
            if (this.eepromResetErrorHandler != null)
            {
                this.eepromResetErrorHandler(address, errorCode);
            }
        }

        private void OnResetEEpromPercent(double percent)
        {
            // Progress is passed on as a double, only when a handler is attached.
            if (this.eepromResetPercentHandler != null)
            {
                this.eepromResetPercentHandler(percent);
            }
        }

        /// <summary>
        /// tick is stored in delayMs even when the reset does not start.
        /// </summary>
        public void ResetModule(int address, bool resetadr, ModuleModel model, int tick, bool wait = false)
        {
            ModuleResetWorker update = new ModuleResetWorker();
            update.Owner = this;
            update.ModuleId = address;
            update.IsForced = resetadr;
            update.Model = model;
            this.delayMs = tick;
            // A reset starts only when no reply is pending and the serial port is open. Otherwise
            // the method returns without starting a thread and without any error or event.
            if (!this.awaitingReply && this.serialPort.IsOpen)
            {
                // A new event is made for each reset, so a wait below watches this reset's event.
                this.resetEvent = new ManualResetEvent(CodeValues.to(5) != 0);
                // The start location and the two counters are set before the thread starts, so
                // they hold their reset values before the worker begins.
                this.resetLocation = CodeValues.to(48);
                // These models start the reset at a different location from all others.
                if (((int) update.Model == CodeValues.to(21)) || ((int) update.Model == CodeValues.to(22)) || ((int) update.Model == CodeValues.to(23)))
                {
                    this.resetLocation = CodeValues.to(8);
                }
                // The target module is kept in an instance field as well as on the worker object.
                this.resetModuleAddress = update.ModuleId;
                this.unconfirmedWrites = (byte) CodeValues.to(5);
                this.awaitingConfirmation = (byte) CodeValues.to(5);
                // The worker runs Run on its own thread. Whether it is a background thread comes
                // from the comparison assigned to IsBackground.
                new Thread(new ThreadStart(update.Run)) { IsBackground = CodeValues.to(0) != 0 }.Start();
                if (wait)
                {
                    // Blocks for at most the timeout. The bool that WaitOne returns is ignored, so
                    // the call returns the same way whether the event was set or the wait timed
                    // out.
                    this.resetEvent.WaitOne(CodeValues.to(95));
                }
            }
        }
    }
}
