using System;

namespace WZCNet
{
	/// <summary>
	/// represents enum NDIS_802_11_NETWORK_INFRASTRUCTURE
	/// </summary>
	public enum NDIS_802_11_NETWORK_INFRASTRUCTURE
	{
		/// <summary>
		/// Member values are their positions from 0, so inserting or reordering members changes the
		/// numbers.
		/// </summary>
		Ndis802_11IBSS,
		Ndis802_11Infrastructure,
		Ndis802_11AutoUnknown,
		Ndis802_11InfrastructureMax
	}

	/// <summary>
	/// represents enum NDIS_802_11_AUTHENTICATION_MODE
	/// </summary>
	public enum NDIS_802_11_AUTHENTICATION_MODE
	{
	       /// <summary>
	       /// Member values are their positions from 0, so inserting or reordering members changes
	       /// the numbers.
	       /// </summary>
	       Ndis802_11AuthModeOpen,
	       Ndis802_11AuthModeShared,
	       Ndis802_11AuthModeAutoSwitch,
	       Ndis802_11AuthModeWPA,
	       Ndis802_11AuthModeWPAPSK,
	       Ndis802_11AuthModeWPANone,
	       Ndis802_11AuthModeMax
	}

	/// <summary>
	/// represents an Access Point
	/// </summary>
	public class AccessPoint
	{
		public MacAddress mac;
		internal int signalStrength;
		internal int channel;
		internal int privacy;
		/// <summary>
		/// Set only by the internal constructor; APs made with the public constructors keep the
		/// default value.
		/// </summary>
		private WZCManager.WZC_WLAN_CONFIG data;

		internal WZCManager.WZC_WLAN_CONFIG Data
		{
			get
			{
				return data;
			} 
		}

		//set manually
		internal string ssid="";
		internal NDIS_802_11_NETWORK_INFRASTRUCTURE inf=NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
		/// <summary>
		/// The internal constructor never sets auth; WZCManager.GetAPList sets it afterwards.
		/// </summary>
		internal NDIS_802_11_AUTHENTICATION_MODE auth=NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeOpen;

		internal AccessPoint(WZCManager.WZC_WLAN_CONFIG d, MacAddress m, int sign, NDIS_802_11_NETWORK_INFRASTRUCTURE infr, string id, int priv, int chan)
		{
			data=d;
			mac=m;
			signalStrength=sign;
			inf=infr;
			ssid=id;
			privacy=priv;
			channel=chan;
		}

		/// <summary>
		/// creates Access Point. Use this constructor to create APs for set operations
		/// </summary>
		public AccessPoint()
		{ }

		/// <summary>
		/// creates Access Point. Use this constructor to create APs for set operations
		/// </summary>
		public AccessPoint(NDIS_802_11_NETWORK_INFRASTRUCTURE infr, string id, int priv, NDIS_802_11_AUTHENTICATION_MODE mode)
		{
			inf=infr;
			ssid=id;
			privacy=priv;
			auth = mode; 
		}

		/// <summary>
		/// access point channel
		/// </summary>
		public int Channel
		{
			get
			{
				return channel;
			}
		}

		/// <summary>
		/// SSID of the AP
		/// </summary>
		public string SSID
		{
			get
			{
				return ssid;
			}
			set
			{
				ssid=value;
			}
		}

		/// <summary>
		/// infrastructure mode
		/// </summary>
		public NDIS_802_11_NETWORK_INFRASTRUCTURE InfrastructureMode
		{
			get
			{
				return inf;
			}
			set
			{
				inf=value;
			}
		}

		/// <summary>
		/// authentication mode
		/// </summary>
		public NDIS_802_11_AUTHENTICATION_MODE AuthenticationMode
		{
			get
			{
				return auth;
			}
			set
			{
				auth=value;
			}
		}

		/// <summary>
		/// whether this AP uses encryption at all
		/// </summary>
		public int Privacy
		{
			get
			{
				return privacy;
			}
			set
			{
				privacy=value;
			}
		}

		/// <summary>
		/// MAC address
		/// </summary>
		public MacAddress MAC
		{
			get
			{
				return mac;
			}
		}
		/// <summary>
		/// Signal strength
		/// </summary>
		public int SignalStrength
		{
			get
			{
				return signalStrength;
			}
			set
			{
				signalStrength=value;
			}
		}


		public override string ToString()
		{
			// Comma-separated: privacy, mode, SSID, MAC, signal, channel. Privacy 0 prints "WEP"
			// and any other value "None"; any mode other than Infrastructure prints "AdHoc".
			return String.Format(
				"{0},{1},{2},{3},{4},{5}",
				privacy==0?"WEP":"None",
				inf==NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure?"Infrastructure":"AdHoc",
				ssid,
				mac.ToString(),
				signalStrength,
				channel);
		}

	}

	/// <summary>
	/// MAC address
	/// </summary>
	public struct MacAddress
	{
		byte b1;
		byte b2;
		byte b3;
		byte b4;
		byte b5;
		byte b6;

	

		/// <summary>
		/// Equal only when all six bytes match; any object that is not a MacAddress gives false.
		/// </summary>
		public override bool Equals ( object obj )
		{
			if(obj is MacAddress)
			{
				MacAddress obj2=(MacAddress)obj;
				if(b1==obj2.b1 && 
				   b2==obj2.b2 &&
				   b3==obj2.b3 &&
				   b4==obj2.b4 &&
				   b5==obj2.b5 &&
				   b6==obj2.b6)
					return true;
				else return false;
			}
			return false;
		}


		public override string ToString()
		{
			// Bytes 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E print as "00:1A:2B:3C:4D:5E".
			return String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
				                  b1,b2,b3,b4,b5,b6);
		}

	}

	/// <summary>
	/// represents Wireless LAN card
	/// </summary>
	public class WZCDevice
	{
		private string name;
		private string description;

		internal AccessPoint[] accessPoints;

		public WZCDevice(String name, String desc)
		{
			this.name=name;
			description=desc;
			accessPoints=new AccessPoint[0];
		}

		/// <summary>
		/// GUID of this device
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Description
		/// </summary>
		public string Description
		{
			get
			{
				return description;
			}
		}

		/// <summary>
		/// list of accessible APs
		/// </summary>
		public AccessPoint[] AccessPoints
		{
			get
			{
				// Returns a copy, so callers cannot replace entries in the device's own array.
				return (AccessPoint[])accessPoints.Clone();
			}
		}

		/// <summary>
		///  warm cached list of APs
		/// </summary>
		/// <returns>list of APs, empty if there are none</returns>
		public AccessPoint[] GetAPList()
		{
			return WZCManager.GetAPList(this, WZCManager.SCANTYPE.available);
		}

		/// <summary>
		/// cold scan
		/// </summary>
		/// <returns>list of accessible APs</returns>
		public AccessPoint[] ScanAvailableAPs()
		{
			// Starts a scan before reading the list, unlike GetAPList, which reads the cached one.
			WZCManager.StartAPScan(this);
			return WZCManager.GetAPList(this, WZCManager.SCANTYPE.available);
		}

		/// <summary>
		/// list of preferred APs
		/// </summary>
		/// <returns>List of APs, empty if there are none</returns>
		public AccessPoint[] GetPrefferedList()
		{
			return WZCManager.GetAPList(this, WZCManager.SCANTYPE.preffered);
		}


		/// <summary>
		/// sets Preffered list
		/// </summary>
		/// <param name="list">new Access Points list</param>
		public void SetPrefferedList(AccessPoint[] list) 
		{
			WZCManager.SetPrefListTwo(this, list);
		}


		public override string ToString()
		{
			return description;
		}
	}
}
