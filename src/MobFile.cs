using UnityEngine;
using System.IO;

/*
 * Static Mob Serialisation and Deserialisation class
 */
public abstract class MobFile
{
    /// <summary>
    /// Record layout, in order: presence flag, type, server ID (network only), three long
    /// coordinates, block offset, look, health, version, byte length, then the mob's own data.
    /// DeserialiseMob must read exactly this order or every later record in the stream is
    /// misaligned.
    /// </summary>
    public static void SerialiseMob(MobEntity mob, BinaryWriter writer, bool forNetwork)
    {
        if(mob == null)
        {
            // A null mob still takes one byte, so a reader can step past it and return null.
            writer.Write(false);
            return;
        }

        writer.Write(true);

        writer.Write((int)mob.mType);

        // Saves leave out the server ID, so a save and a network stream are not interchangeable
        // and the reader must be given the same flag.
        if(forNetwork)
            writer.Write(mob.mnServerID);

        writer.Write(mob.mnX);
        writer.Write(mob.mnY);
        writer.Write(mob.mnZ);
        // Zero coordinates are logged but still written.
        if(mob.mnX == 0) { Debug.LogError("Very unlikley mob transmission of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ); }
        if(mob.mnY == 0) { Debug.LogError("Very unlikley mob transmission of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ); }
        if(mob.mnZ == 0) { Debug.LogError("Very unlikley mob transmission of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ); }
        writer.Write(mob.mBlockOffset.x);
        writer.Write(mob.mBlockOffset.y);
        writer.Write(mob.mBlockOffset.z);

        writer.Write(mob.mLook.x);
        writer.Write(mob.mLook.y);
        writer.Write(mob.mLook.z);

        writer.Write(mob.mnHealth);

        writer.Write(mob.GetVersion());
        // we place an integer here so discrepancies between what deserializes the mob's data and what serializes it does
        // not cause the rest of the request to be corrupted and cause the game to crash.
        // meaning instead of being a single error, it's a recoverable error.
        long length_field_position = writer.BaseStream.Position;
        // Placeholder for the data length, patched once mob.Write has run. The stream must be
        // seekable for this to work.
        writer.Write((int)0);
        mob.Write(writer);
        long final_position = writer.BaseStream.Position; // save this position so we can move back and write the length of the serialized data.
        // The 4 is the size of the int placeholder. For example, placeholder at 100 and writer
        // ending at 124 gives a length of 20.
        int serialized_length = (int)(final_position - length_field_position - 4);

        // If the mob writes nothing the placeholder stays 0, which the reader takes as "no data"
        // and never calls Read.
        if (serialized_length > 0)
        {
            writer.BaseStream.Seek(length_field_position, SeekOrigin.Begin);
            writer.Write(serialized_length);
            // Return to the end so the next record follows this one rather than overwriting it.
            writer.BaseStream.Seek(final_position, SeekOrigin.Begin);
        }
    }

    public static MobEntity DeserialiseMob(BinaryReader reader, bool fromNetwork)
    {
        bool mobExists;
        mobExists = reader.ReadBoolean();

        if(!mobExists)
            return null;

        MobType mtype = (MobType)reader.ReadInt32();
        MobEntity mob = MobManager.instance.CreateMobInstance(mtype);

        // An unknown type must still consume exactly the bytes SerialiseMob wrote, or the rest of
        // the stream is read from the wrong offset.
        if(mob == null)
        {
            // The mob has no match, but we still need to skip its fields and serialised data.
            if(fromNetwork)
                reader.ReadInt32();
            // Three coordinates as 64-bit longs, then six floats for offset and look.
            reader.ReadInt64();
            reader.ReadInt64();
            reader.ReadInt64();
            for(int i = 0; i < 6; i++)
                reader.ReadSingle();
            reader.ReadInt32(); // health
            reader.ReadInt32(); // version
            int skipLength = reader.ReadInt32();
            if (skipLength > 0)
                reader.BaseStream.Seek(GetDataEndPosition(reader, skipLength), SeekOrigin.Begin);
            return null;
        }

        if(fromNetwork)
        {
            mob.mnServerID = reader.ReadInt32();
        }

        mob.mnX = reader.ReadInt64();
        mob.mnY = reader.ReadInt64();
        mob.mnZ = reader.ReadInt64();
        if(mob.mnX == 0) { Debug.LogError("Very unlikley mob spawn of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ); }
        if(mob.mnY == 0) { Debug.LogError("Very unlikley mob spawn of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ); }
        if(mob.mnZ == 0) { Debug.LogError("Very unlikley mob spawn of " + mob.mnX + ":" + mob.mnY + ":" + mob.mnZ); }
        
        Vector3 mOffset = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        mob.mBlockOffset = mOffset;

        Vector3 mLook = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        // Oversized look vectors are normalised to unit length and loaded rather than rejected.
        if(mLook.magnitude > 100)
        {
            Debug.LogError("Error, got a mob with a stupid ass look of " + mLook);
            mLook.Normalize();
        }
        mob.mLook = mLook;

        mob.mnHealth = reader.ReadInt32();

        int version = reader.ReadInt32();
        int byteLength = reader.ReadInt32();
        if (byteLength > 0)
        {
            // Check the mob data is where we think it is in the stream, in case the Read() is wrong
            long expected_read_position = GetDataEndPosition(reader, byteLength);
            if (mob == null)
            {
                // The mob has no match, but we still need to skip the serialised data.
                reader.BaseStream.Seek(expected_read_position, SeekOrigin.Begin);
                return null;
            }
            mob.Read(reader, version);

            // Read used more or fewer bytes than were written. Seeking to the recorded end
            // confines the damage to this one mob.
            if (reader.BaseStream.Position != expected_read_position)
            {
                Debug.LogWarning("Mob read mismatch for item type " + mob.ToString());
                // so just fix the position in the stream, we'll lose the mob's data, but that's probably 
                // better than the whole load failing.

                // This should make single mobs version dependant data recoverable.
                reader.BaseStream.Seek(expected_read_position, SeekOrigin.Begin);
            }
        }
        return mob;
    }

    private static long GetDataEndPosition(BinaryReader reader, int byteLength)
    {
        long end = reader.BaseStream.Position + byteLength;
        // A corrupt length would otherwise seek past the stream's end. This throws instead of
        // returning a position that cannot be reached.
        if (end > reader.BaseStream.Length)
            throw new EndOfStreamException("Mob data length " + byteLength + " exceeds the stream");
        return end;
    }

    protected MobFile()
    {

    }

}
