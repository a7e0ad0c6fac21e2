/*
 * Declares the delegate types used for the library's events: bus and LAN bus link state, input,
 * output and dimmer changes, automatic addressing, EEPROM results, logging, discovery and
 * thermostat readings. ModuleModel holds the numeric codes that name each module type.
 */
using System.Management;
using Microsoft.Win32;
using System.Net.Sockets;
using Drarerio.BBus.Core.Networking;
using System.Net.NetworkInformation;

namespace Drarerio.BBus.Core;


public delegate void ComPortEventHandler(long eventCode);
public delegate void MyEventHandler(string data);


public delegate void BusConnectEventHandler();

public delegate void BusNotConnectEventHandler();

/// <summary>
/// Inputs and outputs share this shape: a module address, a channel number and a status byte.
/// </summary>
public delegate void InputStatusChangedHandler(long moduleAddress, byte moduleOutputnb, byte status);

public delegate void OutputStatusChangedHandler(long moduleAddress, byte moduleOutputnb, byte status);

public delegate void DimmerStatusChangedHandler(long moduleAddress, byte l1Percent, byte l2Percent, byte l3Percent, byte l4Percent);

public delegate void AutoAdrEventHandler(string adr, string code, string fwver, string macadr);

/// <summary>
/// Typed variant of AutoAdrEventHandler that takes the address as a long, the model as a
/// ModuleModel and the firmware as a byte, instead of strings.
/// </summary>
public delegate void AutoAdrEventHandlerGUI(long adr, ModuleModel code, byte fwver, string macadr);

public delegate void AutoAdrEndEventHandler();

public delegate void AutoAdrErrorEventHandler(string mac, string code);

public delegate void AutoAdrRollCallEndEventHandler();

public delegate void EndResetEEpromHandler(long adr);

public delegate void EEpromWriteOk(bool result);

/// <summary>
/// Returns a bool, and when several handlers are attached, invoking the delegate yields only the
/// last handler's result.
/// </summary>
public delegate bool LogEventHandler(string text);

public delegate void FindLanBusHandler(string[] info);

public delegate void LanBusConnectEventHandler();

public delegate void LanBusNotConnectEventHandler();

public delegate void LanPingEventHandler(string ip);

public delegate void LanDebugHandler(string ip);

public delegate void BBWiUsbReady(byte par1);

public delegate void EcoPowerValueEventHandler(long moduleAddres, int l1, int l2, int l3);

public delegate void ThermostatStatusChangeEventHandler(long moduleAddress, byte statusRlTemp, byte statusRlRh, ThermoStatus onOff, ThermoStatus season, ThermoStatus status, byte fancoilSpeed);

public delegate void ThermostatOffsetHandler(long moduleAddress, double offset);

public delegate void ThermostatSetPointTEventHandler(long moduleAddress, double temperature);

public delegate void ThermostatSetPointRhEventHandler(long moduleAddress, byte rh);

public delegate void ThermostatBusyHandler(long moduleAddress, bool status);

public delegate void ThermostatTermperatureEventHandler(long moduleAddress, double temperature, double spRun);

public delegate void ThermostatRhEventHandler(long moduleAddress, byte rh);

public delegate void UDPFileReceiveHandler(string[] data);

/// <summary>
/// The values are explicit and not contiguous: 65 and 68 have no name, and BB_DIMMER_2_2 = 69 sits
/// out of numeric order. A cast from an unlisted byte gives an unnamed value that Enum.IsDefined
/// rejects.
/// </summary>
public enum ModuleModel
{
    /// <summary>
    /// ALL is 0, so it is also the default value of an uninitialised ModuleModel.
    /// </summary>
    ALL = 0,
    BB_NICE_MOT = 1,
    BB_COM_INTERFACE = 50,

    BB_3in_0out_503 = 51,
    BB_3in_3out_503 = 52,
    BB_6in_0out_503 = 53,

    BB_4in_0out_DIN = 54,
    BB_0in_4out_DIN = 55,
    BB_4in_4out_DIN = 56,

    BB_DIMMER_010_DIN = 57,
    BB_DIMMER_2_2 = 69,
    BB_8in_0out_DIN = 58,
    BB_0in_8out_DIN = 59,
    BB_8in_8out_DIN = 60,
    BB_ECO_DIN_1F = 61,
    BB_ECO_DIN_3F = 62,
    BB_SND_TEMP = 63,
    BB_SND_TEMPRH = 64,

    BB_SND_ALGAS = 66,

    BB_TERM = 67,

    /// <summary>
    /// The BBWi models occupy 100 to 107, apart from the bus models below 70.
    /// </summary>
    BBWi_3in2out = 100,
    BBWi_AccessPointDIN = 101,
    BBWi_AccessPointEXT = 102,
    BBWi_3In1OutDP = 103,
    BBWi_0in4OutDL = 104,
    BBWi_3in2outEngine = 105,
    BBWi_Plug = 106,
    BBWi_Sensor = 107,
}
