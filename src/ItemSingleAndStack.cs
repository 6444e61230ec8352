/*
 * ItemSingle is an ItemBase with only its type and entry ID. ItemStack adds an amount, which Read
 * and Write serialize as one 32-bit integer, ignoring itemVersion.
 */
using System.IO;
using UnityEngine;

public class ItemSingle : ItemBase
{
	public ItemSingle( int itemEntryID ) : base( ItemType.ItemSingle, itemEntryID ) {
		
	}
}

public class ItemStack : ItemBase
{
	public int mnAmount;

	public ItemStack( int itemEntryID, int amount ) : base ( ItemType.ItemStack, itemEntryID ) {
		mnAmount = amount;
	}

	public override void Read(BinaryReader reader, int itemVersion)
	{
		mnAmount = reader.ReadInt32 ();

	}
	
	public override void Write(BinaryWriter writer)
	{
		writer.Write (mnAmount);
		
	}
}
