/*
 * Decodes incoming auto-addressing frames and builds outgoing address, dimmer and output frames
 * for the bus. Incoming frames go through ProcessAutoAddressingFrame, which branches on IsPaused,
 * autoAdrEnabled and shiftAddresses. Depending on the branch, it reports modules through
 * AutoAdrEventCent, records their addresses once in ignoredAddresses, and removes matched entries
 * from discoveredModules while resetting addressAttempts. The outgoing methods fill a zeroed byte
 * array of CodeValues.to(8) bytes, pass it to LoadTx and log it through LogMessageText, while the
 * MAC-based commands run through SafeInvoke. Addresses are carried as two bytes weighted by
 * CodeValues.to(7), and MACs as three bytes weighted by CodeValues.to(72) and CodeValues.to(7).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Collections.Concurrent;
using Drarerio.BBus.Core;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// The source address is decoded as data[to(0)] * to(7) + data[to(1)], and the MAC comes
        /// from the three bytes at to(53), to(6) and to(59). Every lookup in discoveredModules
        /// matches on that same MAC formula.
        /// </summary>
        private void ProcessAutoAddressingFrame(byte[] data)
        {
            try
            {
                // Only a paused instance runs the discovery and assignment logic. Otherwise only
                // the standard feed branch at the bottom applies.
                if (IsPaused)
                {
                    // With high byte h and low byte l, the address is h * CodeValues.to(7) + l.
                    // For example, h = 2 and l = 3 gives 2 * to(7) + 3.
                    int remoteaddress = data[CodeValues.to(0)] * CodeValues.to(7) + data[CodeValues.to(1)];

                    #region applicazione remota
                    // A source address equal to CodeValues.to(71) or zero lands here. With
                    // autoAdrEnabled the module is queued in discoveredModules for later
                    // assignment; otherwise it is reported at once.
                    if (remoteaddress == CodeValues.to(71) || remoteaddress == 0)
                    {
                        // The MAC weights data[to(53)] by to(72) and data[to(6)] by to(7), then
                        // adds data[to(59)].
                        uint remotesrcmac = (uint)(data[CodeValues.to(53)] * CodeValues.to(72) + data[CodeValues.to(6)] * CodeValues.to(7) + data[CodeValues.to(59)]);

                        if (autoAdrEnabled)
                        {
                            discoveredModules.Add(new ModuleInfo { Mac = remotesrcmac, Code = data[CodeValues.to(17)], Version = data[CodeValues.to(60)] });
                        }
                        else
                        {
                            // AutoAdrEventCent receives the address, the byte at to(17), the byte
                            // at to(60) and the MAC, all as strings. The same argument order is
                            // used at every call.
                            AutoAdrEventCent(remoteaddress.ToString(), data[CodeValues.to(17)].ToString(), data[CodeValues.to(60)].ToString(), Convert.ToString(remotesrcmac));
                        }
                    }
                    #endregion
                    #region comando locale non abilitato
                    else
                    {
                        // Without shiftAddresses, a frame from an already-addressed module is
                        // reported, its address is remembered, and it stops being a pending
                        // candidate.
                        if (!shiftAddresses)
                        {
                            uint localsrcmac = (uint)(data[CodeValues.to(53)] * CodeValues.to(72) + data[CodeValues.to(6)] * CodeValues.to(7) + data[CodeValues.to(59)]);
                            // Convert.ToInt16 throws OverflowException if the combined value
                            // exceeds short.MaxValue. The outer catch handles it and the frame is
                            // dropped.
                            short localAddress = Convert.ToInt16(data[CodeValues.to(0)] * CodeValues.to(7) + data[CodeValues.to(1)]);

                            #region estensione remota
                            if (localAddress != CodeValues.to(71) && localAddress != 0)
                            {
                                AutoAdrEventCent(localAddress.ToString(), data[CodeValues.to(17)].ToString(), data[CodeValues.to(60)].ToString(), Convert.ToString(localsrcmac));

                                // The Exists check keeps ignoredAddresses free of duplicate
                                // entries.
                                if (!ignoredAddresses.Exists(c => c == localAddress))
                                {
                                    ignoredAddresses.Add(localAddress);
                                }

                                // Only the first module with a matching MAC is removed, and
                                // addressAttempts returns to CodeValues.to(5) only when a removal
                                // happens.
                                var getinfo = discoveredModules.Where(c => c.Mac == localsrcmac).FirstOrDefault();
                                if (getinfo != null)
                                {
                                    discoveredModules.Remove(getinfo);
                                    addressAttempts = (byte)CodeValues.to(5);
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            #region indirizzo collegato ad un protocollo automatico
                            // In shifting mode, a frame is treated as part of the automatic
                            // protocol when byte to(11) exceeds to(5) and byte to(12) is nonzero.
                            // The opcode in data[to(13)] then picks the registration reply or the
                            // assignment confirmation.
                            if (data[CodeValues.to(11)] > CodeValues.to(5) && data[CodeValues.to(12)] != 0)
                            {
                                #region protocollo registrazione
                                if (data[CodeValues.to(13)] == CodeValues.to(69))
                                {
                                    // The reply echoes the incoming bytes at to(11) and to(12) and
                                    // sets the rest to constants. Any slot not assigned stays zero
                                    // because the new array starts zeroed.
                                    byte[] autoadr = new byte[CodeValues.to(8)];

                                    autoadr[CodeValues.to(0)] = (byte)CodeValues.to(5);
                                    autoadr[CodeValues.to(1)] = (byte)CodeValues.to(76);
                                    autoadr[CodeValues.to(5)] = (byte)CodeValues.to(9);
                                    autoadr[CodeValues.to(11)] = data[CodeValues.to(11)];
                                    autoadr[CodeValues.to(12)] = data[CodeValues.to(12)];
                                    autoadr[CodeValues.to(13)] = (byte)CodeValues.to(56);
                                    autoadr[CodeValues.to(14)] = (byte)CodeValues.to(0);
                                    autoadr[CodeValues.to(15)] = (byte)CodeValues.to(0);
                                    autoadr[CodeValues.to(17)] = (byte)CodeValues.to(5);
                                    LoadTx(autoadr);
                                }
                                #endregion
                                #region richiesta assegnazione indirizzo
                                else if (data[CodeValues.to(13)] == CodeValues.to(67))
                                {
                                    // A match needs a pending module with the frame's MAC and
                                    // data[to(14)] equal to to(0). Otherwise the frame is ignored.
                                    var getautoadr = discoveredModules.Where(c => c.Mac == data[CodeValues.to(53)] * CodeValues.to(72) + data[CodeValues.to(6)] * CodeValues.to(7) + data[CodeValues.to(59)]).FirstOrDefault();
                                    if (getautoadr != null && data[CodeValues.to(14)] == CodeValues.to(0))
                                    {
                                        // The confirmed address uses data[to(17)] as the high part
                                        // and data[to(12)] as the low part, not the source-address
                                        // pair. For example, bytes 1 and 5 give 1 * to(7) + 5.
                                        short assignedAddress = Convert.ToInt16(data[CodeValues.to(17)] * CodeValues.to(7) + data[CodeValues.to(12)]);

                                        if (!ignoredAddresses.Exists(c => c == assignedAddress))
                                        {
                                            ignoredAddresses.Add(assignedAddress);
                                        }

                                        // The event reports the code, version and MAC stored in
                                        // the queued ModuleInfo rather than those bytes of the
                                        // current frame.
                                        AutoAdrEventCent(assignedAddress.ToString(), getautoadr.Code.ToString(), getautoadr.Version.ToString(), getautoadr.Mac.ToString());

                                        discoveredModules.Remove(getautoadr);
                                        addressAttempts = (byte)CodeValues.to(5);
                                    }
                                }
                                #endregion

                            }
                            else
                            {
                                // Frames outside the automatic protocol are handled like the
                                // non-shifting case, unless their opcode is the assignment value
                                // to(67).
                                if (data[CodeValues.to(13)] != CodeValues.to(67))
                                {
                                    short remoteadr = Convert.ToInt16(data[CodeValues.to(0)] * CodeValues.to(7) + data[CodeValues.to(1)]);
                                    uint remotemac = (uint)(data[CodeValues.to(53)] * CodeValues.to(72) + data[CodeValues.to(6)] * CodeValues.to(7) + data[CodeValues.to(59)]);

                                    if (remoteadr != CodeValues.to(71) && remoteadr != 0)
                                    {
                                        AutoAdrEventCent(remoteadr.ToString(), data[CodeValues.to(17)].ToString(), data[CodeValues.to(60)].ToString(), Convert.ToString(remotemac));

                                        if (!ignoredAddresses.Exists(c => c == remoteadr))
                                        {
                                            ignoredAddresses.Add(remoteadr);
                                        }

                                        var getinfo = discoveredModules.Where(c => c.Mac == remotemac).FirstOrDefault();
                                        if (getinfo != null)
                                        {
                                            discoveredModules.Remove(getinfo);
                                            addressAttempts = (byte)CodeValues.to(5);
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion

                }
                else
                {
                    #region feed standard
                    // Outside pause mode, only frames whose byte to(14) equals to(0) are reported.
                    // The Brain and non-Brain branches make the same AutoAdrEventCent call.
                    if (data[CodeValues.to(14)] == CodeValues.to(0))
                    {
                        int localAddress = data[CodeValues.to(0)] * CodeValues.to(7) + data[CodeValues.to(1)];

                        // The MAC is held in a long here instead of a uint. The three-byte sum is
                        // non-negative, so its string form is the same.
                        long localsrcmac = (data[CodeValues.to(53)] * CodeValues.to(72) + data[CodeValues.to(6)] * CodeValues.to(7) + data[CodeValues.to(59)]);

                        if (DeviceKind == System_Type.Brain)
                        {
                            AutoAdrEventCent(localAddress.ToString(), data[CodeValues.to(17)].ToString(), data[CodeValues.to(60)].ToString(), Convert.ToString(localsrcmac));
                        }
                        else
                        {
                            AutoAdrEventCent(localAddress.ToString(), data[CodeValues.to(17)].ToString(), data[CodeValues.to(60)].ToString(), Convert.ToString(localsrcmac));
                        }
                    }
                    #endregion
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as IndexOutOfRangeException from a short array or an
                // overflow in Convert.ToInt16, is passed to AddPendingLine as its message. Nothing
                // is rethrown and the frame is discarded.
                AddPendingLine(ex.Message);
            }
        }

        public void ResetAllAddress()
        {
            // BuildResetFrame runs inside SafeInvoke, so it follows the same calling path as the
            // other MAC-based commands.
            SafeInvoke(BuildResetFrame);
        }

        public void ChangeAdrFromMac(string newadr, string macMod)
        {
            // newadr and macMod are passed as unparsed strings. SetNewAddress also receives this
            // instance.
            SafeInvoke(() => SetNewAddress(newadr, macMod, this));
        }

        public void FindModuleFromMac(string macMod)
        {
            // IdentifyModule receives the MAC string unparsed, together with this instance.
            SafeInvoke(() => IdentifyModule(macMod, this));
        }

        public void NightDimmerSet(byte percent, byte transitiontimeSecond)
        {
            byte[] framedimmer = new byte[CodeValues.to(8)];

            // The percent is scaled as (percent * to(10)) / to(18) with integer division, so any
            // remainder is dropped. Unlike SwitchDimmer, nothing clamps it first. Convert.ToByte
            // throws OverflowException if the result passes 255, and this method does not catch
            // it.
            byte newpercent = Convert.ToByte((percent * CodeValues.to(10)) / CodeValues.to(18));

            #region intestazione
            framedimmer[CodeValues.to(13)] = (byte)CodeValues.to(75);

            framedimmer[CodeValues.to(17)] = newpercent;
            #endregion

            #region header
            framedimmer[CodeValues.to(5)] = (byte)CodeValues.to(9);

            // The transition time goes into the byte at to(53) unscaled.
            framedimmer[CodeValues.to(53)] = transitiontimeSecond;

            framedimmer[CodeValues.to(0)] = (byte)CodeValues.to(10);

            framedimmer[CodeValues.to(11)] = (byte)CodeValues.to(5);

            framedimmer[CodeValues.to(12)] = (byte)CodeValues.to(5);

            framedimmer[CodeValues.to(14)] = (byte)CodeValues.to(5);

            framedimmer[CodeValues.to(15)] = (byte)CodeValues.to(11);

            framedimmer[CodeValues.to(6)] = (byte)CodeValues.to(5);

            framedimmer[CodeValues.to(1)] = (byte)CodeValues.to(5);
            #endregion

            // The frame is queued before the log line is written.
            LoadTx(framedimmer);

            LogMessageText(string.Concat(StringTable.tk(12582), percent.ToString(), StringTable.tk(12618), transitiontimeSecond.ToString(), StringTable.tk(12668)));
        }

        /// <summary>
        /// Nothing is sent when moduleAddress or outputnr is zero. The percent is clamped to
        /// to(18), so the scaled byte never exceeds to(10).
        /// </summary>
        public void SwitchDimmer(long moduleAddress, byte outputnr, byte percent, byte transitiontimeSecond)
        {
            byte[] frame = null;

            if (moduleAddress == 0 || outputnr == 0)
                return;

            if (percent > CodeValues.to(18))
                percent = (byte)CodeValues.to(18);

            byte newpercent = Convert.ToByte((percent * CodeValues.to(10)) / CodeValues.to(18));

            #region intestazione
            frame = new byte[CodeValues.to(8)];

            frame[CodeValues.to(17)] = outputnr;

            frame[CodeValues.to(0)] = (byte)CodeValues.to(10);

            frame[CodeValues.to(1)] = (byte)CodeValues.to(5);

            frame[CodeValues.to(53)] = newpercent;

            frame[CodeValues.to(5)] = (byte)CodeValues.to(9);

            // The address is split into high = moduleAddress / to(7) and low = moduleAddress -
            // high * to(7), which is the remainder. For example, 2 * to(7) + 3 gives high 2 and
            // low 3. Convert.ToByte throws OverflowException when the high part exceeds 255 or the
            // address is negative.
            frame[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));

            frame[CodeValues.to(12)] = Convert.ToByte(moduleAddress - frame[CodeValues.to(11)] * CodeValues.to(7));

            frame[CodeValues.to(15)] = (byte)CodeValues.to(11);

            frame[CodeValues.to(14)] = (byte)CodeValues.to(0);

            frame[CodeValues.to(13)] = (byte)CodeValues.to(11);

            frame[CodeValues.to(6)] = transitiontimeSecond;
            #endregion

            LoadTx(frame);

            LogMessageText(string.Concat(StringTable.tk(12667), moduleAddress.ToString(), StringTable.tk(12646), outputnr.ToString(), StringTable.tk(12640), percent.ToString(), StringTable.tk(12700), transitiontimeSecond.ToString(), StringTable.tk(12686)));
        }

        public void SwitchDimmerRGB(long moduleAddress, byte percentR, byte percentG, byte percentB, byte transitiontimeSecond)
        {
            // Passing null for percentLux means only the RGB frame is sent.
            SwitchDimmerRGB(moduleAddress, percentR, percentG, percentB, null, transitiontimeSecond);
        }

        /// <summary>
        /// Each channel is clamped to to(18) and scaled the same way as SwitchDimmer, into the
        /// bytes at to(53), to(6) and to(59). Nothing is sent for a zero moduleAddress.
        /// </summary>
        public void SwitchDimmerRGB(long moduleAddress, byte percentR, byte percentG, byte percentB, byte? percentLux, byte transitiontimeSecond)
        {
            if (moduleAddress == 0)
                return;

            if (percentR > CodeValues.to(18))
                percentR = (byte)CodeValues.to(18);

            if (percentG > CodeValues.to(18))
                percentG = (byte)CodeValues.to(18);

            if (percentB > CodeValues.to(18))
                percentB = (byte)CodeValues.to(18);



            byte[] updatelamp = new byte[CodeValues.to(8)];


            updatelamp[CodeValues.to(13)] = (byte)CodeValues.to(11);

            updatelamp[CodeValues.to(53)] = Convert.ToByte((percentR * CodeValues.to(10)) / CodeValues.to(18));

            updatelamp[CodeValues.to(6)] = Convert.ToByte((percentG * CodeValues.to(10)) / CodeValues.to(18));

            updatelamp[CodeValues.to(59)] = Convert.ToByte((percentB * CodeValues.to(10)) / CodeValues.to(18));

            updatelamp[CodeValues.to(60)] = transitiontimeSecond;

            // The address uses the same high/remainder split by CodeValues.to(7) as SwitchDimmer.
            updatelamp[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));

            updatelamp[CodeValues.to(12)] = Convert.ToByte(moduleAddress - updatelamp[CodeValues.to(11)] * CodeValues.to(7));

            updatelamp[CodeValues.to(0)] = (byte)CodeValues.to(10);

            updatelamp[CodeValues.to(1)] = (byte)CodeValues.to(5);

            updatelamp[CodeValues.to(5)] = (byte)CodeValues.to(9);

            updatelamp[CodeValues.to(14)] = (byte)CodeValues.to(0);

            updatelamp[CodeValues.to(15)] = (byte)CodeValues.to(13);

            updatelamp[CodeValues.to(17)] = (byte)CodeValues.to(18);

            LoadTx(updatelamp);

            LogMessageText(string.Concat(StringTable.tk(12685), moduleAddress.ToString(), StringTable.tk(12727), percentR.ToString(), StringTable.tk(12720), percentG.ToString(), StringTable.tk(12717), percentB.ToString(), StringTable.tk(12710), transitiontimeSecond.ToString(), StringTable.tk(12760)));

            // When percentLux is given, SwitchDimmer sends a second frame to output
            // CodeValues.to(12) with the same transition time. SwitchDimmer clamps the lux percent
            // itself.
            if (percentLux != null)
            {
                SwitchDimmer(moduleAddress, (byte)CodeValues.to(12), percentLux.GetValueOrDefault(), transitiontimeSecond);
            }
        }

        /// <summary>
        /// Nothing is sent when moduleAddress or outputnr is zero.
        /// </summary>
        public void SwitchOutput(long moduleAddress, byte outputnr, byte status)
        {
            byte[] frame = null;

            if (moduleAddress == 0 || outputnr == 0)
                return;



            // The mask is CodeValues.tr(3) raised to the power (outputnr - to(0)). Math.Pow
            // returns a double, which Convert.ToByte rounds, and a large outputnr makes it throw
            // OverflowException.
            byte outputMask = Convert.ToByte(Math.Pow(CodeValues.tr(3), outputnr - CodeValues.to(0)));

            byte outputState = (byte)CodeValues.to(5);
            // Any nonzero status sets the state byte equal to the mask. Zero leaves it at
            // CodeValues.to(5).
            if (status != 0)
            {
                outputState = outputMask;
            }

            // Here the log line is written before the frame is queued, the reverse of the dimmer
            // methods.
            LogMessageText(string.Concat(StringTable.tk(12759), moduleAddress.ToString(), StringTable.tk(12738), outputnr.ToString(), StringTable.tk(12796), status.ToString(), StringTable.tk(12789)));

            #region intestazione
            frame = new byte[CodeValues.to(8)];

            frame[CodeValues.to(5)] = (byte)CodeValues.to(9);

            frame[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            frame[CodeValues.to(12)] = Convert.ToByte(moduleAddress - frame[CodeValues.to(11)] * CodeValues.to(7));

            // The frame carries both the mask, which selects the output, and the state byte at
            // to(53), which gives its new value.
            frame[CodeValues.to(17)] = outputMask;

            frame[CodeValues.to(13)] = (byte)CodeValues.to(1);

            frame[CodeValues.to(0)] = (byte)CodeValues.to(10);

            frame[CodeValues.to(53)] = outputState;

            frame[CodeValues.to(15)] = (byte)CodeValues.to(1);

            frame[CodeValues.to(1)] = (byte)CodeValues.to(5);

            frame[CodeValues.to(14)] = (byte)CodeValues.to(0);
            #endregion

            LoadTx(frame);
        }
    }
}
