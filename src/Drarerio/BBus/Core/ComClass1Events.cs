/*
 * Declares the callbacks that COM clients receive for received data, automatic addressing progress
 * and errors, broadcast module discovery, and changes in bus or LAN bus connection.
 */
namespace Drarerio.BBus.Core;

/// <summary>
/// Dispatch-only, so clients bind to these callbacks late, by name.
/// </summary>
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
public interface ComClass1Events
{
    void DataReceived(string data);
    void AutoAdrEvent(string adr, string code, string fwver, string macadr);
    void FindModulesInBroadcast(string adr, string code, string fwver, string macadr);
    void AutoAdrEndEvent();
    void AutoAdrErrorEvent(string mac, string code);
    void AutoAdrRollCallEndEvent();

    void BusNotConnectEvent();

    void BusConnectEvent();
    void LanBusConnectEvent();
    void LanBusNotConnectEvent();
}
