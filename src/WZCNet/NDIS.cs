/*
 * Holds the control codes, query selectors and native memory layouts used to talk to the NDIS
 * user-mode I/O driver and to describe 802.11 networks. The IOCTL values are device control codes,
 * and the OID values choose what a query or set asks for; the numbers go to the driver exactly as
 * written. The sequential structs mirror native records field by field, so the order and size of
 * every field matter: each enum-typed field takes four bytes, and the long fields stand in for
 * fixed byte arrays. WZCManager builds an OID query to read the media connect status, and reads
 * 802.11 configuration records out of buffers returned by the wireless service.
 */
using System.Runtime.InteropServices;

namespace WZCNet
{
    // IOCTLS
    internal enum IOCTL
    {
        /// <summary>
        /// These have the same form as the service codes in WZCManager, where 0x12 &lt;&lt; 16
        /// equals 0x00120000 and each function number shifted left by two is OR-ed in. For example,
        /// 0x204 &lt;&lt; 2 is 0x810, and 0x120810 is 1181712.
        /// </summary>
        IOCTL_NDISUIO_BIND_WAIT = 1181712,	// (0x204 << 2) | 0x00120000,
        IOCTL_NDISUIO_QUERY_BINDING = 1181708,	// (0x203 << 2) | 0x00120000,
        IOCTL_NDISUIO_OPEN_DEVICE = 1181696,	// (0x200 << 2) | 0x00120000,
        IOCTL_NDISUIO_QUERY_OID_VALUE = 1181700,	// (0x201 << 2) | 0x00120000,
        IOCTL_NDISUIO_SET_OID_VALUE = 1181716,	// (0x205 << 2) | 0x00120000,
        IOCTL_NDISUIO_SET_ETHER_TYPE = 1181704,	// (0x202 << 2) | 0x00120000,
        IOCTL_NDIS_GET_ADAPTER_NAMES = 1507386,
        IOCTL_NDISUIO_OPEN_WRITE_DEVICE = 1181720,	// (0x206 << 2) | 0x00120000,

        IOCTL_NDIS_BIND_ADAPTER = 47162,
    }

    // NDIS structs
    [StructLayout(LayoutKind.Sequential)]
    internal struct NDISUIO_QUERY_BINDING
    {
        internal uint BindingIndex;
        internal uint DeviceNameOffset;
        internal uint DeviceNameLength;
        internal uint DeviceDescrOffset;
        internal uint DeviceDescrLength;
    };
    /// <summary>
    /// The Oid, pointer and Data sequence has to match the record the driver reads, so fields can't
    /// be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct NDISUIO_QUERY_OID
    {
        /// <summary>
        /// This marshals as a 4-byte int, and CONNECTED sets it at the very start of its buffer
        /// before the driver call.
        /// </summary>
        internal OID Oid;
        /// <summary>
        /// This points to a zero-terminated UTF-16 device name. The name must stay pinned until the
        /// driver call returns, which is why CONNECTED sets this field inside a fixed block.
        /// </summary>
        internal char* ptcDeviceName;
        /// <summary>
        /// The driver writes the answer to a query here, and CONNECTED reads a zero in this field
        /// as connected.
        /// </summary>
        internal uint Data;
    };
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct NDISUIO_SET_OID
    {
        /// <summary>
        /// This is laid out exactly like NDISUIO_QUERY_OID: an OID, a name pointer, then a uint of
        /// data.
        /// </summary>
        internal OID Oid;
        internal char* ptcDeviceName;
        internal uint Data;
    };

    // NDIS structs & constants/enums
    [StructLayout(LayoutKind.Sequential)]
    public struct NDIS_802_11_CONFIGURATION
    {
        uint Length;
        uint BeaconPeriod;
        uint ATIMWindow;
        /// <summary>
        /// This is the only public field. GetAPList reads it in kHz, divides it by 1000 to get MHz
        /// and then derives a channel number from that.
        /// </summary>
        public uint DSConfig;
        /// <summary>
        /// The FH record is embedded inline, so its four uints follow DSConfig directly in the
        /// record rather than through a pointer.
        /// </summary>
        NDIS_802_11_CONFIGURATION_FH FHConfig;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct NDIS_802_11_CONFIGURATION_FH
    {
        uint Length;
        uint HopPattern;
        uint HopSet;
        uint DwellTime;
    }

    /// <summary>
    /// These enums have int as their underlying type, so each one marshals as four bytes inside the
    /// sequential structs, and the values count from zero in declaration order.
    /// </summary>
    public enum NDIS_802_11_NETWORK_TYPE
    {
        Ndis802_11FH,
        Ndis802_11DS,
        Ndis802_11NetworkTypeMax
    };

    public enum NDIS_802_11_POWER_MODE
    {
        Ndis802_11PowerModeCAM,
        Ndis802_11PowerModeMAX_PSP,
        Ndis802_11PowerModeFast_PSP,
        Ndis802_11PowerModeMax
    };

    public enum NDIS_802_11_PRIVACY_FILTER
    {
        Ndis802_11PrivFilterAcceptAll,
        Ndis802_11PrivFilter8021xWEP
    };

    public enum NDIS_802_11_RELOAD_DEFAULTS
    {
        Ndis802_11ReloadWEPKeys
    };
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct NDIS_802_11_SSID
    {
        /// <summary>
        /// The four longs after the length stand in for a fixed 32-byte SSID array; SsidLength says
        /// how many of those bytes are meaningful. Pack = 4 keeps them right after the length.
        /// </summary>
        public uint SsidLength;
        public long Ssid_0;
        public long Ssid_1;
        public long Ssid_2;
        public long Ssid_3;
    };
    [StructLayout(LayoutKind.Sequential)]
    public struct NDIS_802_11_STATISTICS
    {
        uint Length;
        long TransmittedFragmentCount;
        long MulticastTransmittedFrameCount;
        long FailedCount;
        long RetryCount;
        long MultipleRetryCount;
        long RTSSuccessCount;
        long RTSFailureCount;
        long ACKFailureCount;
        long FrameDuplicateCount;
        long ReceivedFragmentCount;
        long MulticastReceivedFrameCount;
        long FCSErrorCount;
    };
    [StructLayout(LayoutKind.Sequential)]
    internal struct NDIS_802_11_WEP
    {
        uint Length;
        uint KeyIndex;
        uint KeyLength;
        byte KeyMaterial_0;
    };
    public enum NDIS_802_11_WEP_STATUS
    {
        Ndis802_11WEPEnabled,
        Ndis802_11WEPDisabled,
        Ndis802_11WEPKeyAbsent,
        Ndis802_11WEPNotSupported
    };
    [StructLayout(LayoutKind.Sequential)]
    internal struct NDIS_WLAN_BSSID
    {
        internal uint Length;
        internal MacAddress MAC;
        internal NDIS_802_11_SSID Ssid;
        internal int Privacy;
        internal int Rssi;
        internal NDIS_802_11_NETWORK_TYPE NetworkTypeInUse;
        internal NDIS_802_11_CONFIGURATION Configuration;
        internal NDIS_802_11_NETWORK_INFRASTRUCTURE InfrastructureMode;
        internal long SupportedRates_0;
        internal long SupportedRates_1;
    };
    internal enum OID
    {
        /// <summary>
        /// These values are placed as they are in the Oid field of the NDISUIO structs; CONNECTED
        /// queries OID_GEN_MEDIA_CONNECT_STATUS.
        /// </summary>
        OID_GEN_MEDIA_CONNECT_STATUS = 65812,
        OID_802_11_BSSID = 218169601,
        OID_802_11_SSID = 218169602,
        OID_802_11_NETWORK_TYPES_SUPPORTED = 218169859,
        OID_802_11_NETWORK_TYPE_IN_USE = 218169860,
        OID_802_11_TX_POWER_LEVEL = 218169861,
        OID_802_11_RSSI = 218169862,
        OID_802_11_RSSI_TRIGGER = 218169863,
        OID_802_11_INFRASTRUCTURE_MODE = 218169608,
        OID_802_11_FRAGMENTATION_THRESHOLD = 218169865,
        OID_802_11_RTS_THRESHOLD = 218169866,
        OID_802_11_NUMBER_OF_ANTENNAS = 218169867,
        OID_802_11_RX_ANTENNA_SELECTED = 218169868,
        OID_802_11_TX_ANTENNA_SELECTED = 218169869,
        OID_802_11_SUPPORTED_RATES = 218169870,
        OID_802_11_DESIRED_RATES = 218169872,
        OID_802_11_CONFIGURATION = 218169873,
        OID_802_11_STATISTICS = 218235410,
        OID_802_11_ADD_WEP = 218169619,
        OID_802_11_REMOVE_WEP = 218169620,
        OID_802_11_DISASSOCIATE = 218169621,
        OID_802_11_POWER_MODE = 218169878,
        OID_802_11_BSSID_LIST = 218169879,
        OID_802_11_AUTHENTICATION_MODE = 218169624,
        OID_802_11_PRIVACY_FILTER = 218169625,
        OID_802_11_BSSID_LIST_SCAN = 218169626,
        OID_802_11_WEP_STATUS = 218169627,
        OID_802_11_RELOAD_DEFAULTS = 218169628,
    }

}
