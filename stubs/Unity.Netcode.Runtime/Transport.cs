// Stand-in for Netcode's transport: the loopback TCP link between the host process and its clients.
using System;

namespace Unity.Netcode
{
    public partial class NetworkManager
    {
        private void Listen(int port) { throw new NotSupportedException("Loopback transport not yet available."); }

        /// <summary>Stand-in: joins the host listening on the given loopback port.</summary>
        public bool StartClient(int port) { throw new NotSupportedException("Loopback transport not yet available."); }

        internal void Transmit(ulong clientId, string messageName, byte[] payload)
        {
            throw new InvalidOperationException("Client " + clientId + " is not connected.");
        }
    }
}
