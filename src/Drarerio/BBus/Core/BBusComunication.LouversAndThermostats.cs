/*
 * Builds fixed-layout byte frames that drive outputs, louvers and thermostats on bus modules, and
 * hands each frame to LoadTx. Each method splits the long module address into a high byte (the
 * quotient by CodeValues.to(7)) and a low byte (the remainder). Frame-building methods write
 * header bytes 0 to 5 and command bytes at offsets taken from CodeValues. The thermostat methods
 * look the module up in the shared modules list by that byte pair and check its Model before
 * acting. Most of their changes go through SwitchOutput on fixed output numbers, and they end with
 * RequestModuleStatus so the module's state is read again.
 */
using System;
using System.Linq;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Simulates a button press by sending the same frame twice: once with the state byte set
        /// to the output value and once with it cleared. An address of 0 or an output of 0 returns
        /// silently, with nothing logged or sent.
        /// </summary>
        public void SwitchOutput_ButtonSimulation(long moduleAddress, byte outputnr)
        {
            //send on
            string strAction = null;
            byte[] tx = null;
            if (moduleAddress == 0)
                return;
            // outputnr is a byte, so only 0 is rejected here. From 1 upward, the exponent outputnr
            // - 1 starts at 0.
            if (outputnr < 1)
                return;

            byte output;

            // Raises CodeValues.tr(3) to outputnr - 1, so outputnr 1 gives exponent 0 and output
            // 1. Convert.ToByte rounds the double and throws OverflowException above 255, which
            // aborts the call before anything is logged or sent.
            output = Convert.ToByte(Math.Pow(CodeValues.tr(3), outputnr - 1));

            strAction = "SORGENTI: BBusComunication.SwitchOutput, BUTTON_SIMULATION => Address " + moduleAddress + "  Output " + outputnr;
            LogMessageText(strAction);

            //pulsante premuto
            tx = new byte[CodeValues.to(8)];

            tx[0] = (byte)CodeValues.to(9);  //Inserisce il destinatario Address (utente, virtuale, pp)
            tx[1] = (byte)CodeValues.to(10);  //init trama richiesta
            tx[2] = 0;  //sottocomando di operazioni su moduli

            //Address:
            tx[3] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            tx[4] = Convert.ToByte(moduleAddress - tx[3] * CodeValues.to(7));

            tx[5] = 2; //Tipo di pacchetto: Operazione
            // These offsets come from CodeValues and must stay below the CodeValues.to(8) length
            // of the array, or the assignments throw IndexOutOfRangeException.
            tx[CodeValues.to(14)] = 3; //Primario: uscita comando  
            tx[CodeValues.to(15)] = 2; //Secondairo: schiaccia bottone interruttore 50ms
            tx[CodeValues.to(17)] = output;

            // The first send carries the output value in the state byte and stands for the pressed
            // button.
            tx[CodeValues.to(53)] = output; //stato relativo all'uscita
            LoadTx(tx);

            //pulsante rilasciato
            tx[CodeValues.to(53)] = 0;

            // The same buffer is sent again with only the state byte changed to 0, which stands
            // for the release.
            LoadTx(tx);
            return;
        }
        
        /// <summary>
        /// Same press-and-release pattern, but in a CodeValues.to(58)-length frame with an extra
        /// byte at offset CodeValues.to(8). That byte is set to CodeValues.to(77) on the first send
        /// and cleared on the second.
        /// </summary>
        public void SwitchLouverMoveUpDown(long moduleAddress, byte outputnr)
        {
            //send on
            string strAction = null;
            byte[] tx = null;
            if (moduleAddress == 0)
                return;
            if (outputnr < 1)
                return;

            byte output;

            output = Convert.ToByte(Math.Pow(CodeValues.tr(3), outputnr - 1));

            strAction = "SORGENTI: BBusComunication.SwitchOutput, MOVE_UP_DOWN => Address " + moduleAddress + "  Output " + outputnr;
            LogMessageText(strAction);

            tx = new byte[CodeValues.to(58)];

            tx[0] = (byte)CodeValues.to(9);  //Inserisce il destinatario Address (utente, virtuale, pp)
            tx[1] = (byte)CodeValues.to(10);  //init trama richiesta
            tx[2] = 0;  //sottocomando di operazioni su moduli

            //Address:
            tx[3] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            tx[4] = Convert.ToByte(moduleAddress - tx[3] * CodeValues.to(7));

            tx[5] = 2; //Tipo di pacchetto: Operazione
            tx[CodeValues.to(14)] = 3; //Primario: uscita comando  
            tx[CodeValues.to(15)] = 2; //Secondairo
            tx[CodeValues.to(17)] = output;
            tx[CodeValues.to(53)] = output; //stato relativo all'uscita 
            // Offset CodeValues.to(8) is one past the last index of the CodeValues.to(8)-length
            // frames used elsewhere in this file, so the longer buffer is needed to hold it.
            tx[CodeValues.to(8)] = (byte)CodeValues.to(77);
            LoadTx(tx);
            // The second send clears both the extra byte and the state byte. The header and
            // address bytes stay as they were.
            tx[CodeValues.to(8)] = 0;
            tx[CodeValues.to(53)] = 0; //stato relativo all'uscita 
            LoadTx(tx);
            return;
        }
        /// <summary>
        /// Sends a single frame with the state byte set to the output value. Unlike the two methods
        /// above, no clearing frame follows.
        /// </summary>
        public void SwitchLouver(long moduleAddress, byte outputnr)
        {
            //send on
            string strAction = null;
            byte[] tx = null;
            if (moduleAddress == 0)
                return;
            if (outputnr < 1)
                return;

            byte output =0;


            output = Convert.ToByte(Math.Pow(CodeValues.tr(3), outputnr - 1));

            strAction = "SORGENTI: BBusComunication.SwitchOutput, SWITCH => Address " + moduleAddress + " Output " + outputnr;
            LogMessageText(strAction);

            tx = new byte[CodeValues.to(58)];

            tx[0] = (byte)CodeValues.to(9);  //Inserisce il destinatario Address (utente, virtuale, pp)
            tx[1] = (byte)CodeValues.to(10);  //init trama richiesta
            tx[2] = 0;  //sottocomando di operazioni su moduli

            //Address:
            tx[3] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            tx[4] = Convert.ToByte(moduleAddress - tx[3] * CodeValues.to(7));

            tx[5] = 2; //Tipo di pacchetto: Operazione
            tx[CodeValues.to(14)] = 3; //Primario: uscita comando  
            tx[CodeValues.to(15)] = 2; //Secondairo
            tx[CodeValues.to(17)] = output;

            tx[CodeValues.to(53)] = output; //stato relativo all'uscita

            LoadTx(tx);

            return;
        }

        /// <summary>
        /// Set points above CodeValues.tr(1) are ignored, as are unknown modules and models other
        /// than CodeValues.to(21), to(22) and to(23). On success the method sends a page-write
        /// frame, caches the value on module.Thermo, clears output CodeValues.to(14) and requests
        /// the module's status.
        /// </summary>
        public void SetThermostatSetPoint(long moduleAddress, double setPointTemperature)
        {
            //send on
            if (setPointTemperature > CodeValues.tr(1))
                return;

            ModuleInfo module;

            byte addressUtente;
            // These plain casts produce the same high and low bytes that tx[3] and tx[4] hold
            // later, so the lookup and the frame address the same module.
            addressUtente = (byte)(moduleAddress / CodeValues.to(7));
            byte addressPP;
            addressPP = (byte)(moduleAddress - addressUtente * CodeValues.to(7));

            //Cerco il modulo
            module = modules.Where(d => d.AdrH == addressUtente && d.AdrL == addressPP).FirstOrDefault();
            //Il modulo non esiste
            if (module == null)
                return;
            //Il modulo non è un termostato
            if ((int)module.Model != CodeValues.to(21) && (int)module.Model != CodeValues.to(22) && (int)module.Model != CodeValues.to(23))
                return;

            //Il valore è un interno
            byte interno = (byte)setPointTemperature;
            //Calcolo il decimale
            byte decimali = (byte)(setPointTemperature * CodeValues.tr(6) - interno * CodeValues.to(6));

            // Models to(21) and to(22) are first put into Manual_Mode. For them SetThermostatMode
            // only switches outputs and never calls back here. Model to(23) skips this step
            // because its branch in SetThermostatMode can call this method.
            if ((int)module.Model != CodeValues.to(23))
            {
                //Se il termostato non è ECO metto in modalità manuale
                SetThermostatMode(moduleAddress, ThermoStatus.Manual_Mode);
            }

            string strAction = null;
            byte[] tx = null;

            strAction = "SORGENTI: BBusComunication.SetThermostatSetPoint => Address " + moduleAddress + " SetPoint " + setPointTemperature;
            LogMessageText(strAction);

            tx = new byte[CodeValues.to(8)];

            tx[0] = (byte)CodeValues.to(9);  //Inserisce il destinatario Address (utente, virtuale, pp)
            tx[1] = (byte)CodeValues.to(10);  //init trama richiesta
            tx[2] = 0;  //sottocomando di operazioni su moduli

            //Address:
            tx[3] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            tx[4] = Convert.ToByte(moduleAddress - tx[3] * CodeValues.to(7));

            tx[5] = 5; //Tipo di pacchetto: ScriviPagina
            tx[CodeValues.to(14)] = 1; //Primario
            tx[CodeValues.to(15)] = 3; //Destinazione pagina
            tx[CodeValues.to(17)] = 1; //Secondairo
            // interno is the set point truncated to a whole number, for example 21.7 gives 21. The
            // byte at CodeValues.to(6) carries the fractional part, computed from the
            // CodeValues.tr(6) and to(6) scale factors.
            tx[CodeValues.to(53)] = interno; //Visualizzazione: Positivo,Interno,bit9
            tx[CodeValues.to(6)] = decimali;
            LoadTx(tx);

            // The cached value is written only after the frame is queued. SetThermostatMode reads
            // it for model CodeValues.to(23).
            module.Thermo.SetPoint = setPointTemperature;

            SwitchOutput(moduleAddress, (byte)CodeValues.to(14), 0);
            RequestModuleStatus(moduleAddress);
            return;
        }

        /// <summary>
        /// Sends a page-write frame of type CodeValues.to(56) to model CodeValues.to(22)
        /// thermostats only. Unknown modules and other models return without logging.
        /// </summary>
        public void SetThermostatSpRh(long moduleAddress, byte sprh)
        {
            string strAction = null;

            // Values above CodeValues.to(18) are clamped to it rather than rejected.
            if (sprh > CodeValues.to(18))
                sprh = (byte)CodeValues.to(18);

            ModuleInfo module;

            byte addressUtente;
            addressUtente = (byte)(moduleAddress / CodeValues.to(7));
            byte addressPP;
            addressPP = (byte)(moduleAddress - addressUtente * CodeValues.to(7));

            //Cerco il modulo
            module = modules.Where((_module) => _module.AdrH == addressUtente && _module.AdrL == addressPP).FirstOrDefault();
            //Il modulo non esiste
            if (module == null)
                return;
            //Il modulo non è un termostato
            if ((int)module.Model != CodeValues.to(22))
                return;

            strAction = "SORGENTI: BBusComunication.SetThermostatSpRh => Address " + moduleAddress + " SpRh " + sprh;
            LogMessageText(strAction);

            byte[] tx = new byte[CodeValues.to(8)];

            tx[0] = (byte)CodeValues.to(9);  //Inserisce il destinatario Address (utente, virtuale, pp)
            tx[1] = (byte)CodeValues.to(10);  //Posizione del dato da inserire nel buffer del Rx Pagina in scrittura
            tx[2] = 0;  //sottocomando di operazioni su moduli

            //Address:
            tx[3] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            tx[4] = Convert.ToByte(moduleAddress - tx[3] * CodeValues.to(7));

            tx[5] = (byte)CodeValues.to(56);
            tx[CodeValues.to(14)] = (byte)CodeValues.to(78);
            tx[CodeValues.to(15)] = 1;  //Destinazione pagina
            tx[CodeValues.to(17)] = sprh;    //Registro per il setpoint reset della temperatura

            LoadTx(tx);

            // No local field is updated here, so the new value reaches the module list only
            // through the status request.
            RequestModuleStatus(moduleAddress);

            return;
        }

        /// <summary>
        /// Changes mode by switching outputs rather than by sending a frame directly. Modules that
        /// are missing, or whose model is not to(21), to(22) or to(23), produce no log and no bus
        /// traffic.
        /// </summary>
        public void SetThermostatMode(long moduleAddress, ThermoStatus mode)
        {
            ModuleInfo module;

            byte addressUtente;
            addressUtente = (byte)(moduleAddress / CodeValues.to(7));
            byte addressPP;
            addressPP = (byte)(moduleAddress - addressUtente * CodeValues.to(7));

            //Cerco il modulo
            module = modules.Where((_module) => _module.AdrH == addressUtente && _module.AdrL == addressPP).FirstOrDefault();
            //Il modulo non esiste
            if (module == null)
                return;

            string strAction = null;
            //Caso termostati
            if ((int)module.Model == CodeValues.to(21) || (int)module.Model == CodeValues.to(22))
            {
                strAction = "SORGENTI: BBusComunication.SetThermostatMode => Address " + moduleAddress + " Mode " + mode;
                LogMessageText(strAction);

                byte uscitaAttivazione = 0;
                // Manual_Mode and Auto_Mode both drive output 2 to 1. Every other mode drives it to
                // 0.
                if (mode == ThermoStatus.Manual_Mode)
                {
                    uscitaAttivazione = 1;
                }
                else if (mode == ThermoStatus.Auto_Mode)
                {
                    uscitaAttivazione = 1;
                }

                // Output 2 is set first, then output CodeValues.to(14) is cleared, then the status
                // is requested.
                SwitchOutput(moduleAddress, 2, uscitaAttivazione);
                SwitchOutput(moduleAddress, (byte)CodeValues.to(14), 0);
                RequestModuleStatus(moduleAddress);
                return;
            }
            if ((int)module.Model == CodeValues.to(23))
            {
                // For this model, a cached set point other than CodeValues.tr(10), combined with
                // any mode except ModeHand, makes the method resend that set point instead of
                // switching output 2. The requested mode itself is not sent in that branch.
                // SetThermostatSetPoint skips its own mode call for this model, so the two methods
                // do not loop.
                if (module.Thermo.SetPoint != CodeValues.tr(10) && mode != ThermoStatus.ModeHand)
                {
                    SetThermostatSetPoint(moduleAddress, module.Thermo.SetPoint);
                }
                else
                {
                    strAction = "SORGENTI: BBusComunication.SetThermostatMode => Address " + moduleAddress + " Mode " + mode;
                    LogMessageText(strAction);

                    byte action = 0;
                    if (mode == ThermoStatus.Manual_Mode)
                    {
                        //manuale
                        action = 1;
                    }
                    else if(mode == ThermoStatus.Auto_Mode)
                    {
                        //automatico
                        action = 1;
                    }
                    // Same output sequence as the to(21) and to(22) branch: output 2 is set to 1
                    // for Manual_Mode or Auto_Mode and to 0 for any other mode.
                    SwitchOutput(moduleAddress, 2, action);
                    SwitchOutput(moduleAddress, (byte)CodeValues.to(14), 0);
                    RequestModuleStatus(moduleAddress);
                    return;
                }
            }

        }


        /// <summary>
        /// Season is carried by output 3: Summer drives it to 1, and any other value drives it to
        /// 0. Modules that are missing or are not thermostats are left untouched.
        /// </summary>
        public void SetThermostatSeason(long moduleAddress, ThermoStatus season)
        {
            ModuleInfo module;

            byte addressUtente;
            addressUtente = (byte)(moduleAddress / CodeValues.to(7));
            byte addressPP;
            addressPP = (byte)(moduleAddress - addressUtente * CodeValues.to(7));

            //Cerco il modulo
            module = modules.Where((_module) => _module.AdrH == addressUtente && _module.AdrL == addressPP).FirstOrDefault();
            //Il modulo non esiste
            if (module == null)
                return;

            //Caso termostati
            if ((int)module.Model == CodeValues.to(21) || (int)module.Model == CodeValues.to(22) || (int)module.Model == CodeValues.to(23))
            {
                string strAction = null;

                strAction = "SORGENTI: BBusComunication.SetThermostatSeason => Address " + moduleAddress + " Season " + season;
                LogMessageText(strAction);

                byte uscitaAttivazione = 0;
                if (season == ThermoStatus.Summer) uscitaAttivazione = 1;

                // Output CodeValues.to(14) is cleared before output 3 is set, which is the reverse
                // of the order SetThermostatMode uses.
                SwitchOutput(moduleAddress, (byte)CodeValues.to(14), 0);
                SwitchOutput(moduleAddress, 3, uscitaAttivazione);
                RequestModuleStatus(moduleAddress);
                return;
            }
        }


    }
}
