using System;
using System.ComponentModel;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// The local ports active-mode data connections listen on: a port from
	/// <see cref="LowPort"/> to <see cref="HighPort"/>, or one the system picks if
	/// <see cref="UseOSAssignment"/> is set.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class PortRange
	{
		private const int DefaultLowPort = 1024;
		private const int DefaultHighPort = 5000;

		private int lowPort = DefaultLowPort;
		private int highPort = DefaultHighPort;
		private bool useOSAssignment = false;

		/// <summary>
		/// The lowest port.
		/// </summary>
		[DefaultValue(DefaultLowPort)]
		public int LowPort
		{
			get { return lowPort; }
			set
			{
				if (value < 0 || value > 65535)
					throw new ArgumentException("Port must be in the range 0-65535");
				lowPort = value;
			}
		}

		/// <summary>
		/// The highest port.
		/// </summary>
		[DefaultValue(DefaultHighPort)]
		public int HighPort
		{
			get { return highPort; }
			set
			{
				if (value < 0 || value > 65535)
					throw new ArgumentException("Port must be in the range 0-65535");
				highPort = value;
			}
		}

		/// <summary>
		/// If set, the system picks the port and the range is not used.
		/// </summary>
		[DefaultValue(false)]
		public bool UseOSAssignment
		{
			get { return useOSAssignment; }
			set { useOSAssignment = value; }
		}

		public override string ToString()
		{
			return useOSAssignment ? "OS assigned" : lowPort + "-" + highPort;
		}
	}
}
