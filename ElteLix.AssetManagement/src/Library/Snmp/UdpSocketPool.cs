/*
 * Keeps at most one idle UDP socket per remote endpoint in a process-wide singleton, so later
 * requests to the same target can reuse it. GetSocket removes a socket from the pool before
 * handing it out, and PoolSocket takes it back with a timestamp. A timer that runs once a minute
 * closes sockets left idle for more than two minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// Keep a pool of Udp Sockets to improve performance.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Time will be disposed ONLY when this Singleton is finalized")]
    sealed class UdpSocketPool
    {
        static UdpSocketPool instance = new UdpSocketPool();
        /// <summary>
        /// Keyed by target endpoint; each value holds the socket and the Environment.TickCount at
        /// the moment it was pooled.
        /// </summary>
        ConcurrentDictionary<IPEndPoint, TimestamppedSocket> udpSockets;
        Timer purgeTimer;

        /// <summary>
        /// 120000 ms. With the one-minute timer, an idle socket is closed between two and three
        /// minutes after it was pooled.
        /// </summary>
        const int purgeTimeoutInMilliseconds = 2 * 60 * 1000;

        private UdpSocketPool()
        {
            var interval = TimeSpan.FromMinutes(1);
            udpSockets = new ConcurrentDictionary<IPEndPoint, TimestamppedSocket>();
            purgeTimer = new Timer(PurgerTimerCallback, null, interval, interval);
        }

        public static UdpSocketPool Instance { get { return instance; } }

        public Socket GetSocket(IPEndPoint target)
        {
            ArgumentValidator.ValidateArgumentNotNull("target", target);

            TimestamppedSocket cachedValue;
            // Removing the entry instead of reading it gives the socket to only one caller, and a
            // concurrent caller for the same target gets a new socket.
            if (udpSockets.TryRemove(target, out cachedValue))
            {
                return cachedValue.Socket;
            }

            // A new socket matches the target's address family and sets the IP time-to-live to
            // 255.
            return new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
            {
                Ttl = 255
            };
        }

        public void PoolSocket(Socket udpSocket, IPEndPoint target)
        {
            ArgumentValidator.ValidateArgumentNotNull("udpSocket", udpSocket);
            ArgumentValidator.ValidateArgumentNotNull("target", target);

            if (udpSocket.ProtocolType != ProtocolType.Udp)
            {
                throw new ArgumentException("Not a Udp socket");
            }

            var ts = new TimestamppedSocket
            {
                TickCount = Environment.TickCount,
                Socket = udpSocket,
            };

            // A different socket already pooled for this target is closed and replaced, so each
            // endpoint keeps only the socket returned most recently.
            udpSockets.AddOrUpdate(target, ts, (key, value) =>
                {
                    if (value.Socket != ts.Socket)
                    {
                        CloseSocketNoThrow(value.Socket);
                    }

                    return ts;
                });
        }

        /// <summary>
        /// Closes all Udp sockets in this pool.
        /// </summary>
        public void CloseAll()
        {
            // The values are copied before the map is cleared, and every socket taken out is
            // closed afterwards.
            var cachedValues = udpSockets.Values.ToList();
            udpSockets.Clear();

            cachedValues.ForEach(ts 
                => CloseSocketNoThrow(ts.Socket));
        }

        #region Helper methods

        void PurgerTimerCallback(object state)
        {
            Logger.LogVerbose("[UdpSocketPool] (PurgerTimerCallback) checking pooled Udp sockets({0}) for purging...", udpSockets.Count);

            foreach (var kvp in udpSockets)
            {
                // Example: a socket pooled at tick 1000 and checked at tick 122000 has been idle
                // 121000 ms, which is above 120000, so it is purged.
                if (Environment.TickCount - kvp.Value.TickCount > purgeTimeoutInMilliseconds)
                {
                    TimestamppedSocket ts;
                    // TryRemove fails when GetSocket has taken the socket since the walk began,
                    // and in that case nothing is closed.
                    if (udpSockets.TryRemove(kvp.Key, out ts))
                    {
                        CloseSocketNoThrow(ts.Socket);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Any exception from logging or from Close is swallowed so cleanup loops keep going; the
        /// port is logged as null when there is no IP local endpoint.
        /// </summary>
        public static void CloseSocketNoThrow(Socket socket)
        {
            try
            {
                Logger.LogVerbose("[UdpSocketPool] (CloseSocketNoThrow) Closing " +
                    "socket with client port '{0}'.", 
                    (socket.LocalEndPoint as IPEndPoint)?.Port);
                socket.Close();
            }
            catch
            { }
        }

        ~UdpSocketPool()
        {
            purgeTimer.Dispose();
            CloseAll();
        }

        struct TimestamppedSocket
        {
            public int TickCount;
            public Socket Socket;
        }
    }
}
