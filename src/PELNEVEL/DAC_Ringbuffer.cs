/*
 * A fixed-capacity circular buffer of struct values that accepts whole blocks. Enqueue copies a
 * block in at the write index _head, wrapping to index 0 at the end, and from the first wrap on
 * places _tail one slot after _head. Writers are serialized by a spin lock on _lock, taken and
 * released with Interlocked.CompareExchange. The parallel array head marks the current head with 5
 * and the tail with -5 after every write.
 */
using System;
using System.Threading;

namespace PELNEVEL
{
	public class Ringbuffer<T> where T : struct
	{
		/// <summary>
		/// 0 means free and 1 means held; acquiring spins on CompareExchange until it swaps 0 for
		/// 1.
		/// </summary>
		private int _lock;
		private volatile UInt32 _splitA;
		private volatile UInt32 _splitB;
		private readonly UInt32 _capacity;
		private volatile UInt32 _head;
		private volatile UInt32 _tail;
		private volatile UInt32 _readpointer;
		private volatile Boolean _overWrite;
		public readonly T[] _buffer;
		public readonly double[] head;
		/// <summary>
		/// True until the first wrap, so it means not yet filled once rather than holding no data.
		/// </summary>
		private Boolean _isEmpty;

		private Ringbuffer()
		{
		}

		public Ringbuffer(UInt32 capacity)
		{
			this._capacity = capacity;
			this._buffer = new T[this._capacity];
			this._head = 0;
			this.head = new double[this._capacity]; // Test
			this._tail = 0;
			this._readpointer = 0;
            this._lock = 0;
			this._isEmpty = true;
			this._overWrite = false;
		}

        public UInt32 Size()
        {
            return this._capacity;
        }

		/// <summary>
		/// Returns the new head. Example with capacity 10 and head 7: three items fill slots 7 to
		/// 9, head reaches 10 and wraps to 0, and tail becomes 1. Five items are instead split into
		/// 3 at slots 7 to 9 and 2 at slots 0 to 1, giving head 2 and tail 3.
		/// </summary>
		public uint Enqueue(T[] items)
        {
			if (items.Length == 0)
            {
				return 0;
            }

			// A block that is too large is refused before the lock is taken, so the lock stays
			// free.
			if (items.Length > this._capacity)
            {
				throw new InvalidOperationException("You are trying to add too many items. The buffer's capacity will be exceeded.");
            }
			do
			{
			} while (Interlocked.CompareExchange(ref this._lock, 1, 0) != 0);

			if (this._capacity - this._head >= (uint)items.Length)
			{
				Array.Copy(items, 0L, this._buffer, this._head, items.Length);
				this._head += (uint)items.Length;

				if (this._head >= this._capacity)
				{
					this._head = 0;
					this._isEmpty = false;
				}

				if (!this._isEmpty)
				{
					this._tail = (this._head + 1) % this._capacity;
				}
			}
			else
			{
				// Split the amount of data to copy into A and B.
				this._splitA = this._capacity - this._head;
				this._splitB = (uint)items.Length - this._splitA;

				// A. Copy data to the buffer, left to right, starting the head.
				System.Array.Copy(items, 0L, this._buffer, this._head, this._splitA);

				// B. Copy data to the buffer, left to right, starting at index 0.
				this._head = 0;
				System.Array.Copy(items, this._splitA, this._buffer, this._head, this._splitB);

				// head indicates the last slot where data has been copied.
				this._head = this._splitB;

				this._isEmpty = false;
				if (!this._isEmpty)
				{
					this._tail = (this._head + 1) % this._capacity;
				}
			}
			// Release expects the lock still at 1; if RingbufferReset cleared it in the meantime,
			// this throws.
			if (Interlocked.CompareExchange(ref this._lock, 0, 1) != 1)
			{
				throw new InvalidOperationException();
			}
            // Test
            System.Array.Clear(this.head, 0, this.head.Length);
			this.head[this._head] = 5;
			this.head[this._tail] = -5;
          
			return this._head;
		}

		private double[] Dequeue()
		{
			double[] retVal = null;
			if (this._isEmpty)
			{
				return retVal;
			}

			do
			{
			} while (Interlocked.CompareExchange(ref this._lock, 1, 0) != 0);

			UInt32 availability = this.DataAvailability();

			retVal = new double[availability];

			// Vergleich Länge der Ausgabe-Array und vorhandene Samples
			UInt32 minBuffer;
			if (retVal.Length <= availability)
				minBuffer = (UInt32)retVal.Length;
			else
				minBuffer = availability;

			// Tail <= Readpointer <= Head
			if ((this._tail <= this._readpointer) && (this._readpointer <= this._head))
			{
				availability = this._head - this._readpointer;

				// Länge der Ausgabe-Array verkleinern
				if (availability > retVal.Length)
					availability = (UInt32)retVal.Length;

				if (minBuffer >= availability)
					System.Array.Copy(this._buffer, this._readpointer, retVal, 0, availability);
			}
			else if ((this._tail <= this._readpointer) && (this._head <= this._readpointer))
			{
				this._splitA = this._capacity - this._readpointer;
				System.Array.Copy(this._buffer, this._readpointer, retVal, 0, this._splitA);

				this._splitB = this._head;
				if (this._splitB > (retVal.Length - this._splitA))
					this._splitB = (uint)retVal.Length - this._splitA;
				System.Array.Copy(this._buffer, 0, retVal, this._splitA, this._splitB);
				this._readpointer = this._splitB;
			}

			if (Interlocked.CompareExchange(ref this._lock, 0, 1) != 1)
			{
				throw new InvalidOperationException();
			}
			return retVal;
		}

		/// <summary>
		/// Returns the buffer to its constructed state: pointers at 0, not yet wrapped, data and
		/// markers zeroed, and the lock forced to 0.
		/// </summary>
		public bool RingbufferReset()
        {
			try
			{
				this._head = 0;
				this._tail = 0;
				this._readpointer = 0;
				this._lock = 0;
				this._isEmpty = true;
				this._overWrite = false;
                Array.Clear(this._buffer, 0, this._buffer.Length);
                Array.Clear(this.head, 0, this.head.Length);
                return true;
			}
            catch
            {
				return false;
            }
        }

		public UInt32 HeadPointer()
        {
			return this._head;
        }
		public UInt32 ReadPointer()
		{
			return this._readpointer;
		}
		public UInt32 TailPointer()
        {
			return this._tail;
        }

		public UInt32 RingBufferSize()
        {
			return this._capacity;
        }

		/// <summary>
		/// Distance from tail to head. Before the first wrap tail is 0, so this equals head. After
		/// the wrap tail is head + 1, so e.g. capacity 10, head 2, tail 3 gives 10 - 3 + 2 = 9,
		/// which is always capacity - 1.
		/// </summary>
		public UInt32 DataAvailability()
        {
			if (this._tail <= this._head)
			{
				return this._head - this._tail;
			}
			return this._capacity - this._tail + this._head;
        }
	}
}
