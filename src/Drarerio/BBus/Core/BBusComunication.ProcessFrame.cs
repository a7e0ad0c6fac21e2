/*
 * Decodes one received bus frame and passes the result to whichever handler delegates are set. A
 * frame is used only if its first byte has a fixed value. For the BBus system kind, bytes 1 and 2
 * locate a known module, and byte 5 picks a category: input, output or thermostat status, dimmer
 * levels, eco power readings, thermostat temperatures, wireless sensor values, thermostat offset,
 * or a search step. Each branch builds its own log text and writes it with LogMessageText. Later
 * blocks run for any system kind and handle auto-addressing and enrolling, EEPROM write
 * confirmation with the reset sequence, and a USB ready notice. The search flags
 * findProgramsActive, findProgramsBusy and findProgramsEnabled are shared between branches and
 * RequestModuleStatus: an echo marks the search busy, and the next status reply reports the inputs
 * and enables the next step.
 */
using System;
using System.Linq;


namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Data must not be null, because Data.Length is read before anything else. The frame is
        /// read by fixed byte positions: bytes 1 and 2 are the address, byte 5 is the category,
        /// byte 6 is a sub-code, and bytes 8 onward are the payload.
        /// </summary>
        void ProcessFrame(byte[] Data)
        {
            // The filter holds the whole frame so that its MatchesAddress method can serve as the
            // predicate for the module lookup below. It is filled before the length check but only
            // read after it.
            FrameAddressFilter addressFilter = new FrameAddressFilter();
            addressFilter.AddressBytes = Data;
            // An empty frame is dropped here before any index is read. Later branches check the
            // length up to the highest index they read; the address lookup reads bytes 1 and 2.
            if (Data.Length <= 0)
            {
                return;
            }
            // A frame whose first byte does not have this value is dropped completely, including
            // the auto-addressing, EEPROM and USB blocks at the end.
            if (Data[0] != CodeValues.to(9))
            {
                return;
            }
            // Per-module decoding runs only for this system kind. The blocks after this one run
            // for every kind, and they also run for BBus frames once this block has finished.
            if (DeviceKind == System_Type.BBus)
            {
                // FirstOrDefault returns the first module whose address matches, or null. When it
                // is null, none of the branches inside run, but the frame still reaches the later
                // blocks.
                var foundedModule = modules.Where(addressFilter.MatchesAddress).FirstOrDefault();
                if (foundedModule != null)
                {
                    string logText = "";
                    // The model is used as an integer so that the switches below can pick cases by
                    // their offset from a base model value.
                    int model = (int)foundedModule.Model;
                    // Category 2 carries status replies. Byte 6 then chooses between the status
                    // sub-codes, the input-change sub-code, and echo sub-codes 1 and 3.
                    if (Data.Length > 5 && Data[5] == 2)
                    {
                        if (Data.Length > 6 && (Data[6] == CodeValues.to(55) || Data[6] == CodeValues.to(52) || Data[6] == CodeValues.to(54)))
                        {
                            // This completes one search step. The search must be both busy and
                            // active, the sub-code must be this one, and byte 8 must be present.
                            // Clearing busy and setting enabled lets the next echo in the category
                            // branch near the end request the following module's status.
                            if (findProgramsBusy && findProgramsActive && Data[6] == CodeValues.to(54) && Data.Length > 8)
                            {
                                findProgramsBusy = false;
                                findProgramsEnabled = true;
                                int inputCount = 0;
                                // The input count comes from the model's offset from the base. For
                                // example, offset 2 gives 6 inputs and offset 9 gives 8. A model
                                // that is not listed and is not one of the three in the default
                                // gives 0, so the loop does not run and only the empty log text is
                                // written.
                                switch (model - CodeValues.to(28))
                                {
                                    case 0:
                                    case 1:
                                        inputCount = 3;
                                        break;
                                    case 2:
                                        inputCount = 6;
                                        break;
                                    case 3:
                                    case 5:
                                        inputCount = 4;
                                        break;
                                    case 9:
                                        inputCount = 8;
                                        break;
                                    case 15:
                                        inputCount = 2;
                                        break;
                                    default:
                                        if (model == CodeValues.to(18) || model == CodeValues.to(35) || model == CodeValues.to(36))
                                        {
                                            inputCount = 3;
                                        }
                                        break;
                                }

                                // Input i is read from bit i of byte 8 and reported as pin i+1.
                                // With byte 8 = 0x05 and three inputs, pins 1, 2 and 3 are
                                // reported as 1, 0 and 1.
                                for (int i = 0; i < inputCount; i++)
                                {
                                    // Math.Pow returns a double. i is at most 7 here, so the
                                    // largest mask is 128, which still fits in a byte.
                                    byte bitvalue = (byte)(Math.Pow(2, i));
                                    byte pinMapValue = (byte)(Data[8] & bitvalue);
                                    if (pinMapValue > 0)
                                    {
                                        // Any set bit is reduced to 1, so handlers receive only 0
                                        // or 1 and never the mask value such as 4.
                                        pinMapValue = 0x01;
                                    }
                                    // The address is big-endian: byte 1 is the high part and byte
                                    // 2 the low part. For example, 0x01 and 0x2C give 256 + 44 =
                                    // 300.
                                    long moduleAddress = Data[1] * 256 + Data[2];
                                    if (inputStatusHandler != null)
                                    {
                                        // The handler is called for every input on every matching
                                        // frame, whether or not the value changed. The wireless
                                        // sensor branch below works differently.
                                        inputStatusHandler(moduleAddress, (Byte)(i + 0x01), pinMapValue);
                                    }
                                    logText += StringTable.tk(14094) + moduleAddress + StringTable.tk(14133) + (i + 0x01) + StringTable.tk(14127) + pinMapValue + StringTable.tk(14117);
                                }
                                LogMessageText(logText);
                            }

                            // Frames for this model pass the sub-code check, but no output or
                            // thermostat values are decoded for it.
                            if (model == CodeValues.to(16))
                            {
                            }
                            else if (model == CodeValues.to(21) || model == CodeValues.to(22) || model == CodeValues.to(23))
                            {
                                // The thermostat models read bytes 8 and 9, so byte 9 must exist.
                                // A shorter frame is ignored without logging.
                                if (Data.Length > 9)
                                {
                                    long thermoAddress = Data[1] * 256 + Data[2];
                                    // Bit 0 of byte 9 gives thermoState. The mask already limits
                                    // it to 0 or 1.
                                    byte thermoState = (byte)(Data[9] & 0x01);
                                    if (thermoState > 0) thermoState = 0x01;

                                    // Bit 1 of byte 9 gives Fail instead of Normal, and bit 2
                                    // gives Max instead of Min.
                                    ThermoStatus failStatus = ThermoStatus.Normal;
                                    byte statusBits = (byte)(Data[9] & 0x02);
                                    if (statusBits > 0)
                                    {
                                        failStatus = ThermoStatus.Fail;
                                    }

                                    ThermoStatus limitStatus = ThermoStatus.Min;
                                    statusBits = (byte)(Data[9] & 0x04);
                                    if (statusBits > 0)
                                    {
                                        limitStatus = ThermoStatus.Max;
                                    }
                                    // The meaning of this masked bit depends on the model. For
                                    // model to(23) it is the busy flag, sent on its own through
                                    // thermostatBusyHandler. For the other two models it changes
                                    // failStatus to Moment. That assignment comes after the Fail
                                    // check, so Moment wins when both bits are set.
                                    statusBits = (byte)(Data[9] & CodeValues.to(22));
                                    bool thermoBusy = false;
                                    if (model == CodeValues.to(23))
                                    {
                                        if (statusBits > 0)
                                        {
                                            thermoBusy = true;
                                        }
                                        if (thermostatBusyHandler != null)
                                        {
                                            thermostatBusyHandler(thermoAddress, thermoBusy);
                                        }
                                    }
                                    else
                                    {
                                        if (statusBits > 0)
                                        {
                                            failStatus = ThermoStatus.Moment;
                                        }
                                    }

                                    // The mode is taken from the two low bits of byte 8, giving 0
                                    // to 3. If bit 2 is set, the mode becomes 3 whatever the low
                                    // bits are. For example, 0x05 gives 3, while 0x01 gives 1.
                                    byte thermoMode = (byte)(Data[8] & 0x03);
                                    statusBits = (byte)(Data[8] & 0x04);
                                    if (statusBits > 0)
                                    {
                                        thermoMode = 0x03;
                                    }
                                    // ageStatus is New when the masked bit of byte 9 is set and
                                    // Old otherwise.
                                    statusBits = (byte)(Data[9] & CodeValues.to(55));
                                    ThermoStatus ageStatus = ThermoStatus.Old;
                                    if (statusBits > 0)
                                    {
                                        ageStatus = ThermoStatus.New;
                                    }
                                    byte thermoFlag = 0x00;
                                    // Only model to(22) reports bit 4 of byte 9 as thermoFlag, as
                                    // 0 or 1. The other thermostat models always send 0.
                                    if (model == CodeValues.to(22))
                                    {
                                        thermoFlag = (byte)(Data[9] & 0x10);
                                        if (thermoFlag > 0)
                                        {
                                            thermoFlag = 0x01;
                                        }
                                    }
                                    if (thermostatStatusChangeHandler != null)
                                    {
                                        // The status handler gets every decoded value except
                                        // thermoBusy. For model to(23), thermoBusy has already
                                        // gone through its own handler.
                                        thermostatStatusChangeHandler(thermoAddress, thermoState, thermoFlag, failStatus, limitStatus, ageStatus, thermoMode);
                                    }
                                    // The two log texts differ in one field: model to(23) logs
                                    // thermoBusy, and the others log thermoFlag.
                                    if (model == CodeValues.to(23))
                                    {
                                        logText += StringTable.tk(14112) + thermoAddress + StringTable.tk(14146) + thermoState + StringTable.tk(14203) + thermoBusy
                                            + StringTable.tk(14194) + failStatus + StringTable.tk(14180) + limitStatus + StringTable.tk(14237) + ageStatus
                                            + StringTable.tk(14226) + thermoMode + StringTable.tk(14117);
                                    }
                                    else
                                    {
                                        logText += StringTable.tk(14112) + thermoAddress + StringTable.tk(14146) + thermoState + StringTable.tk(14219) + thermoFlag
                                            + StringTable.tk(14194) + failStatus + StringTable.tk(14180) + limitStatus + StringTable.tk(14237) + ageStatus
                                            + StringTable.tk(14226) + thermoMode + StringTable.tk(14117);
                                    }
                                    LogMessageText(logText);
                                }
                            }
                            else if (model != CodeValues.to(19) && model != CodeValues.to(20) && Data.Length > 9)
                            {
                                // BlockForCount is the number of output bits read from byte 9.
                                int BlockForCount = 0;
                                // A BB_NICE_MOT always uses four output bits. Its outputs are not
                                // reported per pin but drive the motor status below.
                                if (foundedModule.Model == ModuleModel.BB_NICE_MOT)
                                {
                                    BlockForCount = 4;
                                }
                                else
                                {
                                    // The count is picked by the model's offset from to(26):
                                    // offset 0 gives 3, offsets 1, 2 and 6 give none, offsets 3 to
                                    // 5 give 4, and offsets 7 and 8 give 8. Any other offset moves
                                    // to a second switch measured from to(18), where 0 gives 2, 3
                                    // gives 1, 4 gives 4 and 5 gives 2. Anything else leaves the
                                    // count at 0.
                                    switch (model - CodeValues.to(26))
                                    {
                                        case 0:
                                            BlockForCount = 3;
                                            break;
                                        case 1:
                                        case 2:
                                        case 6:
                                            break;
                                        case 3:
                                        case 4:
                                        case 5:
                                            BlockForCount = 4;
                                            break;
                                        case 7:
                                        case 8:
                                            BlockForCount = 8;
                                            break;
                                        default:
                                            switch (model - CodeValues.to(18))
                                            {
                                                case 0:
                                                    BlockForCount = 2;
                                                    break;
                                                case 3:
                                                    BlockForCount = 1;
                                                    break;
                                                case 4:
                                                    BlockForCount = 4;
                                                    break;
                                                case 5:
                                                    BlockForCount = 2;
                                                    break;
                                            }
                                            break;
                                    }
                                }

                                // Output i is read from bit i of byte 9, using the same mask and
                                // the same 0-or-1 reduction as the inputs. It is reported as pin
                                // i+1.
                                for (int i = 0; i < BlockForCount; i++)
                                {
                                    byte bitvalue = (byte)(Math.Pow(2, i));
                                    byte pinMapValue = (byte)(Data[9] & bitvalue);
                                    if (pinMapValue > 0)
                                    {
                                        pinMapValue = 0x01;
                                    }
                                    long moduleAddress = Data[1] * 256 + Data[2];
                                    // Only modules other than BB_NICE_MOT report each output pin
                                    // and add a log line for it.
                                    if (foundedModule.Model != ModuleModel.BB_NICE_MOT)
                                    {
                                        if (outputStatusHandler != null)
                                        {
                                            outputStatusHandler(moduleAddress, (Byte)(i + 0x01), pinMapValue);
                                        }
                                        logText += StringTable.tk(14209) + moduleAddress + StringTable.tk(14133) + (i + 0x01) + StringTable.tk(14127) + pinMapValue + StringTable.tk(14117);
                                    }
                                }
                                if (foundedModule.Model == ModuleModel.BB_NICE_MOT)
                                {
                                    // For BB_NICE_MOT the whole of byte 9 is kept as OutputStatus.
                                    // UpdateMotorStatus runs when the outputs change from zero to
                                    // nonzero. For example, old 0 and new 0x02 trigger an update,
                                    // but a second frame with 0x02 does not. When the outputs are
                                    // zero and the sub-code is to(54), byte 8 is stored as
                                    // InputStatus and the motor status is updated.
                                    foundedModule.OutputStatus = Data[9];
                                    long motorAddress = Data[1] * 256 + Data[2];
                                    if (foundedModule.OutputStatus > 0)
                                    {
                                        if (foundedModule.OutputStatusGeneralOld == 0)
                                        {
                                            UpdateMotorStatus(motorAddress, foundedModule);
                                        }
                                    }
                                    else if (Data[6] == CodeValues.to(54))
                                    {
                                        foundedModule.InputStatus = Data[8];
                                        UpdateMotorStatus(motorAddress, foundedModule);
                                    }
                                    // The old value must be saved after the comparison above.
                                    // Saving it first would make the zero-to-nonzero test never
                                    // pass.
                                    foundedModule.OutputStatusGeneralOld = foundedModule.OutputStatus;
                                }
                                LogMessageText(logText);
                            }
                        }
                        else if (Data.Length > 8 && Data[6] == CodeValues.to(42))
                        {
                            // The input-change sub-code reads the input bits from byte 8. The
                            // counts use the same model table as the search branch above, and
                            // BB_NICE_MOT is fixed at 4.
                            int BlockForCount = 0;
                            if (foundedModule.Model == ModuleModel.BB_NICE_MOT)
                            {
                                BlockForCount = 4;
                            }
                            else
                            {
                                switch (model - CodeValues.to(28))
                                {
                                    case 0:
                                    case 1:
                                        BlockForCount = 3;
                                        break;
                                    case 2:
                                        BlockForCount = 6;
                                        break;
                                    case 3:
                                    case 5:
                                        BlockForCount = 4;
                                        break;
                                    case 9:
                                        BlockForCount = 8;
                                        break;
                                    case 15:
                                        BlockForCount = 2;
                                        break;
                                    default:
                                        if (model == CodeValues.to(18) || model == CodeValues.to(35) || model == CodeValues.to(36))
                                        {
                                            BlockForCount = 3;
                                        }
                                        break;
                                }
                            }
                            // The raw input byte is stored even for a BB_NICE_MOT, whose inputs go only
                            // to the motor status.
                            foundedModule.InputStatus = Data[8];
                            // Each input is reported as pin i+1 with value 0 or 1 from bit i of
                            // byte 8, except on BB_NICE_MOT.
                            for (int i = 0; i < BlockForCount; i++)
                            {
                                byte bitvalue = (byte)(Math.Pow(2, i));
                                byte pinMapValue = (byte)(Data[8] & bitvalue);
                                if (pinMapValue > 0)
                                {
                                    pinMapValue = 0x01;
                                }
                                long moduleAddress = Data[1] * 256 + Data[2];
                                if (foundedModule.Model != ModuleModel.BB_NICE_MOT)
                                {
                                    if (inputStatusHandler != null)
                                    {
                                        inputStatusHandler(moduleAddress, (Byte)(i + 0x01), pinMapValue);
                                    }
                                    logText += StringTable.tk(14094) + moduleAddress + StringTable.tk(14133) + (i + 0x01) + StringTable.tk(14127) + pinMapValue + StringTable.tk(14117);
                                }
                            }
                            // On an input change, BB_NICE_MOT's OutputStatus is set to zero before
                            // UpdateMotorStatus is called. The update therefore sees zero outputs
                            // and the InputStatus just stored from byte 8.
                            if (foundedModule.Model == ModuleModel.BB_NICE_MOT)
                            {
                                long motorAddress = Data[1] * 256 + Data[2];
                                foundedModule.OutputStatus = 0x00;

                                UpdateMotorStatus(motorAddress, foundedModule);
                            }
                            LogMessageText(logText);
                        }

                        // Sub-code 1 or 3 records the address in lastEchoAddress. During
                        // an active search it requests status twice and marks the search busy, so
                        // the next status reply completes that step.
                        if (Data.Length > 6 && (Data[6] == 0x01 || Data[6] == 0x03))
                        {
                            // The echo address is recorded for every echo with these sub-codes,
                            // whether or not a search is running.
                            lastEchoAddress = Data[1] * 256 + Data[2];

                            if (findProgramsActive)
                            {
                                int moduleAddress = Data[1] * 256 + Data[2];
                                findProgramsEnabled = false;

                                RequestModuleStatus(moduleAddress);
                                RequestModuleStatus(moduleAddress);
                                findProgramsBusy = true;
                            }
                        }
                    }
                    else if (Data.Length > 5 && Data[5] == 0x03)
                    {
                        // Category 3 carries dimmer levels. Byte 6 and byte 8 must both have their
                        // expected values, and bytes 9 to 12 must exist.
                        if (Data.Length > 12 && Data[6] == CodeValues.to(55))
                        {
                            if (Data[8] == CodeValues.to(65))
                            {
                                long moduleAddress = Data[1] * 256 + Data[2];

                                if (dimmerStatusChangedHandler != null)
                                {
                                    // Each of the four level bytes is scaled by to(18)/tr(4) and
                                    // cast to decimal. Math.Round on a decimal rounds halves to
                                    // even by default, so 2.5 gives 2 and 3.5 gives 4. The result
                                    // is then cast to a byte for the handler.
                                    decimal level1 = (decimal)(Data[9] * CodeValues.to(18) / CodeValues.tr(4));
                                    decimal level2 = (decimal)(Data[10] * CodeValues.to(18) / CodeValues.tr(4));
                                    decimal level3 = (decimal)(Data[11] * CodeValues.to(18) / CodeValues.tr(4));
                                    decimal level4 = (decimal)(Data[12] * CodeValues.to(18) / CodeValues.tr(4));

                                    dimmerStatusChangedHandler(moduleAddress, (byte)Math.Round(level1), (byte)Math.Round(level2), (byte)Math.Round(level3),
                                        (byte)Math.Round(level4));
                                }

                                // The log recomputes the same four scaled and rounded levels from
                                // bytes 9 to 12. It does not reuse the handler's values, which are
                                // computed only when a handler is set.
                                logText += StringTable.tk(14245) + moduleAddress
                                    + StringTable.tk(14276) + Math.Round(Convert.ToDecimal(Data[9] * CodeValues.to(18) / CodeValues.tr(4)))
                                    + StringTable.tk(14333) + Math.Round(Convert.ToDecimal(Data[10] * CodeValues.to(18) / CodeValues.tr(4)))
                                    + StringTable.tk(14322) + Math.Round(Convert.ToDecimal(Data[11] * CodeValues.to(18) / CodeValues.tr(4)))
                                    + StringTable.tk(14315) + Math.Round(Convert.ToDecimal(Data[12] * CodeValues.to(18) / CodeValues.tr(4)))
                                    + StringTable.tk(14117);
                            }
                            LogMessageText(logText);
                        }
                    }
                    else if (Data.Length > 5 && Data[5] == 0x04)
                    {
                        // Category 4 carries eco power readings. Three big-endian 16-bit values
                        // are read from bytes 9–10, 11–12 and 13–14, so bytes up to index 14 must
                        // exist.
                        if (Data.Length > 14 && Data[6] == CodeValues.to(55) && Data[8] == CodeValues.to(65))
                        {
                            // AddressedReading holds the frame address and supplies
                            // MatchesEcoAddress, which is used to find the eco device below.
                            AddressedReading reading = new AddressedReading();
                            reading.Address = Data[1] * 256 + Data[2];

                            if (ecoPowerHandler != null)
                            {
                                // Each reading is scaled by tr(5) and then cast to int. The cast
                                // truncates toward zero, so a scaled 12.9 becomes 12.
                                ecoPowerHandler(reading.Address,
                                    (int)((Data[9] * 256 + Data[10]) * CodeValues.tr(5)),
                                    (int)((Data[11] * 256 + Data[12]) * CodeValues.tr(5)),
                                    (int)((Data[13] * 256 + Data[14]) * CodeValues.tr(5)));
                            }

                            // Only while isEcoBusy is set, and only the first of the three
                            // readings, is stored into the matching eco device's _value1. If no
                            // device matches, the reading is not stored.
                            if (isEcoBusy)
                            {
                                var foundedEco = ecoDevices.Where(reading.MatchesEcoAddress).FirstOrDefault();
                                if (foundedEco != null)
                                {
                                    foundedEco._value1 = (int)((Data[9] * 256 + Data[10]) * CodeValues.tr(5));
                                }
                            }
                            // The log text uses the scaled readings without the int cast, so it
                            // can show fractions that the handler did not receive.
                            logText += StringTable.tk(14304) + reading.Address
                                + StringTable.tk(13830) + ((Data[9] * 256 + Data[10]) * CodeValues.tr(5))
                                + StringTable.tk(13827) + ((Data[11] * 256 + Data[12]) * CodeValues.tr(5))
                                + StringTable.tk(13884) + ((Data[13] * 256 + Data[14]) * CodeValues.tr(5))
                                + StringTable.tk(14117);
                            LogMessageText(logText);
                        }
                    }
                    else if (Data.Length > 5 && Data[5] == 0x05)
                    {
                        // Category 5 carries thermostat values. Byte 8 chooses between a
                        // temperature block and a setpoint block. Only one can match, because byte
                        // 8 has a single value.
                        if (Data.Length > 14 && Data[6] == CodeValues.to(55) && (Data[8] == CodeValues.to(65) || Data[8] == CodeValues.to(66)))
                        {
                            long thermoAddress = Data[1] * 256 + Data[2];
                            if (Data[8] == CodeValues.to(65))
                            {
                                if (thermostatTemperatureHandler != null)
                                {
                                    // The temperature is byte 9 plus byte 10 divided by tr(6). A
                                    // result above tr(7) is converted with (t - tr(8)) * tr(9)
                                    // before it is reported. The running setpoint is not converted
                                    // this way.
                                    double temperature = Data[9] + Data[10] / CodeValues.tr(6);
                                    if (temperature > CodeValues.tr(7))
                                    {
                                        temperature = (temperature - CodeValues.tr(8)) * CodeValues.tr(9);
                                    }
                                    // The running setpoint is built from bytes 12 and 13 in the
                                    // same whole-plus-fraction way as the temperature.
                                    double spRun = Data[12] + Data[13] / CodeValues.tr(6);
                                    thermostatTemperatureHandler(thermoAddress, temperature, spRun);
                                }
                                // The log shows the raw whole and fraction bytes, not the
                                // converted temperature the handler received.
                                logText += StringTable.tk(13881) + thermoAddress + StringTable.tk(13910) + Data[9] + StringTable.tk(13905) + Data[10]
                                    + StringTable.tk(13903) + Data[12] + StringTable.tk(13905) + Data[13] + StringTable.tk(14117);
                                // Model to(22) also reports humidity from byte 11 and the humidity
                                // setpoint from byte 14.
                                if (model == CodeValues.to(22))
                                {
                                    if (thermostatSetPointHumidityHandler != null)
                                    {
                                        thermostatSetPointHumidityHandler(thermoAddress, Data[14]);
                                    }
                                    if (thermostatHumidityHandler != null)
                                    {
                                        thermostatHumidityHandler(thermoAddress, Data[11]);
                                    }
                                    logText += StringTable.tk(13895) + thermoAddress + StringTable.tk(13935) + Data[11] + StringTable.tk(13929) + Data[14] + StringTable.tk(14117);
                                }
                            }
                            // The setpoint block reads only bytes 12 and 13. It uses the same
                            // whole-plus-fraction form as the running setpoint, without the
                            // conversion applied to the temperature.
                            if (Data[8] == CodeValues.to(66))
                            {
                                if (thermostatSetPointTHandler != null)
                                {
                                    thermostatSetPointTHandler(thermoAddress, Data[12] + Data[13] / CodeValues.tr(6));
                                }
                                logText += StringTable.tk(13920) + thermoAddress + StringTable.tk(13958) + Data[12] + StringTable.tk(13905) + Data[13] + StringTable.tk(14117);
                            }
                            LogMessageText(logText);
                        }
                    }
                    else if (Data.Length > 5 && Data[5] == 0x06)
                    {
                        // Category 6 carries wireless sensor values and needs sub-code 0 and bytes
                        // up to index 14.
                        if (Data.Length > 14 && Data[6] == 0x00)
                        {
                            LogMessageText(logText);

                            // Temp is a string made of byte 9, a separator from the string table,
                            // and byte 10. Lux is the big-endian 16-bit value of bytes 11 and 12
                            // as a decimal string, for example 0x01 and 0x2C give "300".
                            string Temp = Data[9].ToString() + StringTable.tk(13952) + Data[10].ToString();
                            string Lux = (Data[11] * 256 + Data[12]).ToString();
                            // Battery is always "0", so the battery handler below fires only when
                            // the stored Battery is not "0" or when the battery alarm bit changes.
                            string Battery = "0";

                            // Byte 8 holds five flags: 0x10 door, 0x08 enroll, 0x04 battery alarm,
                            // 0x02 vibration and 0x01 PIR. A set bit gives Alarm, or Pressed for
                            // enroll.
                            SensorAlarm DoorStatus = SensorAlarm.NotAlarm;
                            if ((Data[8] & 0x10) > 0)
                            {
                                DoorStatus = SensorAlarm.Alarm;
                            }
                            SensorEnroll SensorEnrollStatus = SensorEnroll.Release;
                            if ((Data[8] & 0x08) > 0)
                            {
                                SensorEnrollStatus = SensorEnroll.Pressed;
                            }
                            SensorAlarm SensorAlarmBattery = SensorAlarm.NotAlarm;
                            if ((Data[8] & 0x04) > 0)
                            {
                                SensorAlarmBattery = SensorAlarm.Alarm;
                            }
                            SensorAlarm SensorAlarmVibr = SensorAlarm.NotAlarm;
                            if ((Data[8] & 0x02) > 0)
                            {
                                SensorAlarmVibr = SensorAlarm.Alarm;
                            }
                            SensorAlarm SensorAlarmPir = SensorAlarm.NotAlarm;
                            if ((Data[8] & 0x01) > 0)
                            {
                                SensorAlarmPir = SensorAlarm.Alarm;
                            }
                            // Each value is compared with the copy kept in the module's
                            // SensorBBwi. The copy is updated before the handler runs, and
                            // handlers fire only on a change, so repeating the same frame fires
                            // none. SensorBBwi must be non-null for this module.
                            if (foundedModule.SensorBBwi.Temp != Temp)
                            {
                                foundedModule.SensorBBwi.Temp = Temp;
                                if (sensorTemperatureHandler != null)
                                {
                                    sensorTemperatureHandler(Temp);
                                }
                            }
                            if (foundedModule.SensorBBwi.Battery != Battery || foundedModule.SensorBBwi.BatteryAlarm != SensorAlarmBattery)
                            {
                                foundedModule.SensorBBwi.Battery = Battery;
                                foundedModule.SensorBBwi.BatteryAlarm = SensorAlarmBattery;
                                if (sensorBatteryHandler != null)
                                {
                                    sensorBatteryHandler(Battery, SensorAlarmBattery);
                                }
                            }
                            if (foundedModule.SensorBBwi.Lux != Lux)
                            {
                                foundedModule.SensorBBwi.Lux = Lux;
                                if (luxChangedSubscribers != null)
                                {
                                    luxChangedSubscribers(Lux);
                                }
                            }

                            if (foundedModule.SensorBBwi.Door != DoorStatus)
                            {
                                foundedModule.SensorBBwi.Door = DoorStatus;
                                if (sensorDoorHandler != null)
                                {
                                    sensorDoorHandler(DoorStatus);
                                }
                            }
                            if (foundedModule.SensorBBwi.Enroll != SensorEnrollStatus)
                            {
                                foundedModule.SensorBBwi.Enroll = SensorEnrollStatus;
                                if (enrollSubscribers != null)
                                {
                                    enrollSubscribers(SensorEnrollStatus);
                                }
                            }
                            if (foundedModule.SensorBBwi.Vibr != SensorAlarmVibr)
                            {
                                foundedModule.SensorBBwi.Vibr = SensorAlarmVibr;
                                if (sensorVibrHandler != null)
                                {
                                    sensorVibrHandler(SensorAlarmVibr);
                                }
                            }
                            if (foundedModule.SensorBBwi.Pir != SensorAlarmPir)
                            {
                                foundedModule.SensorBBwi.Pir = SensorAlarmPir;
                                if (pirSubscribers != null)
                                {
                                    pirSubscribers(SensorAlarmPir);
                                }
                            }
                        }
                    }
                    else if (Data.Length > 5 && Data[5] == CodeValues.to(67))
                    {
                        // Only models to(21) and to(22) with this sub-code report an offset. Other
                        // models and sub-codes in this category are ignored, but the frame still
                        // reaches the EEPROM block below, which tests the same byte 5 code.
                        if ((model == CodeValues.to(21) || model == CodeValues.to(22)) && Data.Length > 8 && Data[6] == CodeValues.to(25))
                        {
                            long moduleAddress = Data[1] * 256 + Data[2];
                            // The offset is byte 8 minus to(68), divided by tr(6). Bytes below
                            // to(68) give a negative offset.
                            double offset = (Data[8] - CodeValues.to(68)) / CodeValues.tr(6);
                            if (thermostatOffsetHandler != null)
                            {
                                thermostatOffsetHandler(moduleAddress, offset);
                            }
                        }
                    }
                    else if (Data.Length > 6 && Data[5] == CodeValues.to(55))
                    {
                        if (Data[6] == 0x01 || Data[6] == 0x03 || Data[6] == 0x05)
                        {
                            if (findProgramsEnabled)
                            {
                                int moduleAddress = Data[1] * 256 + Data[2];
                                findProgramsEnabled = false;

                                RequestModuleStatus(moduleAddress);
                                findProgramsBusy = true;
                            }
                        }
                    }
                }
            }

            // This block runs for every system kind. When byte 8 is not to(70), sub-code 1 is
            // passed to auto-addressing and any other sub-code is ignored. When byte 8 is to(70),
            // the frame is used only while enrolling.
            if (Data.Length > 8 && Data[5] == CodeValues.to(69))
            {
                if (Data[8] != CodeValues.to(70))
                {
                    if (Data[6] == 0x01)
                    {
                        ProcessAutoAddressingFrame(Data);
                    }
                    return;
                }
                if (!enrolling)
                {
                    return;
                }
                // A frame from address to(71) carries a 24-bit MAC in bytes 9 to 11, sent as a
                // decimal string. For example, 0x01, 0x02 and 0x03 give 65536 + 512 + 3 = "66051".
                // It is bound to the next free address. A result of -1 from FindFreeAddress means
                // there is none, and the frame is dropped.
                if (Data[1] * 256 + Data[2] == CodeValues.to(71) && Data.Length > 11)
                {
                    long moduleAddress = FindFreeAddress();
                    if (moduleAddress == -1L)
                    {
                        return;
                    }
                    string mac = (Data[9] * 65536 + Data[10] * 256 + Data[11]).ToString();
                    ChangeAdrFromMac(moduleAddress.ToString(), mac);
                }
                return;
            }

            // This block handles EEPROM write replies. The oldest queued sent frame is compared
            // with the reply and then removed, so replies confirm sent frames in the order they
            // were queued.
            if (Data.Length > 8 && Data[5] == CodeValues.to(67))
            {
                if (frames != null && frames.Count > 0)
                {
                    byte[] sentFrame = frames[0];
                    bool writeOk = true;
                    // Bytes 3 onward are compared with the sent frame; the write is confirmed
                    // only when every one of them matches, and the result is reported once.
                    for (int i = 3; i < 9; i++)
                    {
                        // Only indices below to(73) are compared, and the loop stops at index 8 in
                        // any case. The sent frame must be long enough for every index compared.
                        if (i < CodeValues.to(73))
                        {
                            if (Data[i] != sentFrame[i])
                            {
                                writeOk = false;
                            }
                        }
                    }
                    OnEepromWriteOk(writeOk);
                    frames.RemoveAt(0);
                }
                // While paused, the frame goes to auto-addressing, and the reset sequence and
                // extended-frame check below are skipped.
                if (IsPaused)
                {
                    ProcessAutoAddressingFrame(Data);
                    return;
                }
                if (awaitingReply)
                {
                    // The expected address splits resetModuleAddress into high and low bytes. For
                    // example, 300 gives 1 and 44.
                    byte addressHigh = (byte)(resetModuleAddress / 256);
                    byte addressLow = (byte)(resetModuleAddress - addressHigh * 256);
                    // A matching reply for the current location and value moves to the next location
                    // and clears awaitingConfirmation.
                    if (Data[1] == addressHigh && Data[2] == addressLow && Data.Length > 6 && Data[6] == resetLocation && Data.Length > 8 && Data[8] == resetValue)
                    {
                        awaitingConfirmation = 0;
                        resetLocation += 1;
                    }
                }
                // Only a reply from the address to(18), to(46) with sub-code to(10) and byte 8
                // equal to 1 continues. It turns on extendedFrames, and every other frame ends
                // here.
                if (Data[1] != CodeValues.to(18) || Data[2] != CodeValues.to(46) || Data[6] != CodeValues.to(10) || Data[8] != 0x01)
                {
                    return;
                }
                extendedFrames = true;
                // autoReconnect is set by the USB ready branch below. Once it is set,
                // extendedFrames is still updated, but no follow-up request is sent.
                if (autoReconnect)
                {
                    return;
                }
                // The follow-up is an 8-byte request. It uses the same first-byte value the parser
                // requires and the same address pair just matched, with byte 5 set to to(74) and
                // the last two bytes set to zero. LoadTx queues it for sending.
                byte[] request = new byte[8];
                request[0] = (byte)CodeValues.to(9);
                request[1] = (byte)CodeValues.to(10);
                request[2] = 0x00;
                request[3] = (byte)CodeValues.to(18);
                request[4] = (byte)CodeValues.to(46);
                request[5] = (byte)CodeValues.to(74);
                request[6] = 0x00;
                request[7] = 0x00;
                LoadTx(request);
                return;
            }

            // The last block needs byte 5 equal to to(75) and byte 6 present. A frame from address
            // to(18), to(46) sets autoReconnect and passes byte 6 to NotifyUsbReady, and frames
            // from any other address are ignored.
            if (Data.Length <= 6 || Data[5] != CodeValues.to(75))
            {
                return;
            }
            if (Data[1] == CodeValues.to(18) && Data[2] == CodeValues.to(46))
            {
                autoReconnect = true;
                NotifyUsbReady(Data[6]);
            }
        }
    }
}
