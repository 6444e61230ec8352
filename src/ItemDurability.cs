/*
 * An item with current and maximum durability, saved as two 32-bit integers with the current value
 * first. Read must keep that order so it matches Write.
 */
using System.IO;

public class    ItemDurability : ItemBase
{
	public	int	mnCurrentDurability;
	public	int	mnMaxDurability;

	public	ItemDurability(int itemEntryID, int current, int max) : base( ItemType.ItemDurability, itemEntryID )
	{
		this.mnCurrentDurability = current;
		this.mnMaxDurability = max;
	}

	public override void	Read(BinaryReader reader, int itemVersion)
	{
		this.mnCurrentDurability = reader.ReadInt32();
		this.mnMaxDurability = reader.ReadInt32();
	}

	public override void	Write(BinaryWriter writer)
	{
		writer.Write( this.mnCurrentDurability );
		writer.Write( this.mnMaxDurability );
	}
}
