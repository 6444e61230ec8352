/*
 * Wraps a Queue<T> so several threads can share it, with every change made under one private
 * Monitor lock. Enqueue, Dequeue and Contains wait for the lock. The Try methods return false
 * straight away if another thread holds it, so false means either "empty" or "busy" and the caller
 * cannot tell which. Count and IsEmpty read the queue without locking, so their result can already
 * be out of date when used.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class ConcurrentQueue<T>
{

    public ConcurrentQueue()
    {
        this.mQueue = new Queue<T>();
        this.mLock = new object();

    }

    public int Count
    {
        get { return this.mQueue.Count; }
    }

    public bool IsEmpty
    {
        get { return (this.mQueue.Count == 0); }
    }

    public void Enqueue(T obj)
    {
        Monitor.Enter(this.mLock);
        try
        {
            this.mQueue.Enqueue(obj);
        }
        finally
        {
            Monitor.Exit(this.mLock);
        }
    }

    /// <summary>
    /// Queue&lt;T&gt;.Dequeue throws InvalidOperationException on an empty queue; the finally block
    /// releases the lock before the exception leaves.
    /// </summary>
    public T Dequeue()
    {

        Monitor.Enter(this.mLock);
        try
        {
            return this.mQueue.Dequeue();
        }
        finally
        {
            Monitor.Exit(this.mLock);
        }
    }

    public bool TryDequeue(out T obj)
    {

        // A cheap unlocked check that avoids contending for the lock when nothing is queued.
        if (this.mQueue.Count == 0)
        {
            obj = default(T);
            return false;
        }

        if (!Monitor.TryEnter(this.mLock))
        {
            //  failed to get a lock, so we can't dequeue
            //  right now.
            obj = default(T);
            return false;
        }

        //got lock, dequeue
        try
        {
            // Checked again under the lock because another thread may have removed the last item
            // after the first check.
            if (this.mQueue.Count == 0)
            {
                obj = default(T);
                return false;
            }
            obj = this.mQueue.Dequeue();
            return true;
        }
        finally
        {
            Monitor.Exit(this.mLock);
        }

    }

    public bool TryPeek(out T obj)
    {

        if (!Monitor.TryEnter(this.mLock))
        {
            //  failed to get a lock, so we can't peek
            //  right now.
            obj = default(T);
            return false;
        }

        //got lock, peek
        try
        {
            if (this.mQueue.Count == 0)
            {
                obj = default(T);
                return false;
            }
            obj = this.mQueue.Peek();
            return true;
        }
        finally
        {
            Monitor.Exit(this.mLock);
        }

    }

    public bool Contains(T compareObj)
    {
        Monitor.Enter(this.mLock);
        try
        {
            return this.mQueue.Contains(compareObj);
        }
        finally
        {
            Monitor.Exit(this.mLock);
        }
    }

    /// <summary>
    /// The return value only says whether the lock was obtained; the actual answer is in
    /// isContained.
    /// </summary>
    public bool TryContains(T compareObj, out bool isContained)
    {
        if (!Monitor.TryEnter(this.mLock))
        {
            //  failed to get a lock, so we can't peek
            //  right now.
            isContained = false;
            return false;
        }

        //got lock, peek
        try
        {
            isContained = this.mQueue.Contains(compareObj);
            return true;
        }
        finally
        {
            Monitor.Exit(this.mLock);
        }
    }

    private object mLock;

    private Queue<T> mQueue;

}
