/*
 * Exposes seven bus events whose subscribers live in private delegate fields instead of
 * compiler-generated ones. Each accessor passes its own field by reference to the shared
 * AddHandler or RemoveHandler helper, so adding and removing for one event always act on the same
 * field.
 */
using System.IO.Ports;
using System.Management;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {


        //EVENTS

        public event AutoAdrEventHandlerGUI FindAutoAddressEvent
        {
            // The field is passed by ref so the helper can write the updated delegate back into
            // it.
            add { AddHandler(ref autoAdrGuiHandler, value); }
            remove { RemoveHandler(ref autoAdrGuiHandler, value); }
        }

        public event FindLanBusHandler FindLanBusEvent
        {
            add { AddHandler(ref findLanBusHandler, value); }
            remove { RemoveHandler(ref findLanBusHandler, value); }
        }

        /// <summary>
        /// This event uses autoAdrNewHandler, not the autoAdrGuiHandler field behind
        /// FindAutoAddressEvent, so the two auto-address events keep separate subscriber lists.
        /// </summary>
        public event AutoAdrEventHandler FindModulesInBroadcast
        {
            add { AddHandler(ref autoAdrNewHandler, value); }
            remove { RemoveHandler(ref autoAdrNewHandler, value); }
        }

        public event InputStatusChangedHandler InputStatusChanged
        {
            add { AddHandler(ref inputStatusHandler, value); }
            remove { RemoveHandler(ref inputStatusHandler, value); }
        }

        public event LanBusConnectEventHandler LanBusConnectEvent
        {
            add { AddHandler(ref lanBusConnectHandler, value); }
            remove { RemoveHandler(ref lanBusConnectHandler, value); }
        }

        /// <summary>
        /// Connect and not-connect have separate fields, so subscribing to one never adds a handler
        /// to the other.
        /// </summary>
        public event LanBusNotConnectEventHandler LanBusNotConnectEvent
        {
            add { AddHandler(ref lanBusNotConnectHandler, value); }
            remove { RemoveHandler(ref lanBusNotConnectHandler, value); }
        }

        public event LanDebugHandler LanDebug
        {
            add { AddHandler(ref lanDebugHandler, value); }
            remove { RemoveHandler(ref lanDebugHandler, value); }
        }

    }
}
