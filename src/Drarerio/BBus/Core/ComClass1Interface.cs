/*
 * Declares the methods COM clients call to open and close the bus link or a LAN bus link, start
 * and stop automatic addressing, readdress or find modules by MAC, and start logging. A few
 * methods return an int or Boolean result.
 */
using System;

namespace Drarerio.BBus.Core;

/// <summary>
/// Dispatch-only, so COM clients bind to these members by name at run time.
/// </summary>
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
public interface ComClass1Interface
{
    int CloseComunication();
    int OpenComunication(string name, int speed);
    int LoadTxBrain(string msg, byte productcode);
    void StartAutoAdrRequest(string usedAddress, bool autoAddress, bool shiftAdr);
    void StopAutoAdrResquest();
    int KeyControl(string code);
    void ResetAllAddress();
    string GetSerialNumber(string mac);
    void ChangeAdrFromMac(string newAdr, string mac);
    void LoggerConsolleStart(int port);
    void CloseALL();
    void IamAlive();
    void SwitchToBBus();
    void SwitchToBBus_USB();
    void FindModuleFromMac(string macMod);
    void OpenWriteLog();

    void LanBusConnect(string ip, int port);
    void LanBusDisconnect();
    Boolean LanBusConnectSync(string ip, int port);

    void GetListModules();
}
