using System;
using System.Collections.Generic;
using System.Threading;

namespace ConsoleInterface
{
	/// <summary>
	/// A pooled byte buffer. Each pending send holds a reference, and the sender that drops the
	/// last one hands the buffer back to its pool.
	/// </summary>
	public class Buffer
	{
		private Byte[]	mArray;
		private int		mRefCount;

		public Byte[] Array
		{
			get
			{
				return mArray;
			}
		}

		public int Offset
		{
			get
			{
				return 0;
			}
		}

		public int Count
		{
			get
			{
				return mArray.Length;
			}
		}

		public Byte this[int Index]
		{
			get
			{
				return mArray[Index];
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public Buffer( int Size )
		{
			mArray = new Byte[Size];
		}

		public void AddRef()
		{
			Interlocked.Increment( ref mRefCount );
		}

		/// <summary>
		/// Returns the number of references left.
		/// </summary>
		public int Release()
		{
			return Interlocked.Decrement( ref mRefCount );
		}
	}

	/// <summary>
	/// Hands out free buffers, making new ones when none is free; safe across threads.
	/// </summary>
	public class BufferPoolMgr
	{
		private const int BUFFER_SIZE = 64 * 1024;

		private Stack<Buffer> mFreeBuffers = new Stack<Buffer>();

		public Buffer GetBuffer()
		{
			lock( mFreeBuffers )
			{
				if( mFreeBuffers.Count > 0 )
				{
					return mFreeBuffers.Pop();
				}
			}
			return new Buffer( BUFFER_SIZE );
		}

		public void ReturnBuffer( Buffer Bytes )
		{
			lock( mFreeBuffers )
			{
				mFreeBuffers.Push( Bytes );
			}
		}
	}
}
