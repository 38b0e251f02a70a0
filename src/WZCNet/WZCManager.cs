/*
 * Wraps the Windows CE wireless zero configuration service and the NDIS user-mode I/O driver
 * behind static members. Init opens both device handles once, and Close releases them. CONNECTED
 * sends an OID query for the current device through the NDIS handle, while the interface calls go
 * through the wzcsapi functions. Those calls build an INTF_ENTRY that names the device with a
 * LocalAlloc'd GUID string and pass flags choosing the list to read, scan or write. They then free
 * what they allocated or received and turn non-zero return codes into IOException messages. The
 * timer properties read and write the service context one field at a time, and WZCLock serializes
 * the context and interface calls.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;


namespace WZCNet
{
    public class WZCManager
    {
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3;
        const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        /// <summary>
        /// This is -1 as an int. Init compares CreateFile results against it, and CheckHandle
        /// rejects it alongside zero.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;
        const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        const int ERROR_NO_MORE_ITEMS = 259;
        const int FILE_FLAG_OVERLAPPED = 0x40000000;

        #region static conversion functions

        /// <summary>
        /// Copies src into unmanaged memory as UTF-16 and appends a zero char. dest must hold
        /// src.Length + 1 chars, which NewEntry allocates as (Length + 1) * 2 bytes; for example,
        /// "abc" needs 8 bytes.
        /// </summary>
        internal unsafe static void StringToPointer(string src, IntPtr dest)
        {
            // The fixed statement pins the string, so its chars can be read through a raw pointer
            // while the loop copies them.
            fixed (void* p = src)
            {
                char* pc = (char*)p;
                char* pcDest = (char*)dest.ToPointer();
                int i;
                for (i = 0; i < src.Length; i++)
                    pcDest[i] = pc[i];
                // After the loop, i equals src.Length, so the terminator lands right after the
                // last char. An empty string writes only the terminator.
                pcDest[i] = (char)0;
            }
        }

        /// <summary>
        /// Reads UTF-16 chars from src up to the first zero char and builds a managed string one
        /// char at a time. src must point at zero-terminated text; a pointer to an immediate zero
        /// gives an empty string.
        /// </summary>
        internal unsafe static string PointerToString(IntPtr src)
        {
            int i = 0;
            char* pc = (char*)src.ToPointer();
            string s = "";
            while (pc[i] != (char)0)
                s += pc[i++];
            return s;
        }
        #endregion

        // Some object to lock when accessing the driver handle.
        private static object WZCLock = new object();

        // The current device
        private static WZCDevice current = null;

        /// <summary>
        /// Caches the last context read or written by the timer properties. RevertToDefaultContext
        /// overwrites all five fields of this copy before sending it, so whatever it held before
        /// doesn't matter there.
        /// </summary>
        private static WZC_CONTEXT context;

        /// <summary>
        /// One device is shared by all callers, and CONNECTED asks about whichever device was
        /// assigned last. The setter accepts any value, null included.
        /// </summary>
        public static WZCDevice CurrentDevice
        {
            set
            {
                current = value;
            }
            get
            {
                return current;
            }
        }

        // Handle to the zero config driver.
        private static IntPtr DriverHandle = IntPtr.Zero;
        // Handle to the ndisuio driver.
        private static IntPtr NdisuioHandle = IntPtr.Zero;

        #region ndis driver data
        /// <summary>
        /// Init opens this name with CreateFile for DriverHandle; the NDIS driver name is given
        /// inline there.
        /// </summary>
        private static string ZEROCONFIG_DEVICE_NAME = "ZCF1:";

        private static uint FILE_DEVICE_NETWORK = 0x00000012;
        /// <summary>
        /// The WZC functions return this on success, and every caller turns any other code into an
        /// IOException.
        /// </summary>
        private static uint ERROR_SUCCESS = 0;
        private static uint FSCTL_ZC_BASE = FILE_DEVICE_NETWORK;

        private static uint INTF_ALL = 0xFFFFFFFF;
        #endregion

        #region TIMINGS
        /// <summary>
        /// Each timer property reads the whole context from the service on get. On set it does a
        /// read-modify-write (QueryContext, change one field, SetContext), so the other four timers
        /// keep the values the service already holds. Both directions also refresh the cached
        /// context field.
        /// </summary>
        public static uint RescanTimeout
        {
            set
            {
                context = QueryContext();
                // Prints the five timers in tr, tc, tp, tf, td order, before the change is
                // applied.
                Console.WriteLine(context.ToString());
                context.tmTr = value;
                SetContext(context);
            }
            get { context = QueryContext(); return context.tmTr; }
        }
        /// <summary>
        /// This uses the same read-modify-write as RescanTimeout, acting on tmTc.
        /// </summary>
        public static uint RetryValidConfigTimeout
        {
            set
            {
                context = QueryContext();
                context.tmTc = value;
                SetContext(context);
            }
            get { context = QueryContext(); return context.tmTc; }
        }
        public static uint TimeoutToExpectMediaConnect
        {
            set
            {
                context = QueryContext();
                context.tmTp = value;
                SetContext(context);
            }
            get { context = QueryContext(); return context.tmTp; }
        }
        public static uint TimeoutRecoverFromInvalidConfig
        {
            set
            {
                context = QueryContext();
                context.tmTf = value;
                SetContext(context);
            }
            get { context = QueryContext(); return context.tmTf; }
        }
        public static uint TimeoutToDelaySsrProcessing
        {
            set
            {
                context = QueryContext();
                context.tmTd = value;
                SetContext(context);
            }
            get { context = QueryContext(); return context.tmTd; }
        }
        /// <summary>
        /// Sets the five timers to the TMMS defaults without querying first, because every field is
        /// overwritten. tmTc becomes TMMS_INFINITE (0x70000000) and tmTr becomes 3 * 1000 = 3000.
        /// </summary>
        public static void RevertToDefaultContext()
        {
            context.tmTc = (uint)TMMS.TMMS_DEFAULT_TC;
            context.tmTd = (uint)TMMS.TMMS_DEFAULT_TD;
            context.tmTf = (uint)TMMS.TMMS_DEFAULT_TF;
            context.tmTp = (uint)TMMS.TMMS_DEFAULT_TP;
            context.tmTr = (uint)TMMS.TMMS_DEFAULT_TR;
            SetContext(context);
        }
        #endregion

        #region common structure elements
        /// <summary>
        /// Inside WZCManager, this nested struct, not the namespace-level one of the same name, is
        /// the type of WZC_WLAN_CONFIG.Ssid. Both have the same fields and the same packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct NDIS_802_11_SSID
        {
            /// <summary>
            /// The 32 SSID bytes are split into four 8-byte longs so the struct marshals at a fixed
            /// size without an array. Pack = 4 keeps them right after the length, as natively.
            /// </summary>
            public uint SsidLength;
            //	UCHAR		Ssid[32];
            // 4 longs totals 32 bytes in size, 1 long == 8 bytes
            // this is just to make life easier.
            public long Ssid_0;
            public long Ssid_1;
            public long Ssid_2;
            public long Ssid_3;
        }

        /// <summary>
        /// A length and pointer pair for a buffer. GetAPList reads the service's pData as a config
        /// list and frees it, while SetPrefListTwo allocates its own pData and frees it after the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RAW_DATA
        {
            public uint dwDataLen;
            public IntPtr pData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NDIS_802_11_MAC_ADDRESS
        {
            public MacAddress mac; //[6];
        }
        #endregion

        #region Context Structure
        /// <summary>
        /// The service fills and reads these five timers in this order through a ref parameter, so
        /// field order and types have to stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WZC_CONTEXT
        {
            public uint tmTr;		// time to re-scan
            public uint tmTc;       // time to keep trying	
            public uint tmTp;       // time to expect media connect	
            public uint tmTf;       // time to recover from invalid config	
            public uint tmTd;       // time to delay ssr processing	

            public override string ToString()
            {
                return tmTr + " " + tmTc + " " + tmTp + " " + tmTf + " " + tmTd;
            }
        }
        #endregion

        #region native functions
        /// <summary>
        /// CONNECTED uses this on the NDIS handle. SetLastError lets GetLastErrorMessage read the
        /// failure code right after a false return.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool DeviceIoControl(
            IntPtr hDevice,
            int dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool ReadFile(
            IntPtr hFile,
            IntPtr lpBuffer,
            int nNumberOfBytesToRead,
            out int lpNumberOfBytesRead,
            IntPtr lpOverlapped);

        /// <summary>
        /// Init calls this for both drivers and compares each result with INVALID_HANDLE_VALUE.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        static extern IntPtr CreateFile(
            string FileName,                    // file name
            uint DesiredAccess,                 // access mode
            uint ShareMode,                     // share mode
            uint SecurityAttributes,            // SD
            uint CreationDisposition,           // how to create
            uint FlagsAndAttributes,            // file attributes
            int hTemplateFile                   // handle to template file
            );

        [DllImport("coredll.dll", SetLastError = true)]
        public extern static bool CloseHandle(IntPtr h);

        /// <summary>
        /// Writes the system text for dwMessageId into lpBuffer; GetLastErrorMessage ignores the
        /// returned count and uses the buffer text.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        private extern static int FormatMessage(
            int dwFlags,
            string lpSource,
            int dwMessageId,
            int dwLanguageId,
            StringBuilder lpBuffer,
            int nSize,
            IntPtr Arguments);
        #endregion

        public static void Close()
        {
            // Closes both handles without checking them, and clears the fields so Init can open
            // them again.
            CloseHandle(DriverHandle);
            CloseHandle(NdisuioHandle);
            DriverHandle = NdisuioHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Opens both driver handles with read/write access and share mode 0. Only one successful
        /// Init is allowed until Close clears DriverHandle; a second call throws.
        /// </summary>
        public static void Init()
        {
            lock (WZCLock)
            {
                if (DriverHandle != IntPtr.Zero)
                {
                    throw new System.IO.IOException(
                        "WZC connection already initialized!");
                }
                else
                {
                    // A list of devices which uses ZeroConfig.
                    DriverHandle = CreateFile(ZEROCONFIG_DEVICE_NAME,
                        GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING,
                        FILE_ATTRIBUTE_NORMAL, INVALID_HANDLE_VALUE);
                    // This NDIS user-mode I/O handle is the one CONNECTED sends its OID queries
                    // through.
                    NdisuioHandle = CreateFile("UIO1:",
                        GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING,
                        FILE_ATTRIBUTE_NORMAL, INVALID_HANDLE_VALUE);
                    // A device that cannot be opened gives the invalid handle value; then both
                    // handles are closed and cleared, so Init can be tried again.
                    if (DriverHandle == (IntPtr)INVALID_HANDLE_VALUE || NdisuioHandle == (IntPtr)INVALID_HANDLE_VALUE)
                    {
                        // The message is read before Close, because the CloseHandle calls there
                        // can change the last error.
                        string error = GetLastErrorMessage();
                        Close();
                        throw new System.IO.IOException(String.Format(
                            "WZC: {0}", error));
                    }
                }
            }
        }

        /// <summary>
        /// Holds the result of the last GetDevices call, and stays an empty array until the first
        /// one.
        /// </summary>
        private static WZCDevice[] devices = new WZCDevice[0];

        public static WZCDevice[] Devices
        {
            get
            {
                // Returns a shallow copy, so callers can't replace entries in the shared array,
                // though the WZCDevice objects themselves are the same instances.
                return (WZCDevice[])devices.Clone();
            }
        }

        /// <summary>
        /// Asks the service for its interface table and makes one WZCDevice per GUID, in table
        /// order; the result also replaces the devices field. Zero interfaces give an empty array,
        /// and a non-zero return code throws.
        /// </summary>
        public static unsafe WZCDevice[] GetDevices()
        {
            INTFS_KEY_TABLE intfs;
            // Starts the table empty, so the service receives a zero count and a null pointer to
            // fill in.
            intfs.dwNumIntfs = 0;
            intfs.pIntfs = null;
            uint ret = WZCEnumInterfaces(IntPtr.Zero, ref intfs);
            ArrayList al = new ArrayList();

            if (ret != ERROR_SUCCESS)
            {
                Console.WriteLine("failed");
                throw new System.IO.IOException(String.Format(
                    "WZCMan: {0}", GetLastErrorMessage(ret)));
            }
            else
            {
                int i = 0;
                if (intfs.dwNumIntfs == 0)
                {
                    Console.WriteLine("Zero connected device.\r\n");
                }
                else
                {
                    // Each GUID is copied into a managed string before the table is freed, so the
                    // devices hold no pointers into the freed buffer.
                    for (i = 0; i < intfs.dwNumIntfs; i++)
                        al.Add(new WZCDevice(PointerToString(intfs.pIntfs[i].wszGuid), ""));
                    // The service returns the table and its GUID strings in one buffer.
                    LocalFree((IntPtr)intfs.pIntfs);
                }
            }
            devices = (WZCDevice[])al.ToArray(typeof(WZCDevice));
            return devices;
        }

        /// <summary>
        /// Returns true when the driver reports zero for OID_GEN_MEDIA_CONNECT_STATUS on
        /// CurrentDevice, and false for any other value. A failed DeviceIoControl throws with the
        /// last error's text.
        /// </summary>
        public static unsafe bool CONNECTED
        {
            get
            {
                // when called with the same buffer pointer for input and output, only one buffer needs to be at least
                // the size of the larger of the input and output buffers.
                byte[] bOut = new byte[1000];
                // The query record is built in place at the start of the pinned 1000-byte array,
                // and the same array receives the driver's answer, so pNSO->Data is read from the
                // output.
                fixed (byte* pPtr = &bOut[0])
                {
                    NDISUIO_QUERY_OID* pNSO = (NDISUIO_QUERY_OID*)pPtr;
                    pNSO->Oid = OID.OID_GEN_MEDIA_CONNECT_STATUS;

                    // Requires a current device; a null CurrentDevice throws before any driver
                    // call.
                    // The driver reads the name up to a terminating zero.
                    char[] name = (CurrentDevice.Name + "\0").ToCharArray();
                    fixed (char* n = &name[0])
                    {
                        pNSO->ptcDeviceName = n;
                        int recBytes;
                        // Inside WZCManager, the name IOCTL refers to the nested service enum, so
                        // the NDIS code is named in full as WZCNet.IOCTL.
                        if (DeviceIoControl(NdisuioHandle,
                                (int)WZCNet.IOCTL.IOCTL_NDISUIO_QUERY_OID_VALUE,
                                (IntPtr)pPtr, bOut.Length, (IntPtr)pPtr, 
                                bOut.Length, out recBytes, IntPtr.Zero))
                            return pNSO->Data == 0;
                        else
                            throw new System.IO.IOException(
                                String.Format(
                                "WiFiMan: {0}", GetLastErrorMessage()));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the service's current timers with dwInFlags set to 0 and discards the out flags. A
        /// non-zero return code throws with that code's text.
        /// </summary>
        public static WZC_CONTEXT QueryContext()
        {
            WZC_CONTEXT result;
            uint q;
            uint ret;

            lock (WZCLock)
            {
                result = new WZC_CONTEXT();
                q = 0;
                if ((ret = WZCQueryContext(IntPtr.Zero, 0, ref result, ref q))
                    != ERROR_SUCCESS)
                {
                    throw new System.IO.IOException(
                        String.Format("WZCMan(QueryContext): {0}",
                        GetLastErrorMessage(ret)));
                }
                return result;
            }
        }

        /// <summary>
        /// Writes all five timers at once from context. The property setters query first, so that
        /// only one field differs from what the service holds.
        /// </summary>
        public static void SetContext(WZC_CONTEXT context)
        {
            uint ret, q;
            lock (WZCLock)
            {
                q = 0;
                if ((ret = WZCSetContext(IntPtr.Zero, 0, ref context, ref q))
                    != ERROR_SUCCESS)
                {
                    throw new System.IO.IOException(String.Format(
                        "WZCMan(SetContext): {0}", GetLastErrorMessage(ret)));
                }
            }
        }

        /// <summary>
        /// An INTF_ENTRY naming the device: its GUID is copied into LocalAlloc'd memory, which
        /// the caller frees.
        /// </summary>
        private static INTF_ENTRY NewEntry(WZCDevice dev)
        {
            INTF_ENTRY entry = new INTF_ENTRY();
            // Allocates (Length + 1) * 2 bytes: one UTF-16 char per name char plus the terminator,
            // so a 10-char name takes 22 bytes. The zeroed allocation already ends in zero.
            entry.wszGuid = LocalAlloc(MemoryAllocFlags.LPtr, (dev.Name.Length + 1) * 2);
            StringToPointer(dev.Name, entry.wszGuid);
            return entry;
        }

        /// <summary>
        /// Asks the service to refresh the device with INTF_LIST_SCAN. The GUID copy is freed
        /// before the return code is checked, so it is released on failure too.
        /// </summary>
        internal static void StartAPScan(WZCDevice dev)
        {
            uint ret, q = 0;
            lock (WZCLock)
            {
                INTF_ENTRY entry = NewEntry(dev);
                ret = WZCRefreshInterface(IntPtr.Zero, INTF.INTF_LIST_SCAN, ref entry, ref q);
                LocalFree(entry.wszGuid);
                if (ret != ERROR_SUCCESS)
                {
                    throw new System.IO.IOException(String.Format(
                        "WZCMan(StartAPScan): {0}", GetLastErrorMessage(ret)));
                }
            }
        }

        /// <summary>
        /// Reads the available (BSSID) or preferred list; each WZC_WLAN_CONFIG record becomes an
        /// AccessPoint. An empty list gives an empty array.
        /// </summary>
        internal static unsafe AccessPoint[] GetAPList(WZCDevice dev, SCANTYPE type)
        {
            uint ret, q = 0;
            ArrayList al = new ArrayList();
            lock (WZCLock)
            {
                INTF_ENTRY entry = NewEntry(dev);
                // SCANTYPE.available reads the BSSID list, and any other SCANTYPE value reads the
                // preferred list.
                INTF flag = type == SCANTYPE.available ? INTF.INTF_BSSIDLIST : INTF.INTF_PREFLIST;
                ret = WZCQueryInterface(IntPtr.Zero, (uint)flag, ref entry, ref q);
                LocalFree(entry.wszGuid);
                if (ret != ERROR_SUCCESS)
                {
                    throw new System.IO.IOException(String.Format(
                        "WZCMan(GetAPList): {0}", GetLastErrorMessage(ret)));
                }
                // The service fills the RAW_DATA that matches the flag; that buffer is freed below
                // with LocalFree once the records are copied.
                RAW_DATA rd = type == SCANTYPE.available ? entry.rdBSSIDList : entry.rdStSSIDList;
                // A null pointer means there is no list, and the result is then an empty array.
                if (rd.pData != IntPtr.Zero)
                {
                    int size = Marshal.SizeOf(typeof(WZC_WLAN_CONFIG));
                    // Records start at the Config field's offset in WZC_802_11_CONFIG_LIST, past
                    // NumberOfItems and Index, and record i sits i * size bytes further on.
                    long first = rd.pData.ToInt64() + Marshal.OffsetOf(typeof(WZC_802_11_CONFIG_LIST), "Config").ToInt64();
                    // The count is NumberOfItems, the first 4 bytes of the buffer, and it is read
                    // again on each pass.
                    for (int i = 0; i < Marshal.ReadInt32(rd.pData); i++)
                    {
                        WZC_WLAN_CONFIG c = (WZC_WLAN_CONFIG)Marshal.PtrToStructure(
                            (IntPtr)(first + i * size), typeof(WZC_WLAN_CONFIG));
                        // SsidLength is capped at 32, so the copy never reads past the four longs;
                        // for example, a length of 5 copies 5 bytes.
                        byte[] id = new byte[Math.Min(c.Ssid.SsidLength, 32)];
                        // c is a local copy, so taking the address of Ssid_0 needs no pinning. The
                        // four longs are contiguous, so the bytes run across them in order.
                        Marshal.Copy((IntPtr)(&c.Ssid.Ssid_0), id, 0, id.Length);
                        // DSConfig is the frequency in kHz; 0 (no frequency) gives channel 0.
                        int mhz = (int)(c.Configuration.DSConfig / 1000);
                        // Maps MHz to a channel. 2484 gives 14; 5 GHz uses (mhz - 5000) / 5, so
                        // 5180 gives 36; 2.4 GHz uses (mhz - 2407) / 5, so 2437 gives 6; and 2407
                        // or below gives 0.
                        int chan = mhz == 2484 ? 14 : mhz >= 5000 ? (mhz - 5000) / 5 : mhz > 2407 ? (mhz - 2407) / 5 : 0;
                        AccessPoint ap = new AccessPoint(c, c.MacAddress, c.Rssi, c.InfrastructureMode,
                            Encoding.UTF8.GetString(id, 0, id.Length), c.Privacy, chan);
                        ap.AuthenticationMode = c.AuthenticationMode;
                        al.Add(ap);
                    }
                    // The buffer is freed only after every record has been copied out by
                    // PtrToStructure.
                    LocalFree(rd.pData);
                }
            }
            AccessPoint[] list = (AccessPoint[])al.ToArray(typeof(AccessPoint));
            // Only the available list is stored on the device; the preferred list is returned
            // without being kept.
            if (type == SCANTYPE.available)
                dev.accessPoints = list;
            return list;
        }

        /// <summary>
        /// Writes the preferred list. WZC_802_11_CONFIG_LIST holds one entry, so only the first AP
        /// of the list is sent.
        /// </summary>
        internal static unsafe void SetPrefListTwo(WZCDevice dev, AccessPoint[] list)
        {
            uint ret, q = 0;
            // The list is built as a managed struct and then copied into a LocalAlloc'd block,
            // because the service takes it through the pointer in rdStSSIDList.
            WZC_802_11_CONFIG_LIST cl = new WZC_802_11_CONFIG_LIST();
            // This is always one item, matching the single Config field.
            cl.NumberOfItems = 1;
            cl.Config.Length = (uint)Marshal.SizeOf(typeof(WZC_WLAN_CONFIG));
            // An empty list throws an index exception here, before any allocation or service call.
            cl.Config.MacAddress = list[0].MAC;
            cl.Config.InfrastructureMode = list[0].InfrastructureMode;
            cl.Config.Privacy = list[0].Privacy;
            cl.Config.AuthenticationMode = list[0].AuthenticationMode;
            // The SSID is encoded as UTF-8 and cut to 32 bytes: a 40-byte name keeps its first 32
            // bytes, and the length field says 32.
            byte[] id = Encoding.UTF8.GetBytes(list[0].SSID);
            cl.Config.Ssid.SsidLength = (uint)Math.Min(id.Length, 32);
            // cl is a local, so its fields can be addressed directly; the SSID bytes not copied
            // stay zero from new.
            Marshal.Copy(id, 0, (IntPtr)(&cl.Config.Ssid.Ssid_0), (int)cl.Config.Ssid.SsidLength);
            lock (WZCLock)
            {
                INTF_ENTRY entry = NewEntry(dev);
                // dwDataLen covers the whole list, including the one embedded config record.
                entry.rdStSSIDList.dwDataLen = (uint)Marshal.SizeOf(typeof(WZC_802_11_CONFIG_LIST));
                entry.rdStSSIDList.pData = LocalAlloc(MemoryAllocFlags.LPtr, (int)entry.rdStSSIDList.dwDataLen);
                // fDeleteOld is false because the block is freshly zeroed and holds no earlier
                // structure.
                Marshal.StructureToPtr(cl, entry.rdStSSIDList.pData, false);
                ret = WZCSetInterface(IntPtr.Zero, INTF.INTF_PREFLIST, ref entry, ref q);
                // Both blocks are freed before the return code is checked, so they are released
                // when the call fails too.
                LocalFree(entry.rdStSSIDList.pData);
                LocalFree(entry.wszGuid);
                if (ret != ERROR_SUCCESS)
                {
                    throw new System.IO.IOException(String.Format(
                        "WZCMan(SetPrefListTwo): {0}", GetLastErrorMessage(ret)));
                }
            }
        }

        internal enum IOCTL
        {
            /// <summary>
            /// Shifts bind tighter than |, so 768 &lt;&lt; 2 is 3072 (0xC00), and the code is
            /// 0x120000 | 0xC00 = 0x120C00.
            /// </summary>
            IOCTL_ZC_ENUM_INTERFACES = 0x12 << 16 | 768 << 2,
            IOCTL_ZC_QUERY_INTERFACE = 0x12 << 16 | 769 << 2,
            IOCTL_ZC_SET_INTERFACE = 0x12 << 16 | 770 << 2,
            IOCTL_ZC_REFRESH_INTERFACE = 0x12 << 16 | 771 << 2,
            IOCTL_ZC_ENUM_EAP_EXTENSIONS = 0x12 << 16 | 772 << 2,
            IOCTL_ZC_QUERY_CONTEXT = 0x12 << 16 | 778 << 2,
            IOCTL_ZC_SET_CONTEXT = 0x12 << 16 | 779 << 2,
        }
        internal enum TMMS
        {
            TMMS_INFINITE = 0x70000000,
            TMMS_DEFAULT_TR = 3 * 1000,
            TMMS_DEFAULT_TC = TMMS_INFINITE,
            TMMS_DEFAULT_TP = 2 * 1000,
            TMMS_DEFAULT_TF = 60 * 1000,
            TMMS_DEFAULT_TD = 5 * 1000,
        }
        /// <summary>
        /// WZCEnumInterfaces fills this with a count and a pointer to that many key entries.
        /// GetDevices indexes pIntfs from 0 up to dwNumIntfs - 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct INTFS_KEY_TABLE
        {
            public uint dwNumIntfs;
            public unsafe INTF_KEY_ENTRY* pIntfs;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct INTF_KEY_ENTRY
        {
            public IntPtr wszGuid;
        }

        /// <summary>
        /// These are passed as dwInFlags to choose what a query, set or refresh covers. Each value
        /// from INTF_DESCR up is a single bit, so those values can be OR-ed.
        /// </summary>
        internal enum INTF
        {
            INTF_ALL_FLAGS = 0xffff,
            INTF_CM_MASK = 0x00000007,
            INTF_ENABLED = 0x00008000,
            INTF_FALLBACK = 0x00004000,
            INTF_OIDSSUPP = 0x00002000,
            INTF_VOLATILE = 0x00001000,
            INTF_POLICY = 0x00000800,

            INTF_DESCR = unchecked((int)0x00010000L),
            INTF_NDISMEDIA = unchecked((int)0x00020000L),
            INTF_PREFLIST = unchecked((int)0x00040000L),
            INTF_CAPABILITIES = unchecked((int)0x00080000L),
            INTF_HANDLE = unchecked((int)0x00100000L),
            INTF_INFRAMODE = unchecked((int)0x00200000L),
            INTF_AUTHMODE = unchecked((int)0x00400000L),
            INTF_WEPSTATUS = unchecked((int)0x00800000L),
            INTF_SSID = unchecked((int)0x01000000L),
            INTF_BSSID = unchecked((int)0x02000000L),
            INTF_BSSIDLIST = unchecked((int)0x04000000L),
            INTF_LIST_SCAN = unchecked((int)0x08000000L),
            INTF_ADDWEPKEY = unchecked((int)0x10000000L),
            INTF_REMWEPKEY = unchecked((int)0x20000000L),
            INTF_LDDEFWKEY = unchecked((int)0x40000000L),
        }
        /// <summary>
        /// GetAPList reads rdBSSIDList or rdStSSIDList after a query, and SetPrefListTwo fills
        /// rdStSSIDList before a set; the other fields go out as zero.
        /// </summary>
        internal struct INTF_ENTRY
        {
            public IntPtr wszGuid;
            IntPtr wszDescr;
            public uint ulMediaState;
            public uint ulMediaType;
            public uint ulPhysicalMediaType;
            public int nInfraMode;
            public int nAuthMode;
            public int nWepStatus;
            public uint dwCtlFlags;
            public uint dwCapabilities;
            public RAW_DATA rdSSID;
            public RAW_DATA rdBSSID;
            public RAW_DATA rdBSSIDList;
            public RAW_DATA rdStSSIDList;
            public RAW_DATA rdCtrlData;
            /// <summary>
            /// A bool field marshals as a 4-byte value by default, matching the other int-sized
            /// fields.
            /// </summary>
            public bool bInitialized;
        }

        internal enum INTFCTL
        {
            INTFCTL_CM_MASK = 0x00000007,
            INTFCTL_ENABLED = 0x00008000,
            INTFCTL_FALLBACK = 0x00004000,
            INTFCTL_OIDSSUPP = 0x00002000,
            INTFCTL_VOLATILE = 0x00001000,
            INTFCTL_POLICY = 0x00000800, // overwrite user settings 

            INTFCTL_8021XSUPP = INTFCTL_VOLATILE,
        }
        internal enum INTFCAP
        {
            INTFCAP_MAX_CIPHER_MASK = 0x000000FF,
            INTFCAP_SSN = 0x00000100,
        }
        /// <summary>
        /// GetAPList treats available as the BSSID list and every other value as the preferred
        /// list.
        /// </summary>
        internal enum SCANTYPE
        {
            available,
            preffered,
        }
        internal struct WZCDLG_DATA
        {
            uint dwCode;
            uint lParam;
        };
        internal struct EAP_EXTENSIONS
        {
            uint dwNumOfExtension;
        }
        internal struct CE_ENUM_EAP_EXTENSIONS
        {
            uint dwNumExtensions;
            uint dwBufferSize;
            unsafe byte* pbBuffer;
        }
        internal struct CE_QUERY_INTERFACE
        {
            uint dwInFlags;
            uint dwOutFlags;   // Unused... left for compatibility
            IntPtr wszGuid;    // Caller allocate this
            uint dwBufferSize;
            unsafe byte* pbBuffer;     // Caller allocate this
        }
        internal struct CE_SET_INTERFACE
        {
            uint dwInFlags;    // Unused... left for compatibility
            uint dwOutFlags;   // Unused... left for compatibility
            IntPtr pIntf;      // Caller allocate this
        }
        internal struct CE_REFRESH_INTERFACE
        {
            uint dwInFlags;    // Unused... left for compatibility
            uint dwOutFlags;   // Unused... left for compatibility
            IntPtr pIntf;      // Caller allocate this
        }
        internal struct CE_ENUM_INTERFACE
        {
            uint dwNumIntfs;
            uint dwBufferSize;
            unsafe byte* pbBuffer; // Gets filled in after the call
            // Client is respinsible for freeing this buffer
            // by calling LocalFree
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WZC_802_11_CONFIG_LIST
        {
            public uint NumberOfItems;
            public uint Index;
            // 1st element in the list -- make life simpler by only allowing 1 item -- don't bother with the loop
            public WZC_WLAN_CONFIG Config;
        }
        // Pack = 4: the longs stand in for byte arrays, which have no 8-byte alignment.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct WZC_WLAN_CONFIG
        {
            /// <summary>
            /// SetPrefListTwo sets this to the marshalled size of the whole record.
            /// </summary>
            internal uint Length;
            internal uint dwCtlFlags;

            internal MacAddress MacAddress;

            internal NDIS_802_11_SSID Ssid;

            internal int Privacy;
            internal int Rssi;

            internal NDIS_802_11_NETWORK_TYPE NetworkTypeInUse;
            internal NDIS_802_11_CONFIGURATION Configuration;
            internal NDIS_802_11_NETWORK_INFRASTRUCTURE InfrastructureMode;
            /// <summary>
            /// This is a single long, so it holds eight bytes of supported rates.
            /// </summary>
            internal long SupportedRates;

            internal uint KeyIndex;
            internal uint KeyLength;
            // Network Key material; size varies for each entry
            internal long KeyMaterial_0;
            internal long KeyMaterial_1;
            internal long KeyMaterial_2;
            internal long KeyMaterial_3;

            internal NDIS_802_11_AUTHENTICATION_MODE AuthenticationMode;

            //EAPAUTH changes
            internal RAW_DATA rdUserData;
            /// <summary>
            /// This is embedded inline, so its pointer field makes the record's marshalled size,
            /// and GetAPList's stride, depend on pointer width.
            /// </summary>
            internal WZC_EAPOL_PARAMS EapolParams;
        };
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WZC_EAPOL_PARAMS
        {
            /// <summary>
            /// A bool field marshals as four bytes inside this sequential struct.
            /// </summary>
            bool bEnable8021x;
            uint dwEapFlags;
            uint dwEapType;
            // variable length buffer follows
            // For EAPOL, it is the authenticators credentials
            uint dwAuthDataLen;
            unsafe byte* pbAuthData;
        }
        internal enum WZCCTL
        {
            WZCCTL_MAX_WEPK_MATERIAL = 32,
            WZCCTL_WEPK_PRESENT = 0x00000001,
            WZCCTL_WEPK_XFORMAT = 0x00000002,
            WZCCTL_VOLATILE = 4,
            WZCCTL_POLICY = 8,
            ZCCTL_ONEX_ENABLED = 0x00000010
        }

        internal enum WZC_CTXT
        {
            WZC_CTXT_LOGGING_ON = 0x00000001,
        }
        internal enum WZC_CONTEXT_CTL
        {
            WZC_CONTEXT_CTL_LOG = 1,
            WZC_CONTEXT_CTL_TIMER_TR = 2,
            WZC_CONTEXT_CTL_TIMER_TC = 4,
            WZC_CONTEXT_CTL_TIMER_TP = 8,
            WZC_CONTEXT_CTL_TIMER_TF = 16,
            WZC_CONTEXT_CTL_TIMER_TD = 32,
        }
        [DllImport("wzcsapi.dll")]
        private static extern uint WZCEnumInterfaces(
            IntPtr pSrvAddr,    // Address of server (ignored on CE)
            ref INTFS_KEY_TABLE pIntfs);

        [DllImport("wzcsapi.dll")]
        private static extern uint WZCQueryInterface(
                IntPtr pSrvAddr,
                uint dwInFlags,
                ref INTF_ENTRY pIntf,
                ref uint pdwOutFlags);

        [DllImport("wzcsapi.dll")]
        private static extern uint WZCSetInterface(
            IntPtr pSrvAddr,
            INTF dwInFlags,
            ref INTF_ENTRY pIntf,
            ref uint pdwOutFlags);
        [DllImport("wzcsapi.dll")]
        private static extern uint WZCRefreshInterface(
            IntPtr pSrvAddr,
            INTF dwInFlags,
            ref INTF_ENTRY pIntf,
            ref uint pdwOutFlags);
        [DllImport("wzcsapi.dll")]
        private static extern uint WZCQueryContext(
            IntPtr pSrvAddr,
            uint dwInFlags, // must be 0
            ref WZC_CONTEXT pContext,
            ref uint pdwOutFlags);
        [DllImport("wzcsapi.dll")]
        private static extern uint WZCSetContext(
            IntPtr pSrvAddr,
            uint dwInFlags, // must be 0
            ref WZC_CONTEXT pContext,
            ref uint pdwOutFlags);

        /// <summary>
        /// LPtr combines Fixed and ZeroInit into 0x0040, so allocations come back zeroed. NewEntry
        /// relies on this for the string terminator, and SetPrefListTwo for the trailing bytes of
        /// the block.
        /// </summary>
        public enum MemoryAllocFlags
        {
            Fixed = 0x0000,
            ZeroInit = 0x0040,
            LPtr = (Fixed | ZeroInit),
        }

        [DllImport("coredll.dll", EntryPoint = "LocalAlloc", SetLastError = true)]
        internal static extern IntPtr LocalAllocCE(int uFlags, int uBytes);

        /// <summary>
        /// Throws instead of returning a null pointer, so no caller stores a failed allocation.
        /// </summary>
        internal static IntPtr LocalAlloc(
            MemoryAllocFlags uFlags, int uBytes)
        {
            IntPtr hPtr = LocalAllocCE((int)uFlags, uBytes);

            if (hPtr == IntPtr.Zero)
            {
                throw new System.IO.IOException("Allocation Failed");
            }

            return hPtr;
        }

        [DllImport("coredll.dll", EntryPoint = "LocalFree", SetLastError = true)]
        internal static extern IntPtr LocalFreeCE(IntPtr hMem);

        /// <summary>
        /// Rejects zero and -1 through CheckHandle before freeing, so an unset pointer throws
        /// instead of reaching the native call.
        /// </summary>
        public static void LocalFree(IntPtr hMem)
        {
            CheckHandle(hMem);
            IntPtr hPtr = LocalFreeCE(hMem);

            // A non-null return value indicates failure. 
            if (hPtr != IntPtr.Zero)
            {
                throw new System.IO.IOException("Invalid Handle Value");
            }
        }

        /// <summary>
        /// Treats both IntPtr.Zero and the invalid handle value -1 as invalid.
        /// </summary>
        internal static void CheckHandle(IntPtr hPtr)
        {
            if ((hPtr == IntPtr.Zero) || ((int)hPtr == INVALID_HANDLE_VALUE))
            {
                throw new System.IO.IOException(
                    "Invalid Handle Value");
            }
        }

        /// <summary>
        /// The WZC calls return their error code instead of setting the last error, so their
        /// callers pass that code; without one the last error is read.
        /// </summary>
        public static String GetLastErrorMessage(uint code = 0)
        {
            // Leaves room for 1024 chars, the same size passed to FormatMessage.
            StringBuilder buffer = new StringBuilder(1024);
            // A code of 0 is read as no code given, so the last Win32 error set by a SetLastError
            // import is used instead.
            int err = code != 0 ? (int)code : Marshal.GetLastWin32Error();
            FormatMessage(
                FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS,
                null,
                err,
                1024,
                buffer,
                1024,
                IntPtr.Zero);
            return buffer.ToString();
        }
    }
}
