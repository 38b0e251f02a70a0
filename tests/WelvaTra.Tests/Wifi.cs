using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvaTra.Tests
{
	/// <summary>
	/// The input file of the Windows CE stand-in (stubs/wince.c): one adapter and the given APs.
	/// Fields: MAC SSID RSSI PRIVACY INFRA AUTH CHANNEL LINK.
	/// </summary>
	static class Wifi
	{
		public const string Guid = "{5A3C1E2B-7F40-4C11-9D0E-1B2C3D4E5F60}";
		public const string Cafe = "ap 00:1A:2B:3C:4D:01 Cafe -50 1 1 0 6 1";
		public const string Closed = "ap 00:1A:2B:3C:4D:02 Closed -70 1 1 0 11 0";
		public const string Secure = "ap 00:1A:2B:3C:4D:03 Secure -40 0 1 0 1 1";
		public const string Peer = "ap 00:1A:2B:3C:4D:04 Peer -45 1 0 0 14 1";
		public const string Shared = "ap 00:1A:2B:3C:4D:05 Shared -42 1 1 1 36 1";
		public static readonly string File = Path.Combine(Path.GetTempPath(), "welvatra-tests.txt");

		public static void Write(params string[] aps)
		{
			System.IO.File.WriteAllLines(File, new[] { "adapter " + Guid }.Concat(aps));
			Environment.SetEnvironmentVariable("WELVATRA_WIFI", File);
		}
	}
}
