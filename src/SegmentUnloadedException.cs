/*
 * Exception type with the three usual constructors, each passing its arguments unchanged to
 * Exception.
 */
using System;

public class SegmentUnloadedException : Exception
{
	
	public SegmentUnloadedException()
	{
	}

	public SegmentUnloadedException(string message)
		: base(message)
	{
	}

	public SegmentUnloadedException(string message, Exception inner)
		: base(message, inner)
	{
	}
	
}
