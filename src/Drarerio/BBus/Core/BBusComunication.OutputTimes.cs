/*
 * Builds and sends configuration frames that program a bus module's outputs: how an output is
 * bound to an input, its timer, and the paired up and down timings of a sequence. Every method
 * fills a fixed-length byte array with the same header, which holds the module address split into
 * a quotient and a remainder. It then rewrites two slots (a register index made from a per-setting
 * base plus the output number, and the value for that register) and hands the array to LoadTx
 * after each change. Times are sent in two frames, a low part and then a high part.
 */
using System;
using System.Collections.Concurrent;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Imposta l'uscita in base ai parametri stabiliti.
        /// </summary>
        private void BuildOutputFrame(long moduleAddress, byte outputNumber, DigitalInputMode mode, long commandAddress, byte uscita,
            bool doubleClick, DigitalInput? input)
        {
            // There are two paths. The first sends the split command address and a bit mask
            // derived from uscita. The other sends fixed command bytes and uscita unchanged, and
            // it maps fewer input values.
            if ((int)mode == CodeValues.to(0))
            {
                // The module address becomes a quotient byte plus the remainder left after taking
                // away quotient times the same divisor. The command address is split the same way
                // below. In an unchecked context the byte cast keeps only the low eight bits of a
                // larger quotient.
                byte module = (byte)(moduleAddress / CodeValues.to(7));
                byte remainder = (byte)(moduleAddress - module * CodeValues.to(7));
                byte commandHigh = (byte)(commandAddress / CodeValues.to(7));
                byte commandLow = (byte)(commandAddress - commandHigh * CodeValues.to(7));
                // The mask is CodeValues.tr(3) raised to uscita minus an offset. Convert.ToByte
                // rounds the double result and throws OverflowException when it falls outside 0 to
                // 255.
                byte outputMask = Convert.ToByte(Math.Pow(CodeValues.tr(3), uscita - CodeValues.to(0)));
                // These header slots are identical in every frame built in this file. Only the
                // register slot at CodeValues.to(14) and the value slot at CodeValues.to(17)
                // change between sends.
                byte[] tx = new byte[CodeValues.to(8)];
                tx[CodeValues.to(5)] = (byte)CodeValues.to(9);
                tx[CodeValues.to(0)] = (byte)CodeValues.to(5);
                tx[CodeValues.to(1)] = (byte)CodeValues.to(76);
                tx[CodeValues.to(11)] = module;
                tx[CodeValues.to(12)] = remainder;
                tx[CodeValues.to(13)] = (byte)CodeValues.to(56);
                tx[CodeValues.to(15)] = (byte)CodeValues.to(0);
                // Starts at the disabled value. Either check below can raise it, and neither
                // lowers it.
                byte doubleClickValue = (byte)CodeValues.to(0);
                // An output number above the limit forces the enabled value, whatever doubleClick
                // says.
                if (doubleClick)
                    doubleClickValue = (byte)CodeValues.to(5);
                if (outputNumber > CodeValues.to(17))
                {
                    doubleClickValue = (byte)CodeValues.to(5);
                }

                // A null input is unequal to every case below, so it keeps this default.
                byte inputTypeValue = (byte)CodeValues.to(5);
                if (input == (DigitalInput)CodeValues.to(0))
                    inputTypeValue = (byte)CodeValues.to(0);
                else if (input == (DigitalInput)CodeValues.to(1))
                    inputTypeValue = (byte)CodeValues.to(1);
                else if (input == (DigitalInput)CodeValues.to(11))
                {
                    // These two input modes discard the command-address values and send the module
                    // quotient and a fixed value instead.
                    commandHigh = module;
                    commandLow = (byte)CodeValues.to(10);
                    inputTypeValue = (byte)CodeValues.to(11);
                }
                else if (input == (DigitalInput)CodeValues.to(12))
                {
                    commandHigh = module;
                    commandLow = (byte)CodeValues.to(10);
                    inputTypeValue = (byte)CodeValues.to(12);
                }
                else if (input == (DigitalInput)CodeValues.to(13))
                {
                    // This case changes only the type value. The split command address is kept.
                    inputTypeValue = (byte)CodeValues.to(13);
                }

                // Five frames go out in a fixed order: command high, command low, mask, input type
                // and double-click. Each register index is a per-setting base plus outputNumber
                // minus the same offset, so consecutive outputs address consecutive registers of
                // each setting. The array is reused, so each assignment must come before its
                // LoadTx call.
                tx[CodeValues.to(14)] = (byte)(CodeValues.to(83) + outputNumber - CodeValues.to(0));
                tx[CodeValues.to(17)] = commandHigh;
                LoadTx(tx);
                tx[CodeValues.to(14)] = (byte)(CodeValues.to(84) + outputNumber - CodeValues.to(0));
                tx[CodeValues.to(17)] = commandLow;
                LoadTx(tx);
                tx[CodeValues.to(14)] = (byte)(CodeValues.to(85) + outputNumber - CodeValues.to(0));
                tx[CodeValues.to(17)] = outputMask;
                LoadTx(tx);
                tx[CodeValues.to(14)] = (byte)(CodeValues.to(89) + outputNumber - CodeValues.to(0));
                tx[CodeValues.to(17)] = inputTypeValue;
                LoadTx(tx);
                tx[CodeValues.to(14)] = (byte)(CodeValues.to(55) + outputNumber - CodeValues.to(0));
                tx[CodeValues.to(17)] = doubleClickValue;
                LoadTx(tx);
            }
            else
            {
                byte moduleOn = (byte)(moduleAddress / CodeValues.to(7));
                byte remainderOn = (byte)(moduleAddress - moduleOn * CodeValues.to(7));
                // Both command bytes get a fixed value on this path, and commandAddress is
                // ignored.
                byte commandHigh = (byte)CodeValues.to(5);
                byte commandLow = (byte)CodeValues.to(5);
                byte inputTypeValue = (byte)CodeValues.to(5);
                byte[] txOn = new byte[CodeValues.to(8)];
                txOn[CodeValues.to(5)] = (byte)CodeValues.to(9);
                txOn[CodeValues.to(0)] = (byte)CodeValues.to(5);
                txOn[CodeValues.to(1)] = (byte)CodeValues.to(76);
                txOn[CodeValues.to(11)] = moduleOn;
                txOn[CodeValues.to(12)] = remainderOn;
                txOn[CodeValues.to(13)] = (byte)CodeValues.to(56);
                txOn[CodeValues.to(15)] = (byte)CodeValues.to(0);
                byte doubleClickValue = (byte)CodeValues.to(0);
                if (doubleClick)
                    doubleClickValue = (byte)CodeValues.to(5);
                if (outputNumber > CodeValues.to(17))
                {
                    doubleClickValue = (byte)CodeValues.to(5);
                }

                // As in the other branch, a null or unmatched input leaves the fixed default in
                // place.
                if (input == (DigitalInput)CodeValues.to(0))
                {
                    inputTypeValue = (byte)CodeValues.to(0);
                }
                else if (input == (DigitalInput)CodeValues.to(1))
                {
                    inputTypeValue = (byte)CodeValues.to(1);
                }
                else if (input == (DigitalInput)CodeValues.to(11))
                {
                    // Only three input values are mapped here. The two extra cases of the first
                    // branch fall back to the default on this path.
                    inputTypeValue = (byte)CodeValues.to(11);
                }

                txOn[CodeValues.to(14)] = (byte)(CodeValues.to(83) + outputNumber - CodeValues.to(0));
                txOn[CodeValues.to(17)] = commandHigh;
                LoadTx(txOn);
                txOn[CodeValues.to(14)] = (byte)(CodeValues.to(84) + outputNumber - CodeValues.to(0));
                txOn[CodeValues.to(17)] = commandLow;
                LoadTx(txOn);
                txOn[CodeValues.to(14)] = (byte)(CodeValues.to(85) + outputNumber - CodeValues.to(0));
                // uscita is written directly here, not turned into a mask as in the first branch.
                txOn[CodeValues.to(17)] = uscita;
                LoadTx(txOn);
                txOn[CodeValues.to(14)] = (byte)(CodeValues.to(89) + outputNumber - CodeValues.to(0));
                txOn[CodeValues.to(17)] = inputTypeValue;
                LoadTx(txOn);
                txOn[CodeValues.to(14)] = (byte)(CodeValues.to(55) + outputNumber - CodeValues.to(0));
                txOn[CodeValues.to(17)] = doubleClickValue;
                LoadTx(txOn);
            }
        }

        /// <summary>
        /// Imposta un vincolo di tempo per l'uscita da spegnere del modulo specificato.
        /// </summary>
        /// <param name="moduleAddress">Indirizzo del modulo</param>
        /// <param name="outputNumber">il numero dell'uscita da spegnere</param>
        /// <param name="tempoGenerale">Tempo di vincolo</param>
        public
            void SetOutputTime(long moduleAddress, byte outputNumber, int tempoGenerale)
        {
            byte module = (byte)(moduleAddress / CodeValues.to(7));
            byte remainder1 = (byte)(moduleAddress - module * CodeValues.to(7));
            byte[] tx = new byte[CodeValues.to(8)];
            tx[CodeValues.to(5)] = (byte)CodeValues.to(9);
            tx[CodeValues.to(0)] = (byte)CodeValues.to(5);
            tx[CodeValues.to(1)] = (byte)CodeValues.to(76);
            tx[CodeValues.to(11)] = module;
            tx[CodeValues.to(12)] = remainder1;
            tx[CodeValues.to(13)] = (byte)CodeValues.to(56);
            tx[CodeValues.to(15)] = (byte)CodeValues.to(0);
            // The first frame writes the low part of the time to this output's register.
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(45) + outputNumber - CodeValues.to(0));
            byte moduleT = (byte)CodeValues.to(0);
            // If tempoGenerale is not above the CodeValues.to(10) limit, moduleT stays
            // CodeValues.to(0) and the low value is tempoGenerale itself. Otherwise moduleT is the
            // quotient by CodeValues.to(7) plus CodeValues.to(0). Subtracting CodeValues.to(0)
            // again leaves that quotient, so the low value is the remainder, and the quotient is
            // sent with its offset in the second frame.
            if (tempoGenerale > CodeValues.to(10))
                moduleT = (byte)(tempoGenerale / CodeValues.to(7) + CodeValues.to(0));
            tx[CodeValues.to(17)] = (byte)(tempoGenerale - (moduleT - CodeValues.to(0)) * CodeValues.to(7));
            LoadTx(tx);
            // The second frame carries the high part. For a short time it sends CodeValues.to(0),
            // which matches moduleT's default.
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(30) + outputNumber - CodeValues.to(0));
            if (tempoGenerale > CodeValues.to(10))
                tx[CodeValues.to(17)] = moduleT;
            else
                tx[CodeValues.to(17)] = (byte)CodeValues.to(0);
            LoadTx(tx);
        }

        /// <summary>
        /// Imposta l'uscita di un modulo specificato.
        /// </summary>
        /// <param name="moduleAddress">Indirizzo del modulo</param>
        /// <param name="sequence">Sequenza massimo 3  (es:  R1 impulso, R2 inerzia )</param>
        /// <param name="upTime">Tempo base =0,1s (1=decimo di secondo)</param>
        /// <param name="downTime">Tempo base =0,1s (1=decimo di secondo)</param>
        public void SetEngineOutput(long moduleAddress, byte sequence, int upTime, int downTime)
        {
            byte module = (byte)(moduleAddress / CodeValues.to(7));
            byte remainder1 = (byte)(moduleAddress - module * CodeValues.to(7));
            byte upOutput = (byte)CodeValues.to(0);
            byte downOutput = (byte)CodeValues.to(1);
            // The sequence number minus CodeValues.to(1) picks a pair of outputs. Any value
            // outside the three cases keeps the pair set just above.
            switch (sequence - CodeValues.to(1))
            {
                case 0:
                    upOutput = (byte)CodeValues.to(11);
                    downOutput = (byte)CodeValues.to(12);
                    break;
                case 1:
                    upOutput = (byte)CodeValues.to(13);
                    downOutput = (byte)CodeValues.to(14);
                    break;
                case 2:
                    upOutput = (byte)CodeValues.to(15);
                    downOutput = (byte)CodeValues.to(17);
                    break;
            }

            // Three frames go to the up output. A fresh array with the same header then sends
            // three frames to the down output. Order inside each group matters because the array
            // is rewritten in place.
            byte[] tx = new byte[CodeValues.to(8)];
            tx[CodeValues.to(5)] = (byte)CodeValues.to(9);
            tx[CodeValues.to(0)] = (byte)CodeValues.to(5);
            tx[CodeValues.to(1)] = (byte)CodeValues.to(76);
            tx[CodeValues.to(11)] = module;
            tx[CodeValues.to(12)] = remainder1;
            tx[CodeValues.to(13)] = (byte)CodeValues.to(56);
            tx[CodeValues.to(15)] = (byte)CodeValues.to(0);
            // The first frame of each group writes a fixed value to the selected output's setting.
            // The next two then write the run time.
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(22) + upOutput - CodeValues.to(0));
            tx[CodeValues.to(17)] = (byte)CodeValues.to(11);
            LoadTx(tx);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(45) + upOutput - CodeValues.to(0));
            byte moduleT = (byte)CodeValues.to(0);
            // The time is split the same way as in SetOutputTime: the low byte, then the high part.
            if (upTime > CodeValues.to(10))
                moduleT = (byte)(upTime / CodeValues.to(7) + CodeValues.to(0));
            tx[CodeValues.to(17)] = (byte)(upTime - (moduleT - CodeValues.to(0)) * CodeValues.to(7));
            LoadTx(tx);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(30) + upOutput - CodeValues.to(0));
            // Unlike SetOutputTime, the high frame always sends moduleT, which already holds
            // CodeValues.to(0) when the time is short.
            tx[CodeValues.to(17)] = moduleT;
            LoadTx(tx);

            tx = new byte[CodeValues.to(8)];
            tx[CodeValues.to(5)] = (byte)CodeValues.to(9);
            tx[CodeValues.to(0)] = (byte)CodeValues.to(5);
            tx[CodeValues.to(1)] = (byte)CodeValues.to(76);
            tx[CodeValues.to(11)] = module;
            tx[CodeValues.to(12)] = remainder1;
            tx[CodeValues.to(13)] = (byte)CodeValues.to(56);
            tx[CodeValues.to(15)] = (byte)CodeValues.to(0);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(22) + downOutput - CodeValues.to(0));
            tx[CodeValues.to(17)] = (byte)CodeValues.to(11);
            LoadTx(tx);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(45) + downOutput - CodeValues.to(0));
            // moduleT must be reset here. Otherwise a long up time would carry its high part into
            // a short down time.
            moduleT = (byte)CodeValues.to(0);
            if (downTime > CodeValues.to(10))
                moduleT = (byte)(downTime / CodeValues.to(7) + CodeValues.to(0));
            tx[CodeValues.to(17)] = (byte)(downTime - (moduleT - CodeValues.to(0)) * CodeValues.to(7));
            LoadTx(tx);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(30) + downOutput - CodeValues.to(0));
            tx[CodeValues.to(17)] = moduleT;
            LoadTx(tx);
        }

        /// <summary>
        /// Imposta un timer per spegnere l'uscita digitale specificata.
        /// </summary>
        public void SetDigitalTime(long moduleAddress, byte outputNumber, int time1, int time2)
        {
            // Sends the same low and high frames as SetOutputTime, taking time1 as the time.
            byte module = (byte)(moduleAddress / CodeValues.to(7));
            byte remainder1 = (byte)(moduleAddress - module * CodeValues.to(7));
            byte[] tx = new byte[CodeValues.to(8)];
            tx[CodeValues.to(5)] = (byte)CodeValues.to(9);
            tx[CodeValues.to(0)] = (byte)CodeValues.to(5);
            tx[CodeValues.to(1)] = (byte)CodeValues.to(76);
            tx[CodeValues.to(11)] = module;
            tx[CodeValues.to(12)] = remainder1;
            tx[CodeValues.to(13)] = (byte)CodeValues.to(56);
            tx[CodeValues.to(15)] = (byte)CodeValues.to(0);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(45) + outputNumber - CodeValues.to(0));
            byte moduleT = (byte)CodeValues.to(0);
            if (time1 > CodeValues.to(10))
                moduleT = (byte)(time1 / CodeValues.to(7) + CodeValues.to(0));
            tx[CodeValues.to(17)] = (byte)(time1 - (moduleT - CodeValues.to(0)) * CodeValues.to(7));
            LoadTx(tx);
            tx[CodeValues.to(14)] = (byte)(CodeValues.to(30) + outputNumber - CodeValues.to(0));
            if (time1 > CodeValues.to(10))
                tx[CodeValues.to(17)] = moduleT;
            else
                tx[CodeValues.to(17)] = (byte)CodeValues.to(0);
            LoadTx(tx);
        }
    }
}
