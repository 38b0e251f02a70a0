/*
 * Runs Form1 end to end against the AP file. Start creates the form on a thread of its own and
 * waits until the field is set. Every later read or click then goes through form.Invoke, so
 * controls are touched only on that thread. Tests poll the form's lists with WaitFor while it
 * scans and connects, and rewrite or delete the file mid-run to steer what it finds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using WZCNet;
using Xunit;

namespace WelvaTra.Tests
{
	public class ProgramTests : IDisposable
	{
		private Form1 form;
		private Thread ui;

		/// <summary>
		/// Creates Form1 as Main does, and runs it on a UI thread of its own.
		/// </summary>
		private void Start(params string[] aps)
		{
			Wifi.Write(aps);
			ManualResetEvent created = new ManualResetEvent(false);
			// Set comes before Application.Run because Run blocks until the form closes. Without
			// it the test thread could read a null form.
			ui = new Thread(() => { form = new Form1(); created.Set(); Application.Run(form); });
			ui.Start();
			created.WaitOne();
		}

		// Form1's controls in the order it adds them: info box, debug list, Internet Available, Seen.
		private string Info => (string)form.Invoke(new Func<string>(() => form.Controls[0].Text));
		private string[] Debug => Items(1);
		private string[] Internet => Items(2);
		private string[] Seen => Items(3);

		/// <summary>
		/// Copies the item texts on the UI thread, so the caller holds a snapshot that later
		/// updates leave alone.
		/// </summary>
		private string[] Items(int index)
		{
			return (string[])form.Invoke(new Func<string[]>(() =>
				((ListBox)form.Controls[index]).Items.Cast<object>().Select(o => o.ToString()).ToArray()));
		}

		/// <summary>
		/// Looks only in the first top-level menu. First throws if no item has that text.
		/// </summary>
		private void Click(string text)
		{
			form.Invoke(new Action(() =>
				form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().First(m => m.Text == text).PerformClick()));
		}

		/// <summary>
		/// Polls every 200 ms and fails the test after 60 seconds.
		/// </summary>
		private static void WaitFor(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(200);
			}
		}

		public void Dispose()
		{
			// Skips the click when the form has already closed, as after the first test's own
			// Exit.
			if (ui.IsAlive)
				Click("Exit");
			ui.Join();
		}

		[Fact]
		public void ListsOpenApsConnectsReadsTheIpChecksTheInternetAndExits()
		{
			Start(Wifi.Secure, Wifi.Peer, Wifi.Shared, Wifi.Cafe);
			WaitFor(() => Internet.Contains("Cafe"));

			string ip = Dns.GetHostByName(Dns.GetHostName()).AddressList[0].ToString();
			Assert.Equal(Wifi.Guid, WZCManager.CurrentDevice.Name);
			Assert.Equal(new[] { "Cafe" }, Seen);
			Assert.StartsWith("IP Address: " + ip + "\r\n", Info);
			string[] debug = Debug;
			Assert.Contains("Found 4 APs", debug);
			Assert.Contains("Connected to Cafe", debug);
			Assert.Contains("Have IP " + ip + " trying web", debug);
			Assert.Contains("OK", debug);

			Click("Exit");
			Assert.True(ui.Join(30000));
			// Init succeeds only because Exit closed the drivers. Close leaves them closed for the
			// next test.
			WZCManager.Init(); // Exit closed the drivers
			WZCManager.Close();
		}

		[Fact]
		public void GivesUpAnApThatRefusesALinkAndRetriesItOnAStrongerSignal()
		{
			Start(Wifi.Closed);
			// Closed has LINK 0, so it is tried once, never connected, and then counted as neither
			// new nor stronger. Single shows it is not retried at the same signal.
			WaitFor(() => Debug.Contains("0 are new or stronger signal(no IP previously)"));
			Assert.Single(Debug, "Trying Closed -70");
			Assert.DoesNotContain("Connected to Closed", Debug);
			Assert.Empty(Internet);

			// Raising RSSI from -70 to -40 makes the AP a stronger signal, so the form tries it
			// again.
			Wifi.Write(Wifi.Closed.Replace("-70", "-40"));
			WaitFor(() => Debug.Contains("Trying Closed -40"));
			Assert.Equal(new[] { "Closed" }, Seen);
		}

		[Fact]
		public void LogsWzcBusyWhenAPassFailsAndGoesOn()
		{
			Start(Wifi.Secure);
			WaitFor(() => Debug.Contains("Found 1 APs"));
			// With the file gone the next pass fails and logs the wait. Writing Cafe afterwards
			// shows the loop kept running.
			File.Delete(Wifi.File);
			WaitFor(() => Debug.Contains("Waiting on WZC to be free"));
			Wifi.Write(Wifi.Cafe);
			WaitFor(() => Seen.Contains("Cafe"));
		}

		[Fact]
		public void ClearMenusEmptyTheirListsSoTheApsAreTriedAgain()
		{
			Start(Wifi.Cafe);
			WaitFor(() => Internet.Contains("Cafe"));
			// Clearing Seen makes Cafe eligible again, so it is tried a second time and listed
			// twice under Internet.
			Click("Clear Seen List");
			Assert.Empty(Seen);
			WaitFor(() => Internet.Count(s => s == "Cafe") == 2);
			Assert.Equal(new[] { "Cafe" }, Seen);
			Assert.Equal(2, Debug.Count(l => l == "Trying Cafe -50"));

			Click("Clear Internet Available List");
			Assert.Empty(Internet);
			Assert.Equal(new[] { "Cafe" }, Seen);

			Click("Clear all and restart");
			Assert.Empty(Internet);
			Assert.Empty(Seen);
			WaitFor(() => Debug.Count(l => l == "Trying Cafe -50") == 3);
		}
	}
}
