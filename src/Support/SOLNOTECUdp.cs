/*
 * Wraps an IPv4 UDP socket. The constructor binds it to the given port on every local address,
 * optionally with broadcast, address reuse and membership of a multicast group, and Start launches
 * a single receiver thread. That thread copies each datagram out of a reused 64 KiB buffer, then
 * hands the copy and its sender to onDataBytes, logging it first when traceRx is set. Dispose sets
 * the flag and closes the socket, which makes a blocked receive throw and the loop end; errors
 * after that are not reported.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A UDP socket bound to a local port, receiving on a thread of its own once started.
    /// </summary>
    public class SOLNOTECUdp : SOLNOTECBaseObject, IDisposable
    {
        private readonly Socket _socket;
        private readonly string _address;
        private readonly bool _background;
        private Thread _receiver;
        /// <summary>
        /// Written by Dispose on the caller's thread and read by the receiver thread, so volatile
        /// makes the change visible to the loop.
        /// </summary>
        private volatile bool _disposed;

        public Action<IPEndPoint, byte[]> onDataBytes;                                    // each datagram and its sender
        public bool traceRx;                                                              // log each datagram received

        public SOLNOTECUdp(string address, int port, bool broadcast, bool multicast, bool reuseAddress, bool background)
        {
            _address = address;
            _background = background;

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = broadcast };

            if (reuseAddress)
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            _socket.Bind(new IPEndPoint(IPAddress.Any, port));                            // port 0: any free one

            if (multicast)                                                                // the address is a group to join
                _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(address)));
        }

        public void Start()                                                               // start receiving, once
        {
            // A second call returns here, so there is never more than one receiver thread.
            if (_receiver != null)
                return;

            // When background is true, this thread doesn't keep the process alive.
            _receiver = new Thread(Receive) { Name = "Udp " + _address, IsBackground = _background };
            _receiver.Start();
        }

        private void Receive()
        {
            // 65536 bytes holds any UDP datagram, so none is cut short.
            var buffer = new byte[65536];

            while (!_disposed)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var length = _socket.ReceiveFrom(buffer, ref from);

                    // The copy is needed because the shared buffer is overwritten by the next
                    // receive, while the handler may keep the data.
                    var data = new byte[length];
                    Array.Copy(buffer, data, length);

                    if (traceRx)
                        onConsole?.Invoke($"Udp {_address}: received {length} byte(s) from {from}");

                    onDataBytes?.Invoke((IPEndPoint)from, data);
                }
                catch (Exception e)
                {
                    // Before disposal the error is reported and the loop keeps receiving. After
                    // it, the error is dropped and the loop ends.
                    if (!_disposed)
                        onException?.Invoke("while receiving in SOLNOTECUdp " + _address, e);
                }
            }
        }

        /// <summary>
        /// Sends from the same bound socket, so a reply comes back to the port being received on;
        /// this works before Start too.
        /// </summary>
        public void Send(byte[] data, IPEndPoint to) => _socket.SendTo(data, to);

        public void Dispose()
        {
            _disposed = true;
            _socket.Close();                                                              // ends a receive in progress
        }
    }
}
