using System.IO.Ports;
using System.Management;
using PriorityQueue;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {


        //EVENTS

        public delegate void AutoAdrEventHandlerGUI(string sender, int id);
        public event AutoAdrEventHandlerGUI FindAutoAddressEvent;

        public delegate void FindLanBusHandler(string sender, int port);
        public event FindLanBusHandler FindLanBusEvent;

        /// <summary>
        /// Same signature as AutoAdrEventHandlerGUI but a distinct delegate type, so the two are
        /// not interchangeable.
        /// </summary>
        public delegate void AutoAdrEventHandler(string sender, int id);
        public event AutoAdrEventHandler FindModulesInBroadcast;

        /// <summary>
        /// Passes no arguments; subscribers must read the changed input status themselves.
        /// </summary>
        public delegate void InputStatusChangedHandler();
        public event InputStatusChangedHandler InputStatusChanged;

        /// <summary>
        /// Takes port first, then sender, the reverse of FindLanBusHandler, so handlers must follow
        /// this order.
        /// </summary>
        public delegate void LanBusConnectEventHandler(int port, string sender);
        public event LanBusConnectEventHandler LanBusConnectEvent;

        public delegate void LanBusNotConnectEventHandler(string sender);
        public event LanBusNotConnectEventHandler LanBusNotConnectEvent;

        public delegate void LanDebugHandler(string ctrlbusoutput);
        public event LanDebugHandler LanDebug;

    }
}
