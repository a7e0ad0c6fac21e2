/*
 * Builds fixed-size byte frames that configure bus modules and hands each one to LoadTx. Every
 * method splits a long module address into a high byte (the quotient by to(7)) and a low byte (the
 * remainder), and places them at the same two frame indices. SetThermostatOffset also arms
 * statusTimer and the statusPoll fields, and OnStatusTimerElapsed later uses them to send a single
 * status request. ProgramEEpromLocationAndWait wraps ProgramEEpromLocation in a retry loop that
 * waits on a DataReceivedEvent subscriber. The digital-input setters all forward to
 * BuildOutputFrame and differ only in the mode, command fields and type they pass.
 */
using System;
using System.IO.Ports;
using System.Timers;
using System.Linq;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Offset termostato
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="offset"></param>
        public void SetThermostatOffset(long moduleAddress, double offset)
        {
            // The offset is clamped to tr(6) from above and tr(11) from below before it is
            // encoded, so any out-of-range request is silently limited rather than rejected.
            if (offset > CodeValues.tr(6)) offset = CodeValues.tr(6);
            if (offset < CodeValues.tr(11)) offset = CodeValues.tr(11);
            // The offset is scaled by tr(6), truncated toward zero, then shifted by tr(7), so
            // fractional steps below one unit are dropped and negative offsets stay below tr(7).
            byte valueOffset = (byte)((int)(offset * CodeValues.tr(6)) + CodeValues.tr(7));

            // The address is split the same way as in the frames: for an address of 3*D+5, where D
            // is to(7), HighByte is 3 and LowByte is 5.
            var filter = new ModuleAddressFilter();
            filter.HighByte = (byte)(moduleAddress / CodeValues.to(7));
            filter.LowByte = (byte)(moduleAddress - filter.HighByte * CodeValues.to(7));
            // Only the first module in modules that matches both bytes is used; if none matches,
            // module is null and the method returns below.
            var module = modules.Where(filter.Matches).FirstOrDefault();

            // Because && binds tighter than ||, this returns when the module is unknown, or when
            // its Model is neither of the two accepted values. In that case nothing is sent and
            // the status poll is not armed.
            if (module == null || (int)module.Model != CodeValues.to(21) && (int)module.Model != CodeValues.to(22))
            {
                return;
            }

            // The header is laid out as fixed bytes at indices to(5), to(0) and to(1), then the
            // address bytes, then the fields at to(13) to to(15). The offset payload goes at
            // to(17).
            byte[] dataOut = new byte[CodeValues.to(8)];
            dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
            dataOut[CodeValues.to(0)] = (byte)CodeValues.to(10);
            dataOut[CodeValues.to(1)] = (byte)CodeValues.to(5);
            // Unlike the plain byte casts used for the filter, Convert.ToByte throws
            // OverflowException when the quotient or remainder does not fit in a byte.
            dataOut[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            dataOut[CodeValues.to(12)] = Convert.ToByte(moduleAddress - dataOut[CodeValues.to(11)] * CodeValues.to(7));
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(56);
            dataOut[CodeValues.to(14)] = (byte)CodeValues.to(25);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);
            dataOut[CodeValues.to(17)] = valueOffset;
            LoadTx(dataOut);

            // Only the to(22) model gets a second frame. It reuses the same array with every
            // header field rewritten, and differs from the first frame only in the to(14) field
            // and the payload.
            if ((int)module.Model == CodeValues.to(22))
            {
                dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
                dataOut[CodeValues.to(0)] = (byte)CodeValues.to(10);
                dataOut[CodeValues.to(1)] = (byte)CodeValues.to(5);
                dataOut[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));
                dataOut[CodeValues.to(12)] = Convert.ToByte(moduleAddress - dataOut[CodeValues.to(11)] * CodeValues.to(7));
                dataOut[CodeValues.to(13)] = (byte)CodeValues.to(56);
                dataOut[CodeValues.to(14)] = (byte)CodeValues.to(41);
                dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);
                dataOut[CodeValues.to(17)] = (byte)CodeValues.to(14);
                LoadTx(dataOut);
            }

            // These four fields are the shared state read by OnStatusTimerElapsed. The counter
            // restarts at to(5), the threshold is to(79), and the stored address marks a poll as
            // pending. A second call before the poll fires overwrites the address and restarts the
            // count, so only the latest module is polled.
            statusTimer.Start();
            statusPollTicks = CodeValues.to(5);
            statusPollDelay = CodeValues.to(79);
            statusPollAddress = moduleAddress;
        }

        /// <summary>
        /// Loop status
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnStatusTimerElapsed(object source, ElapsedEventArgs e)
        {
            // -1 means no poll is pending, so the handler resets the counter and stops the timer
            // without sending anything.
            if (statusPollAddress == -1)
            {
                statusPollTicks = CodeValues.to(5);
                statusTimer.Stop();
                return;
            }

            // While the counter is at or below the threshold, each tick only advances it by to(0).
            // The request goes out on the first tick where the counter passes statusPollDelay.
            // Starting from s with step k and threshold d, that is the first tick on which s + n·k
            // > d.
            if (statusPollTicks <= statusPollDelay)
            {
                statusPollTicks += CodeValues.to(0);
                return;
            }

            // One request is sent per arming. Afterwards the timer is stopped and the address is
            // cleared to -1, so another SetThermostatOffset call is needed to poll again.
            RequestModuleStatus(statusPollAddress);
            statusTimer.Stop();
            statusPollAddress = -1;
            statusPollTicks = CodeValues.to(5);
        }


        /// <summary>
        /// Ora
        /// </summary>
        public void SetClockBroadcast()
        {
            // Every field comes from the local clock at the moment of the call, so the broadcast
            // time is that of this machine.
            byte hour, minute, day, second, month, week, year;

            DateTime clock = DateTime.Now;
            hour = (byte)(clock.Hour);
            minute = (byte)(clock.Minute);
            day = (byte)(clock.Day);
            second = (byte)(clock.Second);
            month = (byte)(clock.Month);
            // DayOfWeek converts to 0 for Sunday through 6 for Saturday.
            week = (byte)clock.DayOfWeek;
            // The year is sent as an offset from to(80) so that it fits in one byte.
            year = (byte)(clock.Year - CodeValues.to(80));


            // This frame uses length to(58), not the to(8) used by the other frames, to make room
            // for the seven time fields.
            byte[] dataOut = new byte[CodeValues.to(58)];

            dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
            dataOut[CodeValues.to(0)] = (byte)CodeValues.to(10);
            dataOut[CodeValues.to(1)] = (byte)CodeValues.to(5);
            // Both address bytes hold the same constant to(71) instead of a split module address,
            // so no module lookup is done here.
            dataOut[CodeValues.to(11)] = (byte)CodeValues.to(71);
            dataOut[CodeValues.to(12)] = (byte)CodeValues.to(71);
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(81);
            dataOut[CodeValues.to(14)] = (byte)CodeValues.to(0);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(15);
            // The time fields start at payload index to(17) with seconds, followed by minutes,
            // hours, weekday, day, month and year at their own fixed indices.
            dataOut[CodeValues.to(17)] = second;
            dataOut[CodeValues.to(53)] = minute;
            dataOut[CodeValues.to(6)] = hour;
            dataOut[CodeValues.to(59)] = week;
            dataOut[CodeValues.to(60)] = day;
            dataOut[CodeValues.to(61)] = month;
            dataOut[CodeValues.to(62)] = year;
            LoadTx(dataOut);
        }


        /// <summary>
        /// Registro EEprom scrittura e attesa risposta
        /// </summary>
        /// <param name="module_address"></param>
        /// <returns></returns>
        public bool ProgramEEpromLocationAndWait(long module_address, byte location, byte value)
        {
            // The waiter carries the location, the value and the split address, which is all the
            // data its OnDataReceived handler has available.
            var waiter = new DataReceivedWaiter();
            waiter.Location = location;
            waiter.Value = value;
            waiter.AddressHigh = (byte)(module_address / CodeValues.to(7));
            waiter.AddressLow = (byte)(module_address - waiter.AddressHigh * CodeValues.to(7));

            int attempt = CodeValues.to(5);
            // The signal starts in the state given by to(5) != 0. Results in this method are
            // likewise written as comparisons of to() values with zero.
            waiter.Signal = new ManualResetEventSlim(CodeValues.to(5) != 0);

            try
            {
                // The handler is attached before the first frame is sent, so a reply that arrives
                // quickly is not missed. The finally block detaches it on every exit path,
                // including exceptions.
                DataReceivedEvent += waiter.OnDataReceived;
                // Attempts run from to(5) up to, but not including, to(13), in steps of to(0).
                // Each attempt resends the write and then blocks for up to to(2) milliseconds.
                for (; attempt < CodeValues.to(13); attempt += CodeValues.to(0))
                {
                    ProgramEEpromLocation(module_address, waiter.Location, waiter.Value);
                    if (waiter.Signal.Wait(CodeValues.to(2)))
                    {
                        // The method returns as soon as the waiter sets the signal during any
                        // attempt.
                        return CodeValues.to(0) != 0;
                    }
                }
                // This value is reached only after every attempt has timed out without the signal
                // being set.
                return CodeValues.to(5) != 0;
            }
            finally
            {
                DataReceivedEvent -= waiter.OnDataReceived;
            }
        }


        /// <summary>
        /// Sends one write frame carrying the location and value, then changes the to(13) field of
        /// the same array and appends it to frames.
        /// </summary>
        public void ProgramEEpromLocation(long moduleAddress, byte location, byte value)
        {
            byte mod = (byte)(moduleAddress / CodeValues.to(7));
            byte device = (byte)(moduleAddress - mod * CodeValues.to(7));

            byte[] dataOut = new byte[CodeValues.to(8)];

            dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
            dataOut[CodeValues.to(0)] = (byte)CodeValues.to(5);
            dataOut[CodeValues.to(1)] = (byte)CodeValues.to(76);

            dataOut[CodeValues.to(11)] = mod;
            dataOut[CodeValues.to(12)] = device;
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(56);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);
            dataOut[CodeValues.to(14)] = location;
            dataOut[CodeValues.to(17)] = value;
            LoadTx(dataOut);

            // The array added to frames is the same instance that was just passed to LoadTx. It is
            // changed only in the to(13) field; to(15) is rewritten with the value it already had.
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(67);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);
            frames.Add(dataOut);
        }

        /// <summary>
        /// Set SND command
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="season"></param>
        /// <param name="commandAddress"></param>
        /// <param name="commandOutput"></param>

        public void SetSNDCommandOut(long moduleAddress, ThermoStatus season,
                                        long commandAddress, byte commandOutput)
        {

            byte mod = (byte)(moduleAddress / CodeValues.to(7));
            byte device = (byte)(moduleAddress - mod * CodeValues.to(7));
            byte commandHigh = (byte)(commandAddress / CodeValues.to(7));
            byte commandLow = (byte)(commandAddress - commandHigh * CodeValues.to(7));
            // The output number is turned into a single-bit mask; it must be small enough that the
            // power stays inside a byte, or Convert.ToByte throws.
            byte outputMask = Convert.ToByte(Math.Pow(CodeValues.tr(3), commandOutput - CodeValues.to(0)));

            byte[] dataOut;
            dataOut = new byte[CodeValues.to(8)];

            dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
            dataOut[CodeValues.to(0)] = (byte)CodeValues.to(5);
            dataOut[CodeValues.to(1)] = (byte)CodeValues.to(76);

            dataOut[CodeValues.to(11)] = mod;
            dataOut[CodeValues.to(12)] = device;
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(56);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);

            // adjust is to(5) unless season converts to to(0), in which case it becomes to(0). The
            // same adjust is added to all five register numbers, so the two seasons address
            // parallel register sets.
            byte adjust = (byte)CodeValues.to(5);

            if ((int)season == CodeValues.to(0))
            {
                adjust = (byte)CodeValues.to(0);
            }

            // Registers are written in a fixed order: the two fixed-value registers first, then
            // the command high byte, the command low byte and the output mask.
            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(58) + adjust);
            dataOut[CodeValues.to(17)] = (byte)CodeValues.to(5);
            LoadTx(dataOut);    // scrive FT

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(82) + adjust);
            dataOut[CodeValues.to(17)] = (byte)CodeValues.to(5);
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(83) + adjust);
            dataOut[CodeValues.to(17)] = commandHigh;
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(84) + adjust);
            dataOut[CodeValues.to(17)] = commandLow;
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(85) + adjust);
            dataOut[CodeValues.to(17)] = outputMask;
            LoadTx(dataOut);

        }




        /// <summary>
        /// This method uses the same season-adjusted registers as SetSNDCommandOut. It writes to(5)
        /// into the command address and mask registers, the fancoil zone into the to(58) register,
        /// and to(0) into the to(82) register.
        /// </summary>
        public void SetSNDFancoilOut(long moduleAddress, ThermoStatus season, byte fancoilZone)
        {
            byte mod = (byte)(moduleAddress / CodeValues.to(7));
            byte device = (byte)(moduleAddress - mod * CodeValues.to(7));

            byte[] dataOut = new byte[CodeValues.to(8)];

            dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
            dataOut[CodeValues.to(0)] = (byte)CodeValues.to(5);
            dataOut[CodeValues.to(1)] = (byte)CodeValues.to(76);

            dataOut[CodeValues.to(11)] = mod;
            dataOut[CodeValues.to(12)] = device;
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(56);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);

            byte adjust = (byte)CodeValues.to(5);
            if ((int)season == CodeValues.to(0)) adjust = (byte)CodeValues.to(0);

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(83) + adjust);
            dataOut[CodeValues.to(17)] = (byte)CodeValues.to(5);
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(84) + adjust);
            dataOut[CodeValues.to(17)] = (byte)CodeValues.to(5);
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(85) + adjust);
            dataOut[CodeValues.to(17)] = (byte)CodeValues.to(5);
            LoadTx(dataOut);

            // Here the zone is written after the three command registers, which reverses the order
            // used by SetSNDCommandOut.
            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(58) + adjust);
            dataOut[CodeValues.to(17)] = fancoilZone;
            LoadTx(dataOut);        // scrive FT

            dataOut[CodeValues.to(14)] = (byte)(CodeValues.to(82) + adjust);
            dataOut[CodeValues.to(17)] = (byte)CodeValues.to(0);
            LoadTx(dataOut);

        }

        /// <summary>
        /// Set SND command
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="fancoilZone"></param>
        /// <param name="commandAddress"></param>
        /// <param name="commandOutput"></param>

        public void SetSNDRHOut(long moduleAddress, byte fancoilZone, long commandAddress, byte commandOutput)
        {
            // This method uses the fixed registers to(86), to(87) and to(88) with no season
            // adjustment, and writes the command high byte, low byte and output mask in that
            // order.
            byte mod = (byte)(moduleAddress / CodeValues.to(7));
            byte device = (byte)(moduleAddress - mod * CodeValues.to(7));
            byte commandHigh = (byte)(commandAddress / CodeValues.to(7));
            byte commandLow = (byte)(commandAddress - commandHigh * CodeValues.to(7));
            // This uses the same single-bit mask rule as SetSNDCommandOut, so commandOutput must
            // keep the power inside a byte or Convert.ToByte throws.
            byte outputMask = Convert.ToByte(Math.Pow(CodeValues.tr(3), commandOutput - CodeValues.to(0)));

            byte[] dataOut;
            dataOut = new byte[CodeValues.to(8)];

            dataOut[CodeValues.to(5)] = (byte)CodeValues.to(9);
            dataOut[CodeValues.to(0)] = (byte)CodeValues.to(5);
            dataOut[CodeValues.to(1)] = (byte)CodeValues.to(76);

            dataOut[CodeValues.to(11)] = mod;
            dataOut[CodeValues.to(12)] = device;
            dataOut[CodeValues.to(13)] = (byte)CodeValues.to(56);
            dataOut[CodeValues.to(15)] = (byte)CodeValues.to(0);

            dataOut[CodeValues.to(14)] = (byte)CodeValues.to(86);
            dataOut[CodeValues.to(17)] = commandHigh;
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)CodeValues.to(87);
            dataOut[CodeValues.to(17)] = commandLow;
            LoadTx(dataOut);

            dataOut[CodeValues.to(14)] = (byte)CodeValues.to(88);
            dataOut[CodeValues.to(17)] = outputMask;
            LoadTx(dataOut);

        }


        /// <summary>
        /// Set input
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="inputNumber"></param>
        /// <param name="commandAddress"></param>
        /// <param name="commandOutput"></param>
        /// <param name="doubleClick"></param>
        /// <param name="type"></param>
        public void SetDigitalInputComand(long moduleAddress, byte inputNumber,
                                        long commandAddress, byte commandOutput,
                                        bool doubleClick, DigitalInput type)
        {
            // Passes mode to(0) together with the real command address and output, so
            // BuildOutputFrame receives a full command target.
            BuildOutputFrame(moduleAddress, inputNumber, (DigitalInputMode)CodeValues.to(0),
                                commandAddress, commandOutput, doubleClick, type);
        }



        /// <summary>
        /// Set input
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="inputNumber"></param>
        /// <param name="zone"></param>
        /// <param name="doubleClick"></param>
        public void SetDigitalInputGroup(long moduleAddress, byte inputNumber,
                                            byte zone, bool doubleClick)
        {
            // Passes mode to(5), to(5) as the command address and the zone in the command-output
            // slot, with no input type.
            BuildOutputFrame(moduleAddress, inputNumber, (DigitalInputMode)CodeValues.to(5),
                                            CodeValues.to(5), zone, doubleClick, null);
        }


        /// <summary>
        /// Set input
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="inputNumber"></param>
        /// <param name="zone"></param>
        /// <param name="doubleClick"></param>
        public void SetDigitalInputZone(long moduleAddress, byte inputNumber,
                                        byte zone, bool doubleClick, DigitalInput type)
        {
            // This builds the same call as SetDigitalInputGroup, except that the caller's input
            // type is passed instead of null.
            BuildOutputFrame(moduleAddress, inputNumber, (DigitalInputMode)CodeValues.to(5),
                                                            CodeValues.to(5), zone, doubleClick, type);
        }
    }
}
