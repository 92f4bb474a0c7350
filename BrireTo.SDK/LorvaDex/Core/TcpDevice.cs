/*
 * A device node reached over TCP. It adds a password, IP address and port to the serial number and
 * meter type passed to the base LDDeviceNode.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core {
    public class TcpDevice : LDDeviceNode {
        public string Password { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public TcpDevice(string sn, string password, string ipAddress, int port, MeterType type) : base(sn, type) {
            this.Password = password;
            this.IpAddress = ipAddress;
            this.Port = port;
        }
    }
}
