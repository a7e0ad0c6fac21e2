/*
 * Holds the state of a COM-visible bus communication object that callers reach through a lazily
 * created shared instance, and builds status-request frames for modules it already knows about.
 * The class is marked COM-visible with no generated class interface, so COM clients see it only
 * through ComClass1Interface, and its events go out through ComClass1Events. RequestModuleStatus
 * finds a module by address in the modules list. It then fills one reused byte array with values
 * from CodeValues.to and hands the array to LoadTx once or more, depending on the module's model.
 * The AutoAdr event accessors update their delegate fields with lock-free compare-and-swap loops,
 * so several threads can subscribe or unsubscribe at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

namespace Drarerio.BBus.Core
{
    [ProgId("Drarerio.BBus.Core.BBusComunication")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ComClass1Events))]
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Backing store for Instance. It is null until the first read of Instance or until a
        /// caller assigns it.
        /// </summary>
        private static BBusComunication sharedInstance;
        public static int Avvio;

        private readonly string accessCode;

        private readonly string configFilePath;

        private readonly bool isEnabled;

        /// <summary>
        /// Thread-safe first-in, first-out queue of byte arrays, so threads can enqueue and dequeue
        /// without taking a lock.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> PacketQueue;

        /// <summary>
        /// Thread-safe unordered collection of byte arrays. ConcurrentBag gives no ordering on
        /// take, so any stored array may come back.
        /// </summary>
        private readonly ConcurrentBag<byte[]> bufferPool;

        private readonly List<int> ignoredAddresses;

        private readonly string deviceId;

        private readonly int timeoutMs;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so the handlers of this timer
        /// and the others below can run at the same time as caller code.
        /// </summary>
        private readonly System.Timers.Timer logTimer;

        private readonly List<ModuleInfo> discoveredModules;

        private readonly System.Timers.Timer rollCallTimer;

        /// <summary>
        /// Registry that RequestModuleStatus searches by Adr. If two entries share an address, only
        /// the first match is used.
        /// </summary>
        private readonly List<ModuleInfo> modules;

        private readonly System.Timers.Timer enrollTimer;

        private readonly int DefaultInterval;

        private readonly System.Timers.Timer sendTimer;

        private bool autoAdrEnabled;

        private bool IsPaused;

        /// <summary>
        /// Maps each connected TcpClient to one bool flag. ConcurrentDictionary allows updates from
        /// several threads.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, bool> clientSessions;

        private readonly List<TcpListener> listeners;

        public List<ModuleConfiguration> _availableModule;

        private bool autoReconnect;

        private string receiveBuffer;

        private byte Checksum;

        private bool connectSucceeded;

        /// <summary>
        /// Once set, a ManualResetEvent stays signaled until Reset is called, and it releases every
        /// waiting thread rather than just one.
        /// </summary>
        private ManualResetEvent connectEvent;

        public int Counter;

        public long _globalbyte;

        public long _globalpacket;

        private bool extendedFrames;

        private string aliveLogText;

        private string logFilePath;

        public bool LoggingOn;

        private bool connectionPending;

        private bool awaitingReply;

        private byte addressAttempts;

        public long RxByteCount;

        public long _rxpacket;

        private int enrollTimeout;

        private bool shiftAddresses;

        private bool consoleStarted;

        private int pollDelayMs;

        private int aliveCounter;

        private long IdleTicks;

        public long TxByteCount;

        public long _txpacket;

        private System_Type DeviceKind;

        private SerialPort serialPort;

        private bool isStarted;

        /// <summary>
        /// Each handler field below holds a multicast delegate and is null when there are no
        /// subscribers, which is why RequestModuleStatus checks ecoPowerHandler for null before
        /// invoking it.
        /// </summary>
        private AutoAdrEndEventHandler autoAdrEndHandler;

        private AutoAdrErrorEventHandler autoAdrErrorHandler;

        private AutoAdrEventHandler autoAdrHandler;

        private AutoAdrRollCallEndEventHandler rollCallEndHandler;

        private BBWiUsbReady bbWiUsbReadyHandler;

        private BusConnectEventHandler busConnectHandler;

        private BusNotConnectEventHandler busNotConnectHandler;

        private BusToExternalCommunicationSocket busToExternalSocketHandler;

        private ComPortEventHandler comPortHandler;

        private MyEventHandler dataReceivedHandler;

        private EventHandler<DataReceivedEventArgs> dataReceivedEventHandler;

        private MyEventHandler debugHandler;

        private DimmerStatusChangedHandler dimmerStatusChangedHandler;

        private EcoPowerValueEventHandler ecoPowerHandler;

        private EEpromWriteOk eepromWriteOkHandler;

        private EndResetEEpromHandler eepromResetEndHandler;

        private ErrorResetEEpromHandler eepromResetErrorHandler;

        private AutoAdrEventHandlerGUI autoAdrGuiHandler;

        private FindLanBusHandler findLanBusHandler;

        private AutoAdrEventHandler autoAdrNewHandler;

        private InputStatusChangedHandler inputStatusHandler;

        private LanBusConnectEventHandler lanBusConnectHandler;

        private LanBusNotConnectEventHandler lanBusNotConnectHandler;

        private LanDebugHandler lanDebugHandler;

        private LanPingEventHandler lanPingHandler;

        private MotorStatusHandler motorStatusHandler;

        private OutputStatusChangedHandler outputStatusHandler;

        private ResetEEpromPercentHandler eepromResetPercentHandler;

        private SensorBatteryHandler sensorBatteryHandler;

        private SensorOpenCloseHandler sensorDoorHandler;

        private SensorEndEnrollProcedure sensorEndEnrollHandler;

        private SensorEnrollHandler enrollSubscribers;

        private SensorFindNewHandler findNewSubscribers;

        private SensorLuxChangedHandler luxChangedSubscribers;

        private SensorPirHandler pirSubscribers;

        private SensorStartEnrollProcedure sensorStartEnrollCallback;

        private SensorTemperatureChangedHandler sensorTemperatureHandler;

        private SensorVibrHandler sensorVibrHandler;

        private ThermostatBusyHandler thermostatBusyHandler;

        private ThermostatOffsetHandler thermostatOffsetHandler;

        private ThermostatRhEventHandler thermostatHumidityHandler;

        private ThermostatSetPointRhEventHandler thermostatSetPointHumidityHandler;

        private ThermostatSetPointTEventHandler thermostatSetPointTHandler;

        private ThermostatStatusChangeEventHandler thermostatStatusChangeHandler;

        private ThermostatTermperatureEventHandler thermostatTemperatureHandler;

        private UDPFileReceiveHandler udpFileReceiveHandler;

        private LogEventHandler logEventHandler;

        private LanDebugHandler lanDebugEventHandler;

        private bool IsTransmitting;

        private byte rxSequence;

        private byte txLimit;

        private bool isPolling;

        private readonly string serverAddress;

        /// <summary>
        /// readonly fixes only the array reference, not the contents. The same holds for the int
        /// arrays further down.
        /// </summary>
        private readonly byte[] frameBuffer;

        private readonly int frameSize;

        private int lastEchoAddress;

        private int enrollElapsed;

        private bool enrolling;

        private readonly System.Timers.Timer statusTimer;

        private long statusPollAddress;

        private long statusPollDelay;

        private long statusPollTicks;

        private readonly List<byte[]> frames;

        private readonly int[] moduleTypeCodes;

        private readonly int[] channelLevels;

        private readonly int[] dimmerLevels;

        private readonly int[] inputStates;

        private readonly int[] ledStates;

        private readonly int[] inputStates2;

        private readonly int[] ledColors;

        private int delayMs;

        private int resetLocation;

        private byte awaitingConfirmation;

        private int resetModuleAddress;

        private byte resetValue;

        private byte unconfirmedWrites;

        private bool findProgramsEnabled;

        private bool findProgramsBusy;

        private bool findProgramsActive;

        private UdpClient udpClient;

        private string udpTextBuffer;

        private Socket socket;

        private bool lanReceiving;

        private bool lanConnected;

        private byte idleTicks;

        private readonly List<string> LogLines;

        private int LogCount;

        private bool isLogEnabled;

        private bool isRecording;

        private readonly List<string> pendingLines;

        private readonly string baseDirectory;

        private SerialPort backupSerialPort;

        private bool isEcoBusy;

        /// <summary>
        /// RequestModuleStatus looks entries up by _address to supply the three values it passes to
        /// ecoPowerHandler.
        /// </summary>
        private readonly List<CommandConstants> ecoDevices;

        private readonly string configDirectory;

        private ManualResetEvent resetEvent;
        /// <summary>
        /// Creates the shared object on the first read. If null is assigned through the setter, the
        /// next read builds a fresh instance.
        /// </summary>
        public static BBusComunication Instance
        {
            get
            {
                if (BBusComunication.sharedInstance == null)
                {
                    BBusComunication.sharedInstance = new BBusComunication();
                }
                return BBusComunication.sharedInstance;
            }

            set
            {
                // Replaces the shared object outright and does nothing with the instance it
                // replaces.
                BBusComunication.sharedInstance = value;
            }
        }
        /// <summary>
        /// Queues one base status request for a registered module, then extra requests chosen by
        /// its Model. If no module has this address, the method returns without sending anything.
        /// </summary>
        public void RequestModuleStatus(long moduleAddress)
        {
            // Takes the first module whose Adr matches. FirstOrDefault returns null when none
            // does.
            ModuleInfo moduleInfo = this.modules.Where((ModuleInfo module) => module.Adr == moduleAddress).FirstOrDefault<ModuleInfo>();
            if (moduleInfo == null)
            {
                return;
            }
            // A single buffer of CodeValues.to(8) bytes serves every frame in this method. Values
            // written for an earlier frame stay unless overwritten, so later frames keep the
            // header and address bytes and any slot that is not reassigned.
            byte[] array = new byte[CodeValues.to(8)];
            array[CodeValues.to(5)] = (byte)CodeValues.to(9);
            array[CodeValues.to(0)] = (byte)CodeValues.to(10);
            array[CodeValues.to(1)] = (byte)CodeValues.to(5);
            // Splits the address into a quotient and remainder by CodeValues.to(7), so
            // moduleAddress equals high times the divisor plus low. For a divisor d, an address of
            // 3d + 2 gives bytes 3 and 2. Convert.ToByte throws OverflowException if either part
            // falls outside 0 to 255, for example on a negative address.
            array[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));
            array[CodeValues.to(12)] = Convert.ToByte(moduleAddress - array[CodeValues.to(11)] * CodeValues.to(7));
            array[CodeValues.to(13)] = (byte)CodeValues.to(1);
            array[CodeValues.to(14)] = (byte)CodeValues.to(12);
            array[CodeValues.to(15)] = (byte)CodeValues.to(5);
            // Sends the generic request shared by all models before any model-specific frame.
            this.LoadTx(array);
            // Model is compared as an int against CodeValues codes. A model that matches none of
            // the branches gets only the generic frame.
            if ((int)moduleInfo.Model == CodeValues.to(16))
            {
                array[CodeValues.to(13)] = (byte)CodeValues.to(11);
                array[CodeValues.to(14)] = (byte)CodeValues.to(1);
                array[CodeValues.to(15)] = (byte)CodeValues.to(0);
                // Index CodeValues.to(17) was still zero in the first frame, and only the
                // model-specific frames set it.
                array[CodeValues.to(17)] = (byte)CodeValues.to(18);
                this.LoadTx(array);
            }
            else if ((int)moduleInfo.Model == CodeValues.to(19) || (int)moduleInfo.Model == CodeValues.to(20))
            {
                array[CodeValues.to(13)] = (byte)CodeValues.to(12);
                array[CodeValues.to(14)] = (byte)CodeValues.to(1);
                array[CodeValues.to(15)] = (byte)CodeValues.to(0);
                array[CodeValues.to(17)] = (byte)CodeValues.to(18);
                this.LoadTx(array);
                // The eco values come from the cached ecoDevices entry. They are reported only
                // while isEcoBusy is set and a subscriber exists.
                if (this.isEcoBusy)
                {
                    // Matches on moduleInfo.Adr, which equals moduleAddress because the module was
                    // found by that same address.
                    CommandConstants eco = this.ecoDevices.Where((CommandConstants device) => device._address == moduleInfo.Adr).FirstOrDefault<CommandConstants>();
                    if (eco != null && this.ecoPowerHandler != null)
                    {
                        this.ecoPowerHandler(moduleAddress, eco._value1, eco._value2, eco._value3);
                    }
                }
            }
            else if ((int)moduleInfo.Model == CodeValues.to(21) || (int)moduleInfo.Model == CodeValues.to(22) || (int)moduleInfo.Model == CodeValues.to(23))
            {
                array[CodeValues.to(13)] = (byte)CodeValues.to(13);
                array[CodeValues.to(14)] = (byte)CodeValues.to(1);
                array[CodeValues.to(15)] = (byte)CodeValues.to(0);
                array[CodeValues.to(17)] = (byte)CodeValues.to(18);
                this.LoadTx(array);
                // Only these two models get a third frame. The third model accepted by the outer
                // test stops after the second frame.
                if ((int)moduleInfo.Model == CodeValues.to(21) || (int)moduleInfo.Model == CodeValues.to(22))
                {
                    // Rewrites the header and address bytes with the values they already hold,
                    // then gives the command slots, including CodeValues.to(17), new values.
                    array[CodeValues.to(5)] = (byte)CodeValues.to(9);
                    array[CodeValues.to(0)] = (byte)CodeValues.to(10);
                    array[CodeValues.to(1)] = (byte)CodeValues.to(5);
                    array[CodeValues.to(11)] = Convert.ToByte(moduleAddress / CodeValues.to(7));
                    array[CodeValues.to(12)] = Convert.ToByte(moduleAddress - array[CodeValues.to(11)] * CodeValues.to(7));
                    array[CodeValues.to(13)] = (byte)CodeValues.to(24);
                    array[CodeValues.to(14)] = (byte)CodeValues.to(25);
                    array[CodeValues.to(15)] = (byte)CodeValues.to(5);
                    array[CodeValues.to(17)] = (byte)CodeValues.to(5);
                    this.LoadTx(array);
                }
            }
            this.LogMessageText("Moduleinfo null!" + moduleAddress.ToString() + " - " + moduleInfo.Model.ToString() + " - ");
        }

        /// <summary>
        /// Lock-free subscription. The loop reads the current delegate, builds a combined one, and
        /// publishes it with Interlocked.CompareExchange only if the field still holds the value it
        /// read. If another thread changed the field in the meantime, CompareExchange returns that
        /// newer value and the loop retries with it.
        /// </summary>
        public event AutoAdrEndEventHandler AutoAdrEndEvent
        {
            add
            {
                AutoAdrEndEventHandler current = this.autoAdrEndHandler;
                AutoAdrEndEventHandler previous;
                do
                {
                    previous = current;
                    // Delegate.Combine with a null first argument returns value itself, so the
                    // first subscriber needs no special case.
                    AutoAdrEndEventHandler combined = (AutoAdrEndEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<AutoAdrEndEventHandler>(ref this.autoAdrEndHandler, combined, previous);
                }
                while (current != previous);
            }
            // Mirrors add. Delegate.Remove drops the last matching occurrence of value, returns
            // the original delegate if value is absent, and returns null once the last subscriber
            // is gone.
            remove
            {
                AutoAdrEndEventHandler current = this.autoAdrEndHandler;
                AutoAdrEndEventHandler previous;
                do
                {
                    previous = current;
                    AutoAdrEndEventHandler reduced = (AutoAdrEndEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<AutoAdrEndEventHandler>(ref this.autoAdrEndHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Applies the same compare-and-swap pattern as AutoAdrEndEvent, here to
        /// autoAdrErrorHandler.
        /// </summary>
        public event AutoAdrErrorEventHandler AutoAdrErrorEvent
        {
            add
            {
                AutoAdrErrorEventHandler current = this.autoAdrErrorHandler;
                AutoAdrErrorEventHandler previous;
                do
                {
                    previous = current;
                    AutoAdrErrorEventHandler combined = (AutoAdrErrorEventHandler)Delegate.Combine(previous, value);
                    // CompareExchange compares references, so any concurrent replacement forces
                    // another pass, even one that leaves an identical invocation list.
                    current = Interlocked.CompareExchange<AutoAdrErrorEventHandler>(ref this.autoAdrErrorHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                AutoAdrErrorEventHandler current = this.autoAdrErrorHandler;
                AutoAdrErrorEventHandler previous;
                do
                {
                    previous = current;
                    AutoAdrErrorEventHandler reduced = (AutoAdrErrorEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<AutoAdrErrorEventHandler>(ref this.autoAdrErrorHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Applies the same pattern to autoAdrHandler. autoAdrNewHandler has the same delegate type
        /// but is a separate field that these accessors never touch.
        /// </summary>
        public event AutoAdrEventHandler AutoAdrEvent
        {
            add
            {
                AutoAdrEventHandler current = this.autoAdrHandler;
                AutoAdrEventHandler previous;
                do
                {
                    previous = current;
                    AutoAdrEventHandler combined = (AutoAdrEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<AutoAdrEventHandler>(ref this.autoAdrHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                AutoAdrEventHandler current = this.autoAdrHandler;
                AutoAdrEventHandler previous;
                do
                {
                    previous = current;
                    AutoAdrEventHandler reduced = (AutoAdrEventHandler)Delegate.Remove(previous, value);
                    // Removing a handler that was never added stores the same delegate back, so
                    // without concurrent changes the loop exits after one pass.
                    current = Interlocked.CompareExchange<AutoAdrEventHandler>(ref this.autoAdrHandler, reduced, previous);
                }
                while (current != previous);
            }
        }
    }
}
