using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A loose set of segments held loaded for a machine (or, as the disk thread's orphan frustrum, for
/// requests with no owner). The segment manager thread fills it through AddSegment and empties it
/// through RemoveSegment; a removed slot is left null so other threads walking mSegments by index
/// stay in range, and AddSegment reuses null slots first.
/// </summary>
public class MachineFrustrum : FrustrumBase
{
	public List<Segment> mSegments;
	public Segment mMainSegment;

	public MachineFrustrum(int frustrumID)
	{
		mnFrustrumID = frustrumID;
		mbActive = true;
		mArrayLock = new object();
		mSegments = new List<Segment>();
	}

	/// <summary>
	/// Holds the machine's own segment; it stays held until CleanUp.
	/// </summary>
	public void SetMainSegment(Segment segment)
	{
		mMainSegment = segment;
		AddSegment(segment);
	}

	public void AddSegment(Segment segment)
	{
		if (segment == null)
			return;
		Monitor.Enter(mArrayLock);
		try
		{
			if (mSegments.Contains(segment))
				return;
			int index = mSegments.IndexOf(null);
			if (index >= 0)
				mSegments[index] = segment;
			else
				mSegments.Add(segment);
			segment.AddFrustrum(this);
		}
		finally
		{
			Monitor.Exit(mArrayLock);
		}
	}

	/// <summary>
	/// Lets the segment go; when no other frustrum holds it, it is saved and cleaned up.
	/// </summary>
	public void RemoveSegment(Segment segment)
	{
		if (segment == null)
			return;
		Monitor.Enter(mArrayLock);
		try
		{
			int index = mSegments.IndexOf(segment);
			if (index < 0)
				return;
			mSegments[index] = null;
			if (segment == mMainSegment)
				mMainSegment = null;
			segment.ClearFrustrum(this);
		}
		finally
		{
			Monitor.Exit(mArrayLock);
		}
	}

	/// <summary>
	/// Asks the segment manager thread to remove the segment from this frustrum.
	/// </summary>
	public void DropSegment(Segment segment)
	{
		SegmentManagerThread.instance.RequestSegmentDropForMachineFrustrum(this, segment);
	}

	public override Segment GetSegment(long worldX, long worldY, long worldZ)
	{
		long baseX = worldX & ~15L;
		long baseY = worldY & ~15L;
		long baseZ = worldZ & ~15L;
		for (int i = 0; i < mSegments.Count; i++)
		{
			Segment segment = mSegments[i];
			if (segment != null && segment.baseX == baseX && segment.baseY == baseY && segment.baseZ == baseZ)
				return segment;
		}
		return null;
	}

	/// <summary>
	/// Releases every held segment and marks the frustrum free for reuse by RequestMachineFrustrum.
	/// </summary>
	public void CleanUp()
	{
		Monitor.Enter(mArrayLock);
		try
		{
			mbActive = false;
			mbRequiresLoading = false;
			mbRequiresGen = false;
			mbRequiresSaving = false;
			for (int i = 0; i < mSegments.Count; i++)
			{
				Segment segment = mSegments[i];
				mSegments[i] = null;
				if (segment != null)
					segment.ClearFrustrum(this);
			}
			mMainSegment = null;
		}
		finally
		{
			Monitor.Exit(mArrayLock);
		}
	}
}
