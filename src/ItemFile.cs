/*
 * Writes one item, or a marker for no item, to a binary stream, and reads it back. A record is a
 * presence flag, then the item ID, the version, a byte length and the item's own data. The length
 * lets a reader skip, or get back in step after, data it cannot parse.
 */
using System;
using System.IO;

public class ItemFile
{
	public ItemFile()
	{
	}

	public static void SerialiseItem( ItemBase item, BinaryWriter writer )
	{
		if( item == null )
		{
			writer.Write( false );
		}
		else
		{
			writer.Write( true );
			writer.Write( item.mnItemID );
			writer.Write( item.GetVersion() );
			// The length slot is written as 0 and patched once the item has written and its size
			// is known. For example, 8 bytes of cube data gives 8. Patching seeks, so the stream
			// must support seeking.
			long lengthPosition = writer.BaseStream.Position;
			writer.Write( 0 );
			item.Write( writer );
			long endPosition = writer.BaseStream.Position;
			int dataLength = (int)(endPosition - lengthPosition - 4L);
			if( dataLength > 0 )
			{
				writer.BaseStream.Seek( lengthPosition, SeekOrigin.Begin );
				writer.Write( dataLength );
				writer.BaseStream.Seek( endPosition, SeekOrigin.Begin );
			}
		}
	}

	public static ItemBase DeserialiseItem( BinaryReader reader )
	{
		bool hasItem = reader.ReadBoolean();
		if( !hasItem )
		{
			return null;
		}
		int itemID = reader.ReadInt32();
        // An item ID of 102 is read as 150.
        if ( itemID == 102 ) { itemID = 150; }
		ItemBase itemBase;
		if( itemID >= 0 )
		{
			itemBase = ItemManager.SpawnItem( itemID );
		}
		else
		{
            // A negative ID becomes a placeholder cube stack, whose Read then fills in the real
            // type, value and amount.
            itemBase = ItemManager.SpawnCubeStack( UInt16.MaxValue, 0, 0 );
		}


		int itemVersion = reader.ReadInt32();
		int dataLength = reader.ReadInt32();
		if( dataLength > 0 )
		{
			long endPosition = reader.BaseStream.Position + (long)dataLength;
			if( itemBase == null )
			{
				// When no item could be spawned, its data is skipped and null is returned.
				reader.BaseStream.Seek( endPosition, SeekOrigin.Begin );
				return null;
			}
			itemBase.Read( reader, itemVersion );
			// If Read consumed more or fewer bytes than the stored length, the mismatch is logged
			// and the position is moved to the end of the record.
			if( reader.BaseStream.Position != endPosition )
			{
                UnityEngine.Debug.Log("Item read mismatch for item type " + itemBase.mType.ToString() + ", ID: " + itemBase.mnItemID);
				reader.BaseStream.Seek( endPosition, SeekOrigin.Begin );
			}
		}
		return itemBase;
	}

}
