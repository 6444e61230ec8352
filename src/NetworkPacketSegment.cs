/*
 * Pairs a BinaryWriter segment writer, which writes nothing, with a reader that returns null.
 */
using System.IO;

public class NetworkPacketSegment
{
	public void SerialiseSegment(BinaryWriter writer, Segment segment)
	{
	}

	public Segment DeserialiseSegment(BinaryReader reader)
	{
		return null;
	}
}
