using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Creates every list, queue, timer and the serial port object that the methods use, wires
        /// each timer to its handler, and starts what runs for the object's life: the polling loop,
        /// the LAN keep-alive, the start-up tasks, the UDP listener and the external-socket
        /// listeners. No serial port or LAN bus connection is opened here.
        /// </summary>
        private BBusComunication(bool enabled)
        {
            isEnabled = enabled;
            PacketQueue = new ConcurrentQueue<byte[]>();
            bufferPool = new ConcurrentBag<byte[]>();
            ignoredAddresses = new List<int>();
            discoveredModules = new List<ModuleInfo>();
            modules = new List<ModuleInfo>();
            clientSessions = new ConcurrentDictionary<TcpClient, bool>();
            listeners = new List<TcpListener>();
            _availableModule = new List<ModuleConfiguration>();
            frames = new List<byte[]>();
            LogLines = new List<string>();
            pendingLines = new List<string>();
            ecoDevices = new List<CommandConstants>();
            baseDirectory = AppContext.BaseDirectory;
            logFilePath = baseDirectory + StringTable.tk(15711);
            statusPollAddress = -1;
            // The send loop waits this long between frames; the other timers tick every to(18) ms.
            DefaultInterval = CodeValues.to(6);
            serialPort = new SerialPort();
            serialPort.DataReceived += (sender, e) => ReadSerialData();
            // OnSendTimerElapsed starts the send timer again after each frame, so one tick never
            // overlaps the next.
            sendTimer = new Timer(DefaultInterval) { AutoReset = false };
            sendTimer.Elapsed += OnSendTimerElapsed;
            enrollTimer = new Timer(CodeValues.to(18));
            enrollTimer.Elapsed += OnEnrollTimerElapsed;
            statusTimer = new Timer(CodeValues.to(18));
            statusTimer.Elapsed += OnStatusTimerElapsed;
            logTimer = new Timer(CodeValues.to(18));
            logTimer.Elapsed += OnLogTimerElapsed;
            logTimer.Start();
            LanDebugEvent += ParseIncoming;
            LoadModuleConfigurations();
            new Thread(RunPollingThread) { IsBackground = true }.Start();
            new Thread(RunHeartbeatLoop) { IsBackground = true }.Start();
            RunStartupTasks();
            StartListener(CodeValues.to(101));
            ListenOnAllAddresses();
        }

        /// <summary>
        /// Opens the serial port of the bus interface and starts the send loop. A port opened at
        /// 57600 or 115200 baud, the two rates that LoadTxBrain names, is the Brain device kind;
        /// any other speed is BBus. Returns 0; a port that cannot be opened raises
        /// BusNotConnectEvent and returns -1.
        /// </summary>
        public int OpenComunication(string name, int speed)
        {
            try
            {
                serialPort.PortName = name;
                serialPort.BaudRate = speed;
                serialPort.Open();
            }
            catch (Exception ex)
            {
                LogMessageText(ex.Message);
                if (busNotConnectHandler != null)
                {
                    busNotConnectHandler();
                }
                return -1;
            }
            DeviceKind = speed == 57600 || speed == 115200 ? System_Type.Brain : System_Type.BBus;
            sendTimer.Start();
            OnBusConnected();
            return 0;
        }

        public int CloseComunication()
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            return 0;
        }

        /// <summary>
        /// Closes the serial port and the LAN socket and stops the timers.
        /// </summary>
        public void CloseALL()
        {
            CloseComunication();
            LanBusDisconnect();
            enrollTimer.Stop();
            sendTimer.Stop();
            statusTimer.Stop();
            logTimer.Stop();
        }

        /// <summary>
        /// Resets the watchdog that RunPollingLoop counts up for the Brain device kind.
        /// </summary>
        public void IamAlive()
        {
            aliveCounter = CodeValues.to(5);
        }

        /// <summary>
        /// Checks a caller's code against the library's own access code. The library holds no
        /// access code, so every code is refused with 0; only a matching code would give 1.
        /// </summary>
        public int KeyControl(string code)
        {
            return code != null && code == accessCode ? 1 : 0;
        }

        /// <summary>
        /// Adds a module that reported itself on the bus to modules, once per MAC. A module that
        /// reports again keeps its entry, with the address, model and firmware it now reports.
        /// </summary>
        private void RegisterModule(string adr, string code, string fwVer, string mac)
        {
            long macValue = Convert.ToInt64(mac);
            ModuleInfo module = modules.Find(m => m.Mac == macValue);
            if (module == null)
            {
                module = new ModuleInfo();
                module.Mac = macValue;
                modules.Add(module);
            }
            module.Adr = Convert.ToInt64(adr);
            module.AdrH = (byte)(module.Adr / CodeValues.to(7));
            module.AdrL = (byte)(module.Adr - module.AdrH * CodeValues.to(7));
            module.Code = Convert.ToByte(code);
            module.Model = (ModuleModel)module.Code;
            module.Version = Convert.ToInt32(fwVer);
        }

        /// <summary>
        /// Entry of every received text (serial port, LAN socket, TCP input port): ProcessReceived adds it
        /// to the receive buffer and decodes each complete frame in it.
        /// </summary>
        private void ReceiveText(string text)
        {
            RxStringState state = new RxStringState();
            state.Owner = this;
            state.Message = text;
            SafeInvoke(state.ProcessReceived);
        }

        /// <summary>
        /// Hands a complete received text to BusToExternalCommunicationeSocketEvent and writes it
        /// to every client of the external socket; a client that can't be written to is dropped.
        /// </summary>
        private void BroadcastToClients(string text)
        {
            if (busToExternalSocketHandler != null)
            {
                busToExternalSocketHandler(text);
            }
            byte[] data = Encoding.UTF8.GetBytes(text);
            foreach (TcpClient client in clientSessions.Keys)
            {
                try
                {
                    client.GetStream().Write(data, 0, data.Length);
                }
                catch
                {
                    clientSessions.TryRemove(client, out _);
                }
            }
        }

        /// <summary>
        /// Listens on one local address for clients of the external socket and adds each one that
        /// connects to clientSessions.
        /// </summary>
        private async Task ListenForClientsAsync(IPAddress ip)
        {
            TcpListener listener = new TcpListener(ip, CodeValues.to(101));
            listener.Start();
            listeners.Add(listener);
            while (true)
            {
                clientSessions[await listener.AcceptTcpClientAsync()] = true;
            }
        }

        private static void SetNewAddress(string newadr, string mac, BBusComunication owner)
        {
            AdrChangeContext context = new AdrChangeContext();
            context.NewAddress = newadr;
            context.Mac = mac;
            context.Owner = owner;
            context.Encode();
        }

        private static void IdentifyModule(string mac, BBusComunication owner)
        {
            FrameEncoder encoder = new FrameEncoder();
            encoder.Mac = mac;
            encoder.Owner = owner;
            encoder.Encode();
        }

        /// <summary>
        /// The EEPROM reset that ResetModule starts on its thread. From resetLocation up to the last
        /// location, each location gets the reset value, and the worker waits up to delayMs for
        /// the module's confirmation, which makes ProcessFrame clear awaitingConfirmation and move
        /// resetLocation on. An unconfirmed location is written again; once to(13) writes stay
        /// unconfirmed the reset stops with ErrorResetEEpromEvent for that location.
        /// </summary>
        private void ResetEEpromLocations(int id, bool forced, ModuleModel model)
        {
            awaitingReply = true;
            int first = resetLocation;
            resetValue = (byte)CodeValues.to(5);
            while (resetLocation < CodeValues.to(10))
            {
                int location = resetLocation;
                awaitingConfirmation = (byte)CodeValues.to(0);
                ProgramEEpromLocation(id, (byte)location, resetValue);
                for (int waited = 0; awaitingConfirmation != 0 && waited < delayMs; waited += CodeValues.to(6))
                {
                    Thread.Sleep(CodeValues.to(6));
                }
                if (awaitingConfirmation != 0)
                {
                    unconfirmedWrites++;
                    if (unconfirmedWrites < CodeValues.to(13))
                    {
                        continue;
                    }
                    OnErrorResetEEprom(id, (byte)location);
                    break;
                }
                unconfirmedWrites = (byte)CodeValues.to(5);
                OnResetEEpromPercent((resetLocation - first) * CodeValues.to(18) / (double)(CodeValues.to(10) - first));
            }
            if (resetLocation >= CodeValues.to(10))
            {
                OnEndResetEEprom(id);
            }
            awaitingReply = false;
            resetEvent.Set();
        }

        private sealed partial class RxStringState
        {
            public BBusComunication Owner;
            public string Message;
            public WaitCallback Callback;
        }

        private sealed class FilterCache
        {
            internal static readonly FilterCache Instance = new FilterCache();

            internal int ParseInt(string text)
            {
                return Convert.ToInt32(text);
            }

            internal bool IsIPv4(AddressEntry entry)
            {
                return entry.Address.AddressFamily == AddressFamily.InterNetwork;
            }

            internal IPAddress GetAddress(AddressEntry entry)
            {
                return entry.Address;
            }

            internal bool HasAddress(ModuleInfo module)
            {
                return module.Adr > CodeValues.to(5);
            }
        }
    }
}
