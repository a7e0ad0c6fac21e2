namespace Drarerio.BBus.Core;

/// <summary>
/// Numeric values are part of the contract; default(DigitalInput) is Normal.
/// </summary>
public enum DigitalInput
{
    Normal = 0,
    Set = 1,
    Reset = 2,
    Info = 3,
    Alarm = 4,
    Switch = 5,
    UnUsed = 6,
    Group = 7
}

public enum DigitalInputMode
{
    Zone_Group = 0,
    Direct = 1
}

public enum DigitalOutput
{
    NonUsato = 0,
    PassoPasso = 1,
    Monostabile = 2,
    Tapparella = 3,
    Temporizzato = 4,
    Invertitore = 5,
    Seguistato = 6,
    Frangisole = 7,
    Fancoil = 8,
    Campanello = 9
}

/// <summary>
/// Unknow is 0, so an unset field reads as Unknow.
/// </summary>
public enum MotorStatus
{
    Unknow = 0,
    Open,
    Close,
    Opening,
    Closing,
    Stopped
}

/// <summary>
/// Values rise as priority falls, so ascending order puts High first.
/// </summary>
public enum Priority
{
    High = 0,
    Normal = 1,
    Background = 2
}

/// <summary>
/// Alarm is 0, so an unset field reads as an alarm.
/// </summary>
public enum SensorAlarm
{
    Alarm = 0,
    NotAlarm = 1
}

public enum SensorEnroll
{
    Pressed = 0,
    Release = 1
}

enum System_Type
{
    None = 0,
    BBus = 1,
    Brain = 2
}

/// <summary>
/// This enum holds values from several groups; the thermostat delegate takes three parameters of
/// this type.
/// </summary>
public enum ThermoStatus
{
    Winter = 0,
    Summer = 1,
    Off = 2,
    On = 3,
    Antifreeze = 4,
    Window_Block = 5,
    Run = 6,
    Manual_Mode = 7,
    Auto_Mode = 8,
    Normal = 9,
    Fail = 10,
    Moment = 11,
    Min = 12,
    Max = 13,
    Old = 14,
    New = 15,
    ModeHand = 16,
    Cool = 17
}

/// <summary>
/// Start byte of the message that asks the modules for their information.
/// </summary>
public enum MsgToSend
{
    GET_MODULE_INFO = 55
}

/// <summary>
/// Address byte that every module on the bus takes as its own.
/// </summary>
public enum EasyNetAddress
{
    EN_ADDR_ALL = 255
}
