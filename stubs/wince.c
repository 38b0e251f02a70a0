/*
 * Stand-in for the Windows CE host of WZCNet: coredll.dll (CreateFile, CloseHandle,
 * DeviceIoControl, FormatMessage, LocalAlloc, LocalFree), the Wireless Zero Configuration
 * service (wzcsapi.dll) and the NDISUIO driver with a Wi-Fi card behind it. It is no driver:
 * the adapters and access points come from the text file named by WELVATRA_WIFI, read again
 * at each scan (see README.md). Built as libcoredll.so, with libwzcsapi.so a link to it, so both
 * DLL names share one state. Layouts are the native ones that WZCManager.cs and NDIS.cs mirror.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INTF_PREFLIST 0x00040000
#define INTF_BSSIDLIST 0x04000000
#define INTF_LIST_SCAN 0x08000000
#define IOCTL_NDISUIO_QUERY_OID_VALUE 1181700
#define OID_GEN_MEDIA_CONNECT_STATUS 65812
#define ZCF_HANDLE ((void *)1)
#define UIO_HANDLE ((void *)2)
#define MAX_ADAPTERS 8
#define MAX_APS 64

typedef struct { uint32_t dwDataLen; void *pData; } RAW_DATA;
typedef struct { uint32_t SsidLength; uint8_t Ssid[32]; } SSID;
typedef struct {
	uint32_t Length, BeaconPeriod, ATIMWindow, DSConfig;
	uint32_t FHConfig[4];
} CONFIGURATION;
typedef struct {
	int32_t bEnable8021x;
	uint32_t dwEapFlags, dwEapType, dwAuthDataLen;
	void *pbAuthData;
} EAPOL_PARAMS;
typedef struct {
	uint32_t Length, dwCtlFlags;
	uint8_t MacAddress[6];
	SSID Ssid;
	int32_t Privacy, Rssi, NetworkTypeInUse;
	CONFIGURATION Configuration;
	int32_t InfrastructureMode;
	uint8_t SupportedRates[8];
	uint32_t KeyIndex, KeyLength;
	uint8_t KeyMaterial[32];
	int32_t AuthenticationMode;
	RAW_DATA rdUserData;
	EAPOL_PARAMS EapolParams;
} WLAN_CONFIG;
typedef struct { uint32_t NumberOfItems, Index; WLAN_CONFIG Config[]; } CONFIG_LIST;
typedef struct {
	uint16_t *wszGuid, *wszDescr;
	uint32_t ulMediaState, ulMediaType, ulPhysicalMediaType;
	int32_t nInfraMode, nAuthMode, nWepStatus;
	uint32_t dwCtlFlags, dwCapabilities;
	RAW_DATA rdSSID, rdBSSID, rdBSSIDList, rdStSSIDList, rdCtrlData;
	int32_t bInitialized;
} INTF_ENTRY;
typedef struct { uint32_t dwNumIntfs; uint16_t **pIntfs; } INTFS_KEY_TABLE;
typedef struct { uint32_t tmTr, tmTc, tmTp, tmTf, tmTd; } WZC_CONTEXT;
typedef struct { int32_t Oid; uint16_t *ptcDeviceName; uint32_t Data; } NDISUIO_QUERY_OID;

/* An adapter of the input file and the preferred list last set for it. */
typedef struct {
	uint16_t guid[64];
	size_t len;
	RAW_DATA pref;
} ADAPTER;

static ADAPTER adapters[MAX_ADAPTERS];
static int nadapters;
static WLAN_CONFIG aps[MAX_APS];
static int links[MAX_APS];
static int naps;
static WZC_CONTEXT context = { 3000, 0x70000000, 2000, 60000, 5000 };

static uint32_t fail(int err)
{
	errno = err;
	return (uint32_t)err;
}

/* Reads the input file: "adapter GUID" and "ap MAC SSID RSSI PRIVACY INFRA AUTH CHANNEL LINK". */
static uint32_t load(void)
{
	const char *path = getenv("WELVATRA_WIFI");
	FILE *f = path ? fopen(path, "r") : NULL;
	char line[256], word[16], text[64];
	if (!f)
		return fail(path ? errno : ENOENT);
	naps = 0;
	int seen = 0;
	while (fgets(line, sizeof line, f)) {
		WLAN_CONFIG *c = &aps[naps];
		unsigned mac[6];
		int chan;
		if (sscanf(line, "%15s %63s", word, text) != 2 || word[0] == '#')
			continue;
		if (!strcmp(word, "adapter") && seen < MAX_ADAPTERS) {
			ADAPTER *a = &adapters[seen++];
			uint16_t guid[64] = { 0 };
			size_t n = strlen(text);
			for (size_t i = 0; i < n; i++)
				guid[i] = (unsigned char)text[i];
			/* A slot that now holds another adapter starts with no preferred list. */
			if (a->len != n || memcmp(a->guid, guid, n * 2)) {
				free(a->pref.pData);
				memset(a, 0, sizeof *a);
				memcpy(a->guid, guid, sizeof guid);
				a->len = n;
			}
		} else if (!strcmp(word, "ap") && naps < MAX_APS) {
			memset(c, 0, sizeof *c);
			if (sscanf(line, "%*s %x:%x:%x:%x:%x:%x %32s %d %d %d %d %d %d",
				   &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5], text,
				   &c->Rssi, &c->Privacy, &c->InfrastructureMode,
				   &c->AuthenticationMode, &chan, &links[naps]) != 13)
				continue;
			for (int i = 0; i < 6; i++)
				c->MacAddress[i] = (uint8_t)mac[i];
			c->Length = sizeof *c;
			c->Ssid.SsidLength = (uint32_t)strlen(text);
			memcpy(c->Ssid.Ssid, text, c->Ssid.SsidLength);
			/* DSConfig is the frequency in kHz. */
			c->Configuration.DSConfig = 1000 * (chan == 14 ? 2484 : chan > 14 ? 5000 + 5 * chan : 2407 + 5 * chan);
			naps++;
		}
	}
	fclose(f);
	nadapters = seen;
	return 0;
}

/* The adapter of that zero-terminated name. */
static ADAPTER *find(const uint16_t *name)
{
	for (int i = 0; name && i < nadapters; i++) {
		size_t n = 0;
		while (n < adapters[i].len && name[n] == adapters[i].guid[n])
			n++;
		if (n == adapters[i].len && name[n] == 0)
			return &adapters[i];
	}
	return NULL;
}

static void *copy(const void *src, size_t n)
{
	void *p = malloc(n);
	memcpy(p, src, n);
	return p;
}

/* coredll.dll */

void *CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t sa,
		 uint32_t disposition, uint32_t flags, int template_file)
{
	/* Without an input file there is no Wi-Fi card, so neither driver's device exists. */
	if (load())
		return (void *)-1;
	if (!strcmp(name, "ZCF1:"))
		return ZCF_HANDLE;
	if (!strcmp(name, "UIO1:"))
		return UIO_HANDLE;
	errno = ENOENT;
	return (void *)-1;
}

int CloseHandle(void *h)
{
	return 1;
}

void *LocalAlloc(int flags, int bytes)
{
	return (flags & 0x40) ? calloc(1, bytes) : malloc(bytes);
}

void *LocalFree(void *p)
{
	free(p);
	return NULL;
}

int FormatMessage(int flags, const char *source, int id, int language, char *buffer, int size,
		  void *args)
{
	return snprintf(buffer, size, "%s", strerror(id));
}

/* The link is up when an entry of the adapter's preferred list names an AP of the last scan
   (same SSID, and same MAC unless the entry's is zero) that accepts a link. */
static int connected(ADAPTER *a)
{
	static const uint8_t zero[6];
	CONFIG_LIST *l = a->pref.pData;
	for (uint32_t i = 0; l && i < l->NumberOfItems; i++)
		for (int j = 0; j < naps; j++) {
			WLAN_CONFIG *p = &l->Config[i], *c = &aps[j];
			if (links[j] && p->Ssid.SsidLength == c->Ssid.SsidLength &&
			    !memcmp(p->Ssid.Ssid, c->Ssid.Ssid, c->Ssid.SsidLength) &&
			    (!memcmp(p->MacAddress, zero, 6) || !memcmp(p->MacAddress, c->MacAddress, 6)))
				return 1;
		}
	return 0;
}

int DeviceIoControl(void *h, int code, void *in, int in_size, void *out, int out_size,
		    int *returned, void *overlapped)
{
	NDISUIO_QUERY_OID *q = in;
	ADAPTER *a;
	if (h != UIO_HANDLE || code != IOCTL_NDISUIO_QUERY_OID_VALUE ||
	    q->Oid != OID_GEN_MEDIA_CONNECT_STATUS) {
		errno = EINVAL;
		return 0;
	}
	if (!(a = find(q->ptcDeviceName))) {
		errno = ENODEV;
		return 0;
	}
	((NDISUIO_QUERY_OID *)out)->Data = connected(a) ? 0 : 1;
	*returned = sizeof *q;
	return 1;
}

/* wzcsapi.dll */

uint32_t WZCEnumInterfaces(void *server, INTFS_KEY_TABLE *table)
{
	uint32_t ret = load();
	if (ret)
		return ret;
	/* One buffer, freed by the caller with LocalFree: the table, then the GUID strings. */
	size_t n = nadapters * sizeof(uint16_t *);
	for (int i = 0; i < nadapters; i++)
		n += (adapters[i].len + 1) * 2;
	uint16_t **keys = nadapters ? calloc(1, n) : NULL;
	uint16_t *text = (uint16_t *)(keys + nadapters);
	for (int i = 0; i < nadapters; i++) {
		keys[i] = memcpy(text, adapters[i].guid, adapters[i].len * 2);
		text += adapters[i].len + 1;
	}
	table->dwNumIntfs = nadapters;
	table->pIntfs = keys;
	return 0;
}

uint32_t WZCRefreshInterface(void *server, uint32_t flags, INTF_ENTRY *e, uint32_t *out)
{
	uint32_t ret = (flags & INTF_LIST_SCAN) ? load() : 0;
	if (ret)
		return ret;
	if (!find(e->wszGuid))
		return fail(ENODEV);
	*out = flags & INTF_LIST_SCAN;
	return 0;
}

uint32_t WZCQueryInterface(void *server, uint32_t flags, INTF_ENTRY *e, uint32_t *out)
{
	ADAPTER *a = find(e->wszGuid);
	if (!a)
		return fail(ENODEV);
	*out = 0;
	if (flags & INTF_BSSIDLIST) {
		size_t n = sizeof(CONFIG_LIST) + naps * sizeof(WLAN_CONFIG);
		CONFIG_LIST *l = calloc(1, n);
		l->NumberOfItems = naps;
		memcpy(l->Config, aps, naps * sizeof(WLAN_CONFIG));
		e->rdBSSIDList.dwDataLen = n;
		e->rdBSSIDList.pData = l;
		*out |= INTF_BSSIDLIST;
	}
	if ((flags & INTF_PREFLIST) && a->pref.pData) {
		e->rdStSSIDList.dwDataLen = a->pref.dwDataLen;
		e->rdStSSIDList.pData = copy(a->pref.pData, a->pref.dwDataLen);
		*out |= INTF_PREFLIST;
	}
	return 0;
}

uint32_t WZCSetInterface(void *server, uint32_t flags, INTF_ENTRY *e, uint32_t *out)
{
	ADAPTER *a = find(e->wszGuid);
	if (!a)
		return fail(ENODEV);
	*out = 0;
	if (flags & INTF_PREFLIST) {
		free(a->pref.pData);
		a->pref.dwDataLen = e->rdStSSIDList.dwDataLen;
		a->pref.pData = copy(e->rdStSSIDList.pData, e->rdStSSIDList.dwDataLen);
		*out = INTF_PREFLIST;
	}
	return 0;
}

uint32_t WZCQueryContext(void *server, uint32_t flags, WZC_CONTEXT *c, uint32_t *out)
{
	*c = context;
	return 0;
}

uint32_t WZCSetContext(void *server, uint32_t flags, WZC_CONTEXT *c, uint32_t *out)
{
	context = *c;
	return 0;
}
