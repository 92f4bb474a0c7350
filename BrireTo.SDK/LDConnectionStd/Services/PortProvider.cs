/*
 * Hands out local port numbers that no active TCP connection, TCP or UDP listener, or earlier
 * caller of this instance is using. A small range starting at the base port serves requests by
 * PortName, each cached so a name keeps its number. General requests search from the top of that
 * range up to 65535. Reserved numbers stay in one checked-out list, and ReturnPort releases them
 * one call late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Interface;

using GalaSoft.MvvmLight.Ioc;

namespace BrireTo.SDK.LDConnectionStd.Services
{
    public class PortProvider : IPortProvider
    {
        #region Constructor

        [PreferredConstructor]
        public PortProvider(IPersistenceManager options)
        {
            // The base port comes from the Options/StartingPort setting, with
            // GalneRo.DefaultLocalhostBasePort as the default.
            _basePort = options.Get<ushort>("Options", "StartingPort", GalneRo.DefaultLocalhostBasePort);
        }

        public PortProvider(ushort basePort)
        {
            _basePort = basePort;
        }

        #endregion Constructor

        #region IPortProvider Interface

        public ushort GetNextAvailablePort()
        {
            // With base 5000, general ports are searched from 5015 to 65535, and named ports from
            // 5000 to 5015.
            return GetNextAvailablePort((ushort)(_basePort + _namedPortRange), ushort.MaxValue);
        }

        public ushort GetNextAvailablePort(ushort basePort, ushort maxPort = ushort.MaxValue)
        {
            // Searching and reserving under one lock keeps two threads from receiving the same
            // number.
            lock (_checkedOut)
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

                // Ports already used by the system, not our library.
                ushort port = (ushort)Enumerable
                    .Range(basePort, maxPort - basePort + 1)
                    .Except(
                        properties
                            .GetActiveTcpConnections()
                            .Select(c => c.LocalEndPoint.Port)
                            .Concat(properties
                                .GetActiveTcpListeners()
                                .Select(t => t.Port))
                            .Concat(properties
                                .GetActiveUdpListeners()
                                .Select(u => u.Port))
                            .ToArray()
                            .Concat(_checkedOut)
                    )
                    .FirstOrDefault();

                // If every port in the range is taken, FirstOrDefault yields 0, which is then
                // reserved and returned.
                _checkedOut.Add(port);

                return port;
            }
        }

        public ushort GetNamedPort(PortName name)
        {
            lock (_namedPorts)
            {
                // A name gets its port on first request and keeps it for this instance's lifetime;
                // ReturnPort never releases named ports.
                if (!_namedPorts.TryGetValue(name, out ushort port))
                {
                    port = GetNextAvailablePort(_basePort, (ushort)(_basePort + _namedPortRange));
                    _namedPorts.Add(name, port);
                }

                return port;
            }
        }

        /// <summary>
        /// Doing this as will work immediately when are are finished getting our ports. 
        /// Only need to hold one since users should be getting a port right after returning. 
        /// </summary>
        /// <param name="port"></param>
        public void ReturnPort(ushort port)
        {
            // Don't remove named ports.
            if (!_namedPorts.ContainsValue(port))
            {
                // The previously returned port is released only now, so returning 6000 then 6001
                // frees 6000 and keeps 6001 reserved.
                if (_lastReturnedPort != 0)
                {
                    _checkedOut.Remove(_lastReturnedPort);
                }

                _lastReturnedPort = port;
            }
        }

        public bool IsPortAvailable(ushort port)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            // Checks the same sources plus the checked-out list but reserves nothing, so the
            // answer can change before the port is used.
            return !properties.GetActiveTcpConnections()
                .Select(x => x.LocalEndPoint.Port)
                .Union(properties.GetActiveTcpListeners().Select(x => x.Port))
                .Union(properties.GetActiveUdpListeners().Select(x => x.Port))
                .Union(_checkedOut)
                .OrderBy(x => x)
                .Contains(port);
        }

        #endregion IPortProvider Interface

        #region Private Members

        private const ushort _namedPortRange = 15;

        private ushort _basePort;
        private ushort _lastReturnedPort;
        private Dictionary<PortName, ushort> _namedPorts = new Dictionary<PortName, ushort>();
        private SortedSet<int> _usedPorts = new SortedSet<int>();
        /// <summary>
        /// Doubles as the lock object for general port allocation and holds named ports too.
        /// </summary>
        private List<int> _checkedOut = new List<int>();

        #endregion Private Members
    }
}
