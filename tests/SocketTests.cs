/*
 * TCP listeners on loopback addresses stand in for the hosts TargetSync sends to and read the
 * stream it writes. Read, ReadInt32 and ReadString decode its framing of Int32 length prefixes and
 * UTF-8 text, and CRC recomputes the checksum sent after each file. One test syncs to two
 * listening hosts plus one that drops its connection, one checks the failure report when nothing
 * listens, and one sends values through an echo peer to round-trip SyncFileSocket's own encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class SocketTests
	{
		static byte[] Read(Stream Peer, int Count)
		{
			byte[] Bytes = new byte[Count];
			for (int Offset = 0; Offset < Count; )
			{
				int Received = Peer.Read(Bytes, Offset, Count - Offset);
				// A return of 0 means the peer closed, so asserting here fails the read instead of
				// looping forever.
				Assert.True(Received > 0);
				Offset += Received;
			}
			return Bytes;
		}

		static int ReadInt32(Stream Peer)
		{
			// BitConverter uses this machine's byte order, the same one the sender uses when it
			// writes on this machine.
			return BitConverter.ToInt32(Read(Peer, 4), 0);
		}

		static string ReadString(Stream Peer)
		{
			return Encoding.UTF8.GetString(Read(Peer, ReadInt32(Peer)));
		}

		/// <summary>
		/// CRC-32, polynomial 0x04C11DB7, most significant bit first, inverted on entry and exit.
		/// </summary>
		static uint CRC(byte[] Bytes)
		{
			// For an empty array nothing is shifted and the result is ~0xFFFFFFFF, that is 0.
			uint Value = 0xFFFFFFFF;
			foreach (byte Byte in Bytes)
			{
				Value ^= (uint)Byte << 24;
				for (int Bit = 0; Bit < 8; Bit++)
				{
					Value = (Value & 0x80000000) != 0 ? (Value << 1) ^ 0x04C11DB7 : Value << 1;
				}
			}
			return ~Value;
		}

		static TOCSettings Settings(StringBuilder Output)
		{
			TOCSettings BuildSettings = TestTree.Settings(Output);
			BuildSettings.Languages = new[] { "INT" };
			BuildSettings.TargetsToSync.Add("127.0.0.1");
			return BuildSettings;
		}

		/// <summary>
		/// Reads what TargetSync sends one host, up to its TOC, checking each file's bytes and CRC.
		/// The connection closes on a failed check, so the sender stops waiting on this host.
		/// </summary>
		static List<string> ReadFiles(TcpListener Listener)
		{
			using (TcpClient Client = Listener.AcceptTcpClient())
			{
				Client.ReceiveTimeout = 30000;
				Stream Peer = Client.GetStream();
				List<string> Names = new List<string>();
				// Each file arrives as the string FILE, its name, its length-prefixed bytes and
				// its CRC; the loop stops after the TOC file, which is expected to come last.
				while (Names.Count == 0 || Names.Last().EndsWith("PCTOC.txt") == false)
				{
					Assert.Equal("FILE", ReadString(Peer));
					Names.Add(ReadString(Peer));
					byte[] Bytes = Read(Peer, ReadInt32(Peer));
					// Names are relative, like ..\ExampleGame\Content\a.txt, and resolve against
					// the Binaries working folder that TestTree sets.
					Assert.Equal(File.ReadAllBytes(Names.Last()), Bytes);
					Assert.Equal(CRC(Bytes), (uint)ReadInt32(Peer));
				}
				return Names;
			}
		}

		[Fact]
		public async Task TargetSyncSendsEachFileWithItsCRC()
		{
			Platform PC = TestTree.PC();
			TOCSettings BuildSettings = Settings(new StringBuilder());
			BuildSettings.TargetsToSync.Add("127.0.0.2");
			Random Random = new Random();
			// Eight random files of 300000 bytes each make the transfer long enough that a slip in
			// sending large data shows up as a byte or CRC mismatch.
			string[] Large = Enumerable.Range(0, 8).Select(Index => Path.Combine(TestTree.Game, "Content", "Large" + Index + ".txt")).ToArray();
			foreach (string Name in Large)
			{
				byte[] Bytes = new byte[300000];
				Random.NextBytes(Bytes);
				File.WriteAllBytes(Name, Bytes);
			}
			List<TcpListener> Listeners = new List<TcpListener>();
			try
			{
				List<Task<List<string>>> Readers = new List<Task<List<string>>>();
				foreach (string Host in BuildSettings.TargetsToSync)
				{
					TcpListener Listener = new TcpListener(IPAddress.Parse(Host), 21408);
					Listeners.Add(Listener);
					Listener.Start();
					// Readers start before TargetSync because that call is synchronous and
					// connects to each host while it runs.
					Readers.Add(Task.Run(() => ReadFiles(Listener)));
				}

				// A host that drops its connection at once must not cost the others a file.
				TcpListener Dropping = new TcpListener(IPAddress.Parse("127.0.0.3"), 21408);
				Listeners.Add(Dropping);
				Dropping.Start();
				// This host is added after the reader loop, so no reader is started for it; its
				// task accepts the connection and closes the socket at once.
				BuildSettings.TargetsToSync.Add("127.0.0.3");
				Task Drop = Task.Run(() => Dropping.AcceptTcpClient().Client.Close(0));

				Assert.True(PC.TargetSync(BuildSettings));
				await Drop;

				List<string>[] Received = await Task.WhenAll(Readers);
				foreach (List<string> Names in Received)
				{
					Assert.Contains(@"..\ExampleGame\Content\a.txt", Names);
					Assert.Contains(@"..\ExampleGame\Content\Large7.txt", Names);
				}
				// Opening the first received file for writing succeeds only if no handle still
				// open on it denies write sharing.
				File.Open(Received[0][0], FileMode.Open, FileAccess.Write).Close();
			}
			finally
			{
				// Stopping and deleting in finally means a failed assert leaves no listener on the
				// port and no large files in the Content folder that other tests scan.
				Listeners.ForEach(Listener => Listener.Stop());
				Array.ForEach(Large, File.Delete);
			}
		}

		[Fact]
		public void TargetSyncFailsWhenAHostRefuses()
		{
			StringBuilder Output = new StringBuilder();
			Assert.False(TestTree.PC().TargetSync(Settings(Output)));
			Assert.Contains("SocketException", Output.ToString());
		}

		[Fact]
		public void ValuesGoThroughAPeerAndBack()
		{
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 21408);
			Listener.Start();
			try
			{
				SyncFileSocket Socket = new SyncFileSocket();
				Assert.True(Socket.Connect("127.0.0.1", TestTree.Settings(new StringBuilder())));
				NetworkStream Echo = Listener.AcceptTcpClient().GetStream();
				// Copying the stream onto itself echoes every byte back; IsBackground keeps this
				// thread from holding the process open.
				new Thread(() => Echo.CopyTo(Echo)) { IsBackground = true }.Start();

				int Number = 0;
				Assert.True(Socket.SendInt32(-21408));
				Assert.True(Socket.ReceiveInt32(ref Number));
				Assert.Equal(-21408, Number);

				string Text = null;
				// Each of the 5000 characters takes two bytes in UTF-8, so the round trip covers
				// multi-byte text and a payload of 10000 bytes.
				string Long = new string('\u00e9', 5000);
				Assert.True(Socket.SendString(Long));
				Assert.True(Socket.ReceiveString(ref Text));
				Assert.Equal(Long, Text);

				// The empty string checks the zero-length case in both directions.
				Assert.True(Socket.SendString(""));
				Assert.True(Socket.ReceiveString(ref Text));
				Assert.Equal("", Text);
			}
			finally
			{
				Listener.Stop();
			}
		}
	}
}
