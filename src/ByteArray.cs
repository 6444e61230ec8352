/*
 * Collects bytes written one at a time into an in-memory stream and returns them as a single
 * array.
 */
using UnityEngine;
using System.IO;

public class ByteArray
{	
    MemoryStream stream;
    BinaryWriter writer;

    public ByteArray()
    {
        stream = new MemoryStream();
        writer = new BinaryWriter(stream);
    }

    public void writeByte(byte value)
    {
        writer.Write(value);
    }

    public byte[] GetAllBytes()
    {
        byte[] buffer = new byte[stream.Length];
        // Rewinds first, since writing leaves the position at the end.
        stream.Position = 0;
        stream.Read(buffer, 0, buffer.Length);
        return buffer;
    }
}
