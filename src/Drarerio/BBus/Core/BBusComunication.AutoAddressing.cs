/*
 * Turns module state and enrolment events into callbacks. UpdateMotorStatus and NotifyOutputChange
 * each read bit 0 (value 1, open) and bit 1 (value 2, close) of a module's OutputStatus and
 * InputStatus. From these they derive a MotorStatus, pass it to motorStatusHandler and keep it in
 * MotorOld for the next call. Both methods also write the module's OldOutputStatus, each in its
 * own way. Sensor_StartEnroll, OnEnrollTimerElapsed and Sensor_StopEnroll share enrolling,
 * enrollElapsed and enrollTimeout to run a tick-counted enrolment window. GetSerialNumber relies
 * on BarcodeChecksum, and AutoAdrEventCent uses it to pass one MAC form to its handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using System.Management;
using System.Runtime.InteropServices;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        //********DIGITAL IN OUT CHECK***********

        private void UpdateMotorStatus(long address, ModuleInfo moduleObj)
        {
            // The masked values are 0 or 1 for open but 0 or 2 for close, so every test uses > 0
            // or != 0 rather than == 1.
            byte itClose, opOpen, opClose, itOpen, opOpenOld, opCloseOld;
            MotorStatus outputStatus = MotorStatus.Unknow;

            //izlbethe
            opOpen = (byte)(moduleObj.OutputStatus & 1);
            opClose = (byte)(moduleObj.OutputStatus & 2);
            opOpenOld = (byte)(moduleObj.OldOutputStatus & 1);
            opCloseOld = (byte)(moduleObj.OldOutputStatus & 2);

            //ulazi
            itOpen = (byte)(moduleObj.InputStatus & 1);
            itClose = (byte)(moduleObj.InputStatus & 2);

            // Neither end input is on, so the shutter is between ends. For example, MotorOld
            // Closing with OutputStatus 2 gives Closing, which the repeat rule below turns into
            // Stopped.
            if (itOpen == 0 && itClose == 0) //stanje 0
            {
                // Stopped is only a default for the first known state; an active output below
                // overwrites it.
                if (moduleObj.MotorOld == MotorStatus.Unknow)
                    outputStatus = MotorStatus.Stopped;

                if (opClose > 0)
                {
                    outputStatus = MotorStatus.Closing;
                    // A repeated drive command with no end switch reached is reported as
                    // Stopped, not as the same motion again.
                    if (moduleObj.MotorOld == outputStatus)
                        outputStatus = MotorStatus.Stopped;

                }

                else if (opOpen > 0)
                {
                    outputStatus = MotorStatus.Opening;
                    if (moduleObj.MotorOld == outputStatus)
                        outputStatus = MotorStatus.Stopped;

                }
                // This is reached only when no output is on now or in the previous state and the
                // previous state was Open or Close. A shutter that
                // left its end switch with no output on then reports Stopped.
                if (!(opOpenOld != 0 || opCloseOld != 0 || opOpen != 0 || (opClose != 0 || (moduleObj.MotorOld != MotorStatus.Open && moduleObj.MotorOld != MotorStatus.Close))))
                {
                    outputStatus = MotorStatus.Stopped;
                }

            }
            else if (itOpen != 0)
            {
                // The open input is tested before the close input, so InputStatus 3 is treated as
                // the open end. With OutputStatus 2 it gives Closing, because the motor is driving
                // away from that end.
                outputStatus = MotorStatus.Open;
                if (opClose > 0)
                {
                    outputStatus = MotorStatus.Closing;
                }

            }
            else if (itClose != 0)
            {
                // At the close end, an open output means the motor is leaving it, so Opening wins
                // over Close.
                outputStatus = MotorStatus.Close;
                if (opOpen > 0)
                {

                    outputStatus = MotorStatus.Opening;

                }

            }

            // Unknow means no rule applied. Nothing is reported, and the stored old state is left as
            // it was, so the next call compares against the last reported state.
            if (outputStatus == MotorStatus.Unknow)
                return;

            // The new state is stored even when no handler is attached.
            if (motorStatusHandler != null)
            {
                motorStatusHandler(address, outputStatus);
            }

            // The whole OutputStatus byte is saved only when a state was reported, so the
            // opOpenOld and opCloseOld tests compare against the last reported call.
            moduleObj.OldOutputStatus = moduleObj.OutputStatus;

            moduleObj.MotorOld = outputStatus;


        }

        /// <summary>
        /// Derives a motor state by separate rules. Unlike UpdateMotorStatus, it stores only the
        /// masked output bits in OldOutputStatus and can report Unknow.
        /// </summary>
        private void NotifyOutputChange(long address, ModuleInfo moduleObj)
        {
            Console.WriteLine("Dig " + address.ToString());

            byte itClose, opOpen, opClose, itOpen;
            MotorStatus outputStatus = MotorStatus.Unknow;


            //izlbethe
            opOpen = (byte)(moduleObj.OutputStatus & 1);
            opClose = (byte)(moduleObj.OutputStatus & 2);

            // A repeated identical output value is swallowed once and resets the memory. For
            // example, with OutputStatus 1 on three calls, the first stores 1 and reports, the
            // second sees 1 == 1, clears to 0 and returns, and the third reports again.
            if (opOpen != 0 || opClose != 0)
            {
                if ((byte)(opOpen | opClose) == moduleObj.OldOutputStatus)
                {
                    moduleObj.OldOutputStatus = 0;
                    return;

                }

                moduleObj.OldOutputStatus = (byte)(opOpen | opClose);

                Console.WriteLine("old output " + moduleObj.OldOutputStatus);
            }


            opOpen = (byte)(moduleObj.OutputStatus & 1);
            opClose = (byte)(moduleObj.OutputStatus & 2);

            //ulazi
            itOpen = (byte)(moduleObj.InputStatus & 1);
            itClose = (byte)(moduleObj.InputStatus & 2);

            // If both outputs are off, outputStatus stays Unknow here. It is turned into Stopped
            // only when MotorOld is also Unknow.
            if (itOpen == 0 && itClose == 0)
            {
                if (opOpen > 0)
                {
                    outputStatus = MotorStatus.Opening;
                }
                else if (opClose > 0)
                {
                    outputStatus = (MotorStatus.Closing);
                }

                // A second call with the same drive direction as the previous one is read as a
                // stop request.
                if (moduleObj.MotorOld == MotorStatus.Opening || moduleObj.MotorOld == MotorStatus.Closing)
                {
                    if (outputStatus == moduleObj.MotorOld)
                    {
                        outputStatus = MotorStatus.Stopped;
                    }
                }

                // Any status that equals the previous one, including OPEN or CLOSED, is reported
                // as Stopped when both inputs are off.
                if (outputStatus == moduleObj.MotorOld)
                {
                    outputStatus = MotorStatus.Stopped;
                }

            }
            else
            {


                // As in UpdateMotorStatus, the open input takes precedence when both inputs are
                // on.
                if (itOpen > 0)
                {

                    outputStatus = MotorStatus.Open;

                    if (opClose > 0)
                    {
                        outputStatus = (MotorStatus.Closing);
                    }

                }
                else if (itClose > 0)
                {


                    outputStatus = MotorStatus.Close;

                    if (opOpen > 0)
                    {
                        outputStatus = (MotorStatus.Opening);
                    }

                }
            }

            Console.WriteLine("motor analiza " + outputStatus);


            // Here Unknow is reported and stored in MotorOld as well, whereas UpdateMotorStatus
            // returns before reporting it.
            if (motorStatusHandler != null)
            {
                motorStatusHandler(address, outputStatus);
            }

            moduleObj.MotorOld = outputStatus;

        }


        /// <summary>
        /// Returns the lowest candidate address whose high/low pair is not used by any module in
        /// the filtered list.
        /// </summary>
        private long FindFreeAddress()
        {

            // The query is deferred, so it is re-evaluated against modules for every candidate in
            // the loop.
            var tempList = modules.Where(FilterCache.Instance.HasAddress);

            for (int i = CodeValues.to(0); i < CodeValues.to(4); i++)
            {
                // A new matcher is built per candidate so that the pair it tests is exactly the
                // current i.
                var matcher = new ModuleAddressComparer();

                // Addresses are split into high = i / to(7) and low = i % to(7), as everywhere
                // else on the bus.
                matcher.AddrHigh = (byte)(i / CodeValues.to(7));
                matcher.AddrLow = (byte)(i - matcher.AddrHigh * CodeValues.to(7));

                // The first candidate with no module at that high/low pair is returned. -1 means
                // all candidates are taken.
                if (tempList.Where(matcher.MatchesAddressPair).FirstOrDefault() == null)
                    return i;
            }



            return -1;
        }

        /// <summary>
        /// Does nothing when no enrolment is running.
        /// </summary>
        public void Sensor_StopEnroll()
        {

            if (enrolling)
            {
                // Setting elapsed close to the timeout makes the timer end enrolment after at most
                // ten more ticks rather than at once; an enrolment already nearer its end keeps it.
                enrollElapsed = Math.Max(enrollElapsed, enrollTimeout - 10);
            }


        }

        /// <summary>
        /// A call while enrolment is running is ignored, so its timeout does not apply. A zero or
        /// negative timeout keeps the previous enrollTimeout.
        /// </summary>
        public void Sensor_StartEnroll(int sensorTimeOutEnroll)
        {

            //if previous timer is still runnnin return
            if (enrolling)
            {
                return;
            }

            if (sensorTimeOutEnroll > 0)
            {
                this.enrollTimeout = sensorTimeOutEnroll;
            }

            // The counter is reset before the flag is set and the timer started, so the first tick
            // starts counting from zero.
            enrollElapsed = 0;
            enrolling = true;
            enrollTimer.Start();

            if (sensorStartEnrollCallback != null)
            {
                sensorStartEnrollCallback();
            }


        }


        /// <summary>
        /// Each tick adds one until elapsed reaches the timeout, and the next tick ends enrolment.
        /// With timeout 3, ticks one to three count to 3 and the fourth tick stops the timer and
        /// raises the end handler.
        /// </summary>
        private void OnEnrollTimerElapsed(object source, ElapsedEventArgs e)
        {

            if (enrollElapsed >= enrollTimeout)
            {
                enrollTimer.Stop();
                enrollElapsed = 0;
                enrolling = false;

                if (sensorEndEnrollHandler != null)
                {
                    sensorEndEnrollHandler();
                }

            }
            else
            {
                enrollElapsed++;
            }
        }



        //********SWITCH COM PORT***********
        public void SwitchToBBus()
        {
            SafeInvoke(BuildPollFrame);
        }

        //********SWITCH COM PORT***********
        public void SwitchToBBus_USB()
        {
            SafeInvoke(BuildConfigFrame);
        }

       

        //********GET LIST OF MODULES***********

        public void GetListModules()
        {
            // The buffer is the minimum frame plus the list data. The command byte goes after the
            // header, the address and model are the "all" values, and the length field carries
            // only the data length.
            var txData = new byte[ModuleInfo.frameMinLength + ModuleInfo.dataListOFModulesLength];

            txData[ModuleInfo.headerLength] = (byte)MsgToSend.GET_MODULE_INFO;
            txData[ModuleInfo.adrIndex] = (byte)EasyNetAddress.EN_ADDR_ALL;
            txData[ModuleInfo.frameTypeIndex] = (byte)ModuleModel.ALL;
            txData[ModuleInfo.lengthIndex] = (byte)ModuleInfo.dataListOFModulesLength;


            LoadTx(txData);
        }

        public void StopAutoAdrResquest()
        {
            SafeInvoke(ResetModules);
        }

        public void StartAutoAdrRequest(string usedAddress, bool autoAddress, bool shiftAdr)
        {
            // The request holds this object as Owner and its settings, and ParseConfig runs
            // through SafeInvoke.
            var request = new AutoAdrRequest();

            request.Text = usedAddress;
            request.Owner = this;
            request.ShiftAddresses = shiftAdr;
            request.AutoAddress = autoAddress;

            SafeInvoke(request.ParseConfig);
        }

        /// <summary>
        /// Returns -1 when the code has any non-digit or a length other than 8, 12, 13 or 14. An
        /// empty string therefore gives -1 via the length switch.
        /// </summary>
        public int BarcodeChecksum(string code)
        {
            var regex = new Regex(@"\D");
            // Removing every non-digit changes the string only if it contained one.
            var isNotNumericCode = code != regex.Replace(code, "");
            int checksum = 0;

            if (isNotNumericCode)
                return -1;

            // Shorter codes are left-padded with zeros to 14 digits.
            switch (code.Length)
            {
                case 8:
                    code = "000000" + code;

                    break;

                case 12:
                    code = "00" + code;

                    break;

                case 13:
                    code = "0" + code;

                    break;

                case 14:
                    break;

                default:
                    return -1;
            }
            int[] arr = new int[13];
            int sum;


            // The first 13 digits are weighted 3, 1, 3, …, 3. The 14th digit is the check-digit
            // position and is left out of the sum.
            arr[0] = int.Parse(code[0].ToString()) * 3;
            arr[1] = int.Parse(code[1].ToString());
            arr[2] = int.Parse(code[2].ToString()) * 3;
            arr[3] = int.Parse(code[3].ToString());
            arr[4] = int.Parse(code[4].ToString()) * 3;
            arr[5] = int.Parse(code[5].ToString());
            arr[6] = int.Parse(code[6].ToString()) * 3;
            arr[7] = int.Parse(code[7].ToString());
            arr[8] = int.Parse(code[8].ToString()) * 3;
            arr[9] = int.Parse(code[9].ToString());
            arr[10] = int.Parse(code[10].ToString()) * 3;
            arr[11] = int.Parse(code[11].ToString());
            arr[12] = int.Parse(code[12].ToString()) * 3;



            sum = arr[0] + arr[1] + arr[2] + arr[3] + arr[4] + arr[5] + arr[6] + arr[7] + arr[8] + arr[9] + arr[10] + arr[11] + arr[12];
            // Rounds the sum up to the next multiple of ten. For example, "12345670" pads to
            // "00000012345670", whose weighted sum is 3+2+9+4+15+6+21 = 60, giving 0; a sum of 57
            // would give 3.
            checksum = (10 - (sum % 10)) % 10;
            _ = int.Parse(code[13].ToString());
            return checksum;
        }


        /// <summary>
        /// The serial that AutoAdrEventCent reports for a MAC: the MAC with its check digit.
        /// </summary>
        public string GetSerialNumber(string mac)
        {
            string checkDigit ="";
            int checkSum = 0;
            // A placeholder digit is appended so the check digit can take the last position.
            // Padding to 8 then makes a 7-digit MAC an 8-digit code.
            mac += "0";

            mac = mac.PadLeft(8, '0');

            checkSum = BarcodeChecksum(mac);

            checkDigit = checkSum.ToString();

            // The placeholder is replaced by the computed digit; "1234567" becomes "12345670". A
            // length the checksum rejects yields the text "-1" in its place.
            return mac.Remove(mac.Length - 1) + checkDigit;
        }

        public void AutoAdrEventCent(string adr, string code, string fwVer, string mac)
        {
            // The module is registered whether or not any handler is attached.
            RegisterModule(adr, code, fwVer, mac);
            if (autoAdrHandler != null)
            {
                // Convert.ToByte throws if code is not a number from 0 to 255.
                LogMessageText("Auto adr request rx: " + adr + ", " + ((ModuleModel)Convert.ToByte(code)).ToString() + ", " + fwVer + ", " + mac);

                autoAdrHandler(adr, code, fwVer, mac);

                LogMessageText("Auto adr request rx event handled");

            }

            if (autoAdrNewHandler != null)
            {
                // mac is overwritten, so the GUI handler and the pending line also receive the
                // serial form when this handler is set, and the raw MAC otherwise.
                mac = GetSerialNumber(mac);

                LogMessageText("Auto adr request rx: " + adr + ", " + ((ModuleModel)Convert.ToByte(code)).ToString() + ", " + fwVer + ", " + mac);

                autoAdrNewHandler(adr, code, fwVer, mac);

                LogMessageText("Auto adr request rx event handled");
            }

            if (autoAdrGuiHandler != null)
            {
                ModuleModel model = (ModuleModel)Convert.ToByte(code);

                // adr and fwVer must also parse as numbers here, or the conversion throws.
                autoAdrGuiHandler(Convert.ToInt32(adr), model, Convert.ToByte(fwVer), mac);
            }


            AddPendingLine("Sent AutoAdr response to Remote service:   Address" + adr + ", code: " + code + ", Firmware Version: " + fwVer + "  mac Address " + mac);
        }

    }
}
