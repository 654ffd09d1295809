using System.Collections.Generic;
using System.Net.Sockets;

namespace ObvaRo.ObvaRoHub.Connection
{
    /// <summary>
    /// The state of one client connection: the bytes of the message being received, of the
    /// messages received after it, and of the reply being sent.
    /// </summary>
    public class RrHubAsyncUserToken
    {
        public Socket Socket { get; set; }
        public List<byte> InMessage { get; } = new List<byte>();
        public byte[] PendingData { get; set; } = new byte[0];
        public byte[] OutMessage { get; set; }
        public int BytesSent { get; set; }
    }
}
