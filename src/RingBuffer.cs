using System;
using System.Collections;
using System.Diagnostics;
	
    /// <summary>
    /// A fixed-capacity circular queue: read and write positions wrap to 0 at the capacity, and
    /// mNumElements tells full from empty when the two positions are equal.
    /// </summary>
    public class RingBuffer<ObjectType>
	{
		public RingBuffer(int capacity, string lName)
		{
			mName = lName;
			mQueue    = new ObjectType[capacity];
			mReadPos  = 0;
			mWritePos = 0;

			mCapacity = capacity;
		}
		
		/// <summary>
		/// Old array entries are kept but are no longer reachable, since only mNumElements slots
		/// from mReadPos are ever read.
		/// </summary>
		public void Reset()
		{
			mReadPos  = 0;
			mWritePos = 0;
			
			mNumElements = 0;
		}
		
		public int Count
		{
			get { return mNumElements; }
		}
	
	
	
		public bool Contains(ObjectType existingObject)
		{	
			for (int i = 0; i < mNumElements; i++)
			{			
				int tempIndex = mReadPos + i;
				if (tempIndex >= mCapacity)
					tempIndex -= mCapacity;
					
				// Calls Equals on each stored item, so a null stored item of a reference type will
				// throw here.
				if (mQueue[tempIndex].Equals(existingObject))
					return true;
			}

			return false;
		}
		
		
	
		// Return true if the queue had room for our new object
		// Return false if it did not have the space
		public bool EnqueueAndIgnoreOverFlow(ObjectType newObject)
		{
			if (mNumElements >= mCapacity)
			{
				return false;
			}
		
			mQueue[mWritePos] = newObject;
			
			mWritePos++;
			mNumElements++;
			
			if (mWritePos >= mCapacity)
				mWritePos = 0;
				
			
			return true;
		}
		
		// This function drops the new object when the buffer is full
		public void Enqueue(ObjectType newObject)
		{
			// When full, the new object is dropped; it only throws when a debugger is attached,
			// and otherwise fails silently.
			if (mNumElements >= mCapacity)
			{
				// We should never get here unless we have a bug....
				// unity can't break into Asserts as such we
				// throw an exception when the queue overflows
				if (Debugger.IsAttached) 
					throw new AssertException("Queue [" + mName + "] has exceeded its maximum size");
			}
			else
			{
				mQueue[mWritePos] = newObject;
				
				mWritePos++;
				mNumElements++;
				
				if (mWritePos >= mCapacity)
					mWritePos = 0;
			}
		}
		
		public ObjectType Dequeue()
		{			
			if (mNumElements == 0)
			{
				throw new AssertException ( "Trying to dequeue from an empty buffer");
			}
			
			ObjectType ret = mQueue[mReadPos];
			
			mReadPos++;
			if (mReadPos >= mCapacity)
				mReadPos = 0;
				
			mNumElements--;
			
			
			return ret;
		}
	
		
		
		/// <summary>
		/// Offset is relative to the head; only one element is checked for, so an offset of Count
		/// or more returns a slot outside the queue's contents.
		/// </summary>
		public ObjectType Peek(int offset)
		{	
			if (mNumElements == 0)
			{
				throw new AssertException ( "Trying to peek from an empty buffer");
			}
			
			int tempReadPos;
			
			tempReadPos = mReadPos + offset;
			
			while (tempReadPos >= mCapacity)
				tempReadPos -= mCapacity;
				
			ObjectType ret;
			
			ret = mQueue[tempReadPos];
					
										
			return ret;
		}
		
		public void Dump(int lnCount)
		{
			if ( mNumElements < lnCount )
			{
				throw new AssertException("Cannot dump " + lnCount + " items, only " + mNumElements + " in queue.");
			}
				
			// A single subtraction is enough because lnCount is at most mNumElements, which never
			// exceeds the capacity.
			mReadPos += lnCount;
			if (mReadPos >= mCapacity)
				mReadPos -= mCapacity;
				
			mNumElements -= lnCount;
			
		}
		
	public void DumpAll ()
	{
		mNumElements = 0;
		// Matching the read position to the write position empties the queue without touching the
		// array.
		mReadPos = mWritePos;
	}
		
		public bool IsFull ()
		{
				return mNumElements == mCapacity;
		}
		

		private ObjectType [] mQueue;
		
		// Points to the Dequeue position
		private int mReadPos;
		
		// Points to the Enqueue position
		private int mWritePos;


		public int mNumElements;
		
		private int mCapacity;

		public string mName;
	}
