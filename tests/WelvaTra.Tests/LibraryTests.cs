/*
 * Tests for the WZCNet classes, run against the AP file that Wifi.Write builds and names in
 * WELVATRA_WIFI. For each test, the constructor writes a file with five APs, initialises the
 * manager and keeps the first device. Dispose then closes the manager, so each test must end with
 * the manager open. Tests that delete or rewrite the file change what later calls in the same test
 * see.
 */
using System;
using System.IO;
using System.Linq;
using WZCNet;
using Xunit;

namespace WelvaTra.Tests
{
	public class LibraryTests : IDisposable
	{
		/// <summary>
		/// First adapter the manager reported after Init.
		/// </summary>
		private WZCDevice device;

		public LibraryTests()
		{
			// The file must exist and be named before Init, or Init throws an IOException, as the
			// adapter test shows.
			Wifi.Write(Wifi.Cafe, Wifi.Closed, Wifi.Secure, Wifi.Peer, Wifi.Shared);
			WZCManager.Init();
			device = WZCManager.GetDevices()[0];
		}

		public void Dispose()
		{
			WZCManager.Close();
		}

		[Fact]
		public void ListsTheAdaptersAndOpensAgainAfterClose()
		{
			File.AppendAllText(Wifi.File, "adapter {SECOND}\n");
			// Devices come back in file order: the constructor's Guid line first, then the
			// appended {SECOND}.
			Assert.Equal(new[] { Wifi.Guid, "{SECOND}" }, WZCManager.GetDevices().Select(d => d.Name));
			Assert.Equal(2, WZCManager.Devices.Length);
			Assert.Throws<IOException>(() => WZCManager.Init());
			WZCManager.Close();
			File.Delete(Wifi.File); // no Wi-Fi card: the drivers cannot be opened
			Assert.Contains("No such file", Assert.Throws<IOException>(() => WZCManager.Init()).Message);
			// Recreate the file and initialise again so that Dispose has an open manager to close.
			Wifi.Write();
			WZCManager.Init();
		}

		[Fact]
		public void ScansTheApsAndKeepsTheListUntilTheNextScan()
		{
			AccessPoint[] aps = device.ScanAvailableAPs();
			// Scan results keep the file order. ToString gives privacy, mode, SSID, MAC, RSSI and
			// channel. For example, Secure's PRIVACY field 0 shows as WEP, Cafe's 1 as None, and
			// Peer's INFRA 0 as AdHoc.
			Assert.Equal(new[] { "Cafe", "Closed", "Secure", "Peer", "Shared" }, aps.Select(a => a.SSID));
			Assert.Equal("None,Infrastructure,Cafe,00:1A:2B:3C:4D:01,-50,6", aps[0].ToString());
			Assert.Equal("WEP,Infrastructure,Secure,00:1A:2B:3C:4D:03,-40,1", aps[2].ToString());
			Assert.Equal("None,AdHoc,Peer,00:1A:2B:3C:4D:04,-45,14", aps[3].ToString());
			Assert.Equal(36, aps[4].Channel);
			Assert.Equal(NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeShared, aps[4].AuthenticationMode);
			Assert.True(aps[0].MAC.Equals(device.AccessPoints[0].MAC));
			Assert.False(aps[0].MAC.Equals(aps[1].MAC));

			// With the APs removed from the file, GetAPList still returns the five from the last
			// scan. A new scan comes back empty and also empties AccessPoints.
			Wifi.Write();
			Assert.Equal(5, device.GetAPList().Length);
			Assert.Empty(device.ScanAvailableAPs());
			Assert.Empty(device.AccessPoints);
		}

		[Fact]
		public void SetsThePreferredListFromAScanOrFromAnApMadeForSetOperations()
		{
			AccessPoint cafe = device.ScanAvailableAPs()[0];
			device.SetPrefferedList(new[] { cafe });
			AccessPoint pref = device.GetPrefferedList().Single();
			Assert.Equal("Cafe", pref.SSID);
			Assert.True(cafe.MAC.Equals(pref.MAC));

			// An AP built for set operations has an all-zero MAC, RSSI 0 and channel 0. Its shared
			// authentication shows as WEP and IBSS as AdHoc.
			device.SetPrefferedList(new[] { new AccessPoint(NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS,
				"Hotel", 0, NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeShared) });
			pref = device.GetPrefferedList().Single();
			Assert.Equal("WEP,AdHoc,Hotel,00:00:00:00:00:00,0,0", pref.ToString());
			Assert.Equal(NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeShared, pref.AuthenticationMode);
		}

		[Fact]
		public void IsConnectedOnlyToAPreferredApThatAcceptsALink()
		{
			AccessPoint[] aps = device.ScanAvailableAPs();
			WZCManager.CurrentDevice = device;
			// CONNECTED follows the LINK field of the preferred AP: Cafe has 1, Closed has 0.
			device.SetPrefferedList(new[] { aps[0] });
			Assert.True(WZCManager.CONNECTED);
			device.SetPrefferedList(new[] { aps[1] });
			Assert.False(WZCManager.CONNECTED);
			WZCManager.CurrentDevice = new WZCDevice("", "");
			Assert.Contains("No such device", Assert.Throws<IOException>(() => WZCManager.CONNECTED).Message);
		}

		[Fact]
		public void TimersRoundTripAndRevertToTheDefaults()
		{
			WZCManager.RescanTimeout = 1;
			WZCManager.RetryValidConfigTimeout = 2;
			WZCManager.TimeoutToExpectMediaConnect = 3;
			WZCManager.TimeoutRecoverFromInvalidConfig = 4;
			WZCManager.TimeoutToDelaySsrProcessing = 5;
			// QueryContext prints the five timers in the order set, separated by spaces.
			Assert.Equal("1 2 3 4 5", WZCManager.QueryContext().ToString());

			WZCManager.RevertToDefaultContext();
			Assert.Equal(new uint[] { 3000, 0x70000000, 2000, 60000, 5000 }, new[] {
				WZCManager.RescanTimeout, WZCManager.RetryValidConfigTimeout, WZCManager.TimeoutToExpectMediaConnect,
				WZCManager.TimeoutRecoverFromInvalidConfig, WZCManager.TimeoutToDelaySsrProcessing });
		}

		[Fact]
		public void ServiceFailuresBecomeIOExceptionsWithTheErrorText()
		{
			// With the file gone the scan fails with the system error text. A device name not in
			// the file gives "No such device".
			File.Delete(Wifi.File);
			Assert.Contains("No such file", Assert.Throws<IOException>(() => device.ScanAvailableAPs()).Message);
			Assert.Contains("No such device", Assert.Throws<IOException>(() => new WZCDevice("{OTHER}", "").GetAPList()).Message);
		}
	}
}
