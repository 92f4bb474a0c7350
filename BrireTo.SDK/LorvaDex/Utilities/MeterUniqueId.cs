/*
 * Holds a meter's identity, address, credentials and connection state, and offers two comparisons.
 * IsSameMeter is a loose match on model plus serial or address; IsIdenticalTo, also used by
 * Equals, is a field-by-field match.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class MeterUniqueId : IEquatable<MeterUniqueId>
	{
		/// <summary>
		/// Flag values combine, e.g. USB | TCPIP = 3 when both are available.
		/// </summary>
		[Flags]
		public enum AvailConnTypes
		{
			USB = 1,
			TCPIP = 2
		}

		public enum ConnectionStates
		{
			TcpConnected = 0,
			UsbConnected = 1,
			SerialConnected = 2,
			AnalogConnected = 3,
			TcpVisible = 4,
			UsbVisible = 5,
			Known = 6,
			Unknown = 7,
			TcpUpgrading = 8,
			UsbUpgrading = 9
		}

		public int ID { get; set; }

		public string MeterName { get; set; }

		public MeterType Model { get; set; }

		public string SerialNumber { get; set; }

		public string IpAddress { get; set; }

		public ushort Port { get; set; }

		public string Password { get; set; }

		public int UsbId { get; set; }

		public AvailConnTypes AvailConnections { get; set; }

		public ConnectionStates ConnectionState { get; set; }

		public bool Favored { get; set; }

		public string LastConnected { get; set; }

		public bool IpAddressVerified { get; set; }

		/// <summary>
		/// New entries start with no connection types, in the Known state and unverified.
		/// </summary>
		public MeterUniqueId()
		{
			MeterName = string.Empty;
			Model = MeterType.Unknown;
			SerialNumber = string.Empty;
			IpAddress = string.Empty;
			Port = 0;
			Password = string.Empty;
			LastConnected = string.Empty;
			AvailConnections = (AvailConnTypes)0;
			ConnectionState = ConnectionStates.Known;
			Favored = false;
			IpAddressVerified = false;
		}

		public MeterUniqueId(MeterType type, string serNum, string ipAddress, ushort port)
		{
			MeterName = string.Empty;
			Model = type;
			SerialNumber = serNum;
			IpAddress = ipAddress;
			Port = port;
			Password = string.Empty;
			LastConnected = string.Empty;
			AvailConnections = (AvailConnTypes)0;
			ConnectionState = ConnectionStates.Known;
			Favored = false;
			IpAddressVerified = false;
		}

		public MeterUniqueId(string meterName, MeterType type, string serNum, string ipAddress, ushort port, string password, AvailConnTypes availConns, ConnectionStates connState, bool favored)
		{
			MeterName = meterName;
			Model = type;
			SerialNumber = serNum;
			IpAddress = ipAddress;
			Port = port;
			Password = password;
			LastConnected = string.Empty;
			// AvailConnections starts at 0, so after |= it equals availConns.
			AvailConnections |= availConns;
			ConnectionState = connState;
			Favored = favored;
			IpAddressVerified = false;
		}

		public MeterUniqueId(MeterUniqueId meter)
		{
			ID = meter.ID;
			MeterName = meter.MeterName;
			Model = meter.Model;
			SerialNumber = meter.SerialNumber;
			IpAddress = meter.IpAddress;
			Port = meter.Port;
			Password = meter.Password;
			UsbId = meter.UsbId;
			LastConnected = meter.LastConnected;
			AvailConnections = meter.AvailConnections;
			ConnectionState = meter.ConnectionState;
			Favored = meter.Favored;
			// The copy always starts unverified, whatever the source held.
			IpAddressVerified = false;
		}

		/// <summary>
		/// Model must match, and then either the serial or the IP address plus port. Equal address
		/// and port with different serials still counts as the same meter; string comparison is
		/// ordinal and case-sensitive.
		/// </summary>
		public bool IsSameMeter(MeterUniqueId other)
		{
			bool result = false;
			if (Model == other.Model && (SerialNumber == other.SerialNumber || (IpAddress == other.IpAddress && Port == other.Port)))
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Every listed field must match. ConnectionState, UsbId and IpAddressVerified are not
		/// compared, so entries differing only in those count as identical.
		/// </summary>
		public bool IsIdenticalTo(MeterUniqueId other)
		{
			bool identical = true;
			identical = ((ID != other.ID) ? false : identical);
			identical = ((MeterName != other.MeterName) ? false : identical);
			identical = ((Model != other.Model) ? false : identical);
			identical = ((SerialNumber != other.SerialNumber) ? false : identical);
			identical = ((IpAddress != other.IpAddress) ? false : identical);
			identical = ((Port != other.Port) ? false : identical);
			identical = ((Password != other.Password) ? false : identical);
			identical = ((LastConnected != other.LastConnected) ? false : identical);
			identical = ((AvailConnections != other.AvailConnections) ? false : identical);
			identical = ((Favored != other.Favored) ? false : identical);
			return identical;
		}

		public bool Equals(MeterUniqueId other)
		{
			return IsIdenticalTo(other);
		}

		/// <summary>
		/// True only when every bit of connType is set: with USB alone, USB gives true but USB |
		/// TCPIP gives false.
		/// </summary>
		public bool IsAvailConnection(AvailConnTypes connType)
		{
			return (AvailConnections & connType) == connType;
		}
	}
}
