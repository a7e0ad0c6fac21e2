/*
 * Passes LAN bus events to their handlers when one is set, and searches for devices by sending the
 * ASCII text "Find" as one UDP datagram to a broadcast address. The target address is looked up
 * again on every search, so a changed BBUS_BROADCAST_ADDRESS applies to the next one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Where the UDP tools send their datagrams: the limited broadcast address, or the address
        /// that the BBUS_BROADCAST_ADDRESS environment variable names (127.0.0.1 for runs on one
        /// machine).
        /// </summary>
        private static IPAddress BroadcastAddress
        {
            get
            {
                // The variable is read on every access, not cached; a set value that is not a
                // valid IP address makes IPAddress.Parse throw FormatException.
                string setting = System.Environment.GetEnvironmentVariable("BBUS_BROADCAST_ADDRESS");
                return setting == null ? IPAddress.Broadcast : IPAddress.Parse(setting);
            }
        }

        private void OnLanBusConnected()
        {
            // With no handler set, the event is dropped silently; each On method here uses the
            // same check.
            if (this.lanBusConnectHandler != null)
            {
                this.lanBusConnectHandler.Invoke();
            }
        }

        private void OnLanBusNotConnected()
        {
            if (this.lanBusNotConnectHandler != null)
            {
                this.lanBusNotConnectHandler.Invoke();
            }
        }

        private void OnLanDebug(string message)
        {
            if (this.lanDebugHandler != null)
            {
                this.lanDebugHandler.Invoke(message);
            }
        }

        private void OnFindLanBus(string[] devices)
        {
            if (this.findLanBusHandler != null)
            {
                this.findLanBusHandler.Invoke(devices);
            }
        }

        private void OnUdpFileReceived(string[] lines)
        {
            if (this.udpFileReceiveHandler != null)
            {
                this.udpFileReceiveHandler.Invoke(lines);
            }
        }

        public void UdpSearch()
        {
            // While the socket is connected, no search datagram goes out.
            if (this.socket != null && this.socket.Connected)
            {
                return;
            }
            // A new client is made for each search and closed right after one send; no reply is
            // read here.
            UdpClient client = new UdpClient();
            // Sent to BroadcastAddress (the limited broadcast address unless BBUS_BROADCAST_ADDRESS
            // names another).
            IPEndPoint endPoint = new IPEndPoint(BroadcastAddress, CodeValues.to(97));
            byte[] data = Encoding.ASCII.GetBytes("Find");
            client.Send(data, data.Length, endPoint);
            client.Close();
        }
    }
}
