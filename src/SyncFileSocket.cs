using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ConsoleInterface
{
	public class SyncFileSocket
	{
		private static BufferPoolMgr mBufferPoolMgr = new BufferPoolMgr();
		
		/// <summary>
		/// Wrapping communications with the server.
		/// </summary>
		private Socket mSocket;

		private static UInt32[] mCRCTable;

		/// <summary>
		/// Each socket's send holds one reference on the shared buffer, and only the last
		/// completion returns it to the pool. Send errors are not reported.
		/// </summary>
		private void OnSend( IAsyncResult Result )
		{
			Buffer Bytes = (Buffer)Result.AsyncState;

			SocketError Error;
			mSocket.EndSend( Result, out Error );

			if (Bytes.Release() == 0)
			{
				mBufferPoolMgr.ReturnBuffer( Bytes );
			}
		}

		/// ==========================================================================
		/// CRC Computation
		/// ==========================================================================
		protected static void CalcCRC( Buffer Bytes, int NumBytes, ref UInt32 CRC )
		{
			// CRC-32 with polynomial 0x04C11DB7, shifting left from the most significant bit, with
			// the running value inverted on entry and exit. This lets the value be carried across
			// chunks: the result for all of a file's chunks equals one pass over the whole file.
			CRC = ~CRC;
			for (int i = 0; i < NumBytes; i++)
			{
				CRC = (CRC << 8) ^ mCRCTable[ (CRC >> 24) ^ Bytes[i] ];
			}
			CRC = ~CRC;
		}

		/// <summary>
		/// Builds the 256-entry lookup table by running each byte value, placed in the top 8 bits,
		/// through eight shift-and-xor steps.
		/// </summary>
		protected static void InitializeCRCTable()
		{
			UInt32 nPolynomial = 0x04c11db7;

			mCRCTable = new UInt32[ 256 ];
			for (UInt32 i = 0; i < 256; i++)
			{
				UInt32 nBits = i << 24;
				for (UInt32 j = 8; j > 0; j--)
				{
					nBits = ( ( nBits & 0x80000000 ) != 0 ) ? ( nBits << 1 ) ^ nPolynomial : nBits << 1;
				}
				mCRCTable[ i ] = nBits;
			}
		}

		/// <summary>
		/// Any previous socket is closed and dropped first, so one instance holds at most one
		/// connection. Devices are expected on fixed TCP port 21408.
		/// </summary>
		public bool Connect( string Host, TOCSettings BuildSettings )
		{
			if (Host == null)
			{
				throw new ArgumentNullException("Host");
			}

			bool bSuccess = true;
			try
			{
				if( mSocket != null )
				{
					if( mSocket.Connected )
					{
						mSocket.Close();
					}
					mSocket.Dispose();
					mSocket = null;
				}

				mSocket = new Socket(	AddressFamily.InterNetwork, 
										SocketType.Stream, 
										ProtocolType.Tcp );

				mSocket.Connect( Host, 21408 );
			}
			catch ( Exception Ex )
			{
				BuildSettings.WriteLine( Color.Red, Ex.ToString() );
				bSuccess = false;
			}

			return bSuccess;
		}

		/// <summary>
		/// Synchronously send the specified byte array over the network.
		/// </summary>
		public bool SendBytes( Byte[] Bytes )
		{
			bool bSuccess = false;
			if( mSocket != null && mSocket.Connected == true )
			{
				// A short synchronous send counts as failure; the caller is not told how many
				// bytes went out. Waiting on an async send keeps it in order behind the pending
				// SendBytesAsync calls, which a plain Send can overtake under Mono. A dropped
				// connection counts as failure too.
				try
				{
					if( mSocket.EndSend( mSocket.BeginSend( Bytes, 0, Bytes.Length, SocketFlags.None, null, null ) ) == Bytes.Length )
					{
						bSuccess = true;
					}
				}
				catch( SocketException )
				{
				}
			}
			return bSuccess;
		}

		/// <summary>
		/// Asynchronously send the specified byte array over the network.
		/// </summary>
		public bool SendBytesAsync( Buffer Bytes, Int32 NumBytes )
		{
			bool bSuccess = false;
			if( mSocket != null && mSocket.Connected == true )
			{
				// The buffer is not copied, so it must stay unmodified until OnSend releases it.
				try
				{
					mSocket.BeginSend( Bytes.Array, Bytes.Offset, NumBytes, SocketFlags.None, new AsyncCallback(OnSend), Bytes );
					bSuccess = true;
				}
				catch( SocketException )
				{
				}
			}
			return bSuccess;
		}

		/// <summary>
		/// Sends an Int32 to the connected host.
		/// </summary>
		public bool SendInt32( Int32 Value )
		{
			// BitConverter uses the machine's byte order, which is little-endian on Windows, so
			// the receiver must read four bytes in that order.
			return SendBytes( BitConverter.GetBytes(Value) );
		}

		/// <summary>
		/// Sends a UInt32 to the connected host.
		/// </summary>
		public bool SendUInt32( UInt32 Value )
		{
			return SendBytes( BitConverter.GetBytes(Value) );
		}

		/// <summary>
		/// Sends a UTF-8 string to the connected host. Prefixes the string with an Int32 containing the number of bytes in the string.
		/// </summary>
		public bool SendString( string Value )
		{
			if( Value == null )
			{
				throw new ArgumentNullException("Value");
			}

			Byte[] StrBytes = Encoding.UTF8.GetBytes(Value);
			if( !SendInt32( StrBytes.Length ) )
			{
				return false;
			}

			return SendBytes( StrBytes );
		}

		// receive!
		public bool ReceiveBytes( Byte[] Bytes, Int32 NumBytes )
		{
			if( mSocket == null || mSocket.Connected == false )
			{
				return false;
			}

			int TotalBytesRvcd = 0;
			// Loops because Receive may return fewer bytes than asked. Zero bytes means the peer
			// closed the connection.
			while( TotalBytesRvcd < NumBytes )
			{
				int BytesRvcd = mSocket.Receive( Bytes, TotalBytesRvcd, NumBytes - TotalBytesRvcd, SocketFlags.None );
				TotalBytesRvcd += BytesRvcd;
				if (BytesRvcd == 0 || !mSocket.Connected)
				{
					return false;
				}
			}
			return true;
		}

		public bool ReceiveInt32( ref Int32 OutValue )
		{
			Byte[] Temp = new Byte[4];
			Boolean bReceived = ReceiveBytes( Temp, Temp.Length );
			if( bReceived )
			{
				OutValue = BitConverter.ToInt32( Temp, 0 );
			}
			return bReceived;
		}

		public bool ReceiveString( ref string OutValue )
		{
			int StrLength		= 0;
			Boolean bReceived	= false;

			OutValue = String.Empty;
			// A negative length is treated as failure. The chunk buffer is capped at 4096 bytes,
			// so a 10000-byte string arrives in reads of 4096, 4096 and 1808.
			if( ReceiveInt32( ref StrLength ) && StrLength >= 0 )
			{
				using( MemoryStream StrRec = new MemoryStream() )
				{
					Byte[] Chunk	= new Byte[Math.Min( StrLength, 4096 )];
					int BytesLeft	= StrLength;
					bReceived		= ReceiveBytes( Chunk, 0 );
					while( bReceived && BytesLeft > 0 )
					{
						int ChunkSize = Math.Min( BytesLeft, Chunk.Length );
						bReceived = ReceiveBytes( Chunk, ChunkSize );
						StrRec.Write( Chunk, 0, ChunkSize );
						BytesLeft -= ChunkSize;
					}
					if( bReceived )
					{
						OutValue = Encoding.UTF8.GetString( StrRec.GetBuffer(), 0, (int)StrRec.Length );
					}
				}
			}
			return bReceived;
		}

		/// <summary>
		/// Send each file to games client and whichever optional clients were specified.
		/// </summary>
		public static void SyncFiles( List<TOCInfo> TOC, SyncFileSocket[] Connections )
		{
			if( Connections.Length == 0 )
			{
				return;
			}

			// The table is rebuilt on every call and shared by all instances, so running two syncs
			// at the same time rebuilds it while the other is in use.
			InitializeCRCTable();

			Buffer Bytes	= null;
			int NumBytes	= 0;
			foreach( TOCInfo TOCEntry in TOC )
			{
				FileStream Reader = null;
				try
				{
					Reader				= new FileStream( TOCEntry.FileName, FileMode.Open, FileAccess.Read );
					// Files of 2 GB or more overflow this int cast.
					int BytesLeft		= (int) Reader.Length;
					uint CRC			= 0;

					// tell the console to start a new file
					foreach( SyncFileSocket s in Connections )
					{
						s.SendString( "FILE" );
						s.SendString( TOCEntry.FileName );
						// Every file is framed as "FILE", its name and its byte length, then the
						// raw data, then a four-byte CRC. Failed sends are ignored, so a dropped
						// connection does not stop the other targets.
						s.SendInt32( BytesLeft );
					}

					while( BytesLeft > 0 )
					{
						Bytes = mBufferPoolMgr.GetBuffer();

						NumBytes = Reader.Read( Bytes.Array, Bytes.Offset, Bytes.Count );
						if( NumBytes == 0 )
						{
							break;
						}
						BytesLeft -= NumBytes;
						CalcCRC( Bytes, NumBytes, ref CRC );

						// One reference is added per connection before any async send starts, so
						// no send's completion can return the buffer while another send is pending.
						// A send that does not start drops its reference here.
						foreach( SyncFileSocket s in Connections )
						{
							Bytes.AddRef();
						}
						foreach( SyncFileSocket s in Connections )
						{
							if( s.SendBytesAsync( Bytes, NumBytes ) == false && Bytes.Release() == 0 )
							{
								mBufferPoolMgr.ReturnBuffer( Bytes );
							}
						}
					}

					// last message contains the CRC so the console can compare after it has received all the bytes of this file
					foreach( SyncFileSocket s in Connections )
					{
						s.SendUInt32( CRC );
					}
				}
				catch( Exception )
				{
					// A file that cannot be opened or read is skipped with no message. If the
					// failure comes after the header was sent, that file gets no CRC.
					continue;
				}
				finally
				{
					if( Reader != null )
					{
						Reader.Close();
					}
				}
			}
		}
	}
}
