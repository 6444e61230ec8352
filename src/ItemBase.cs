/*
 * Base for all inventory items. It stores the item type and entry ID, and offers empty Read/Write
 * hooks and a version of 0 for subclasses to override with their own data. ToString and
 * GetDisplayString both show the stack size with group separators. The display form shows "Unknown
 * Material" instead of the name unless the game is in creative mode, there is no local player, or
 * the player's research already knows the item.
 */
using System.IO;

public abstract class ItemBase
{
	public ItemType mType;
	public int mnItemID;

	public ItemBase( ItemType type, int entryID )
	{
		this.mType = type;
		this.mnItemID = entryID;
	}

	public virtual void Read( BinaryReader reader, int itemVersion )
	{
	}

	public virtual void Write( BinaryWriter writer )
	{
	}

	public virtual int GetVersion()
	{
		return 0;
	}

	public virtual void MarkDirty()
	{
	}

	public override string ToString()
	{
		int currentStackSize = ItemManager.GetCurrentStackSize( this );
		string itemName = ItemManager.GetItemName( this );
		// For example, a stack of 1234 gives "1,234x " followed by the name when the current
		// culture uses commas.
		return string.Format( "{0:N0}x {1}", currentStackSize, itemName );
	}

	public string GetDisplayString()
	{
		int currentStackSize = ItemManager.GetCurrentStackSize( this );
		string itemName;
		// The real name is shown in creative mode, when there is no local player, or once the item
		// is known.
		if( WorldScript.meGameMode == eGameMode.eCreative || WorldScript.mLocalPlayer == null || (WorldScript.mLocalPlayer.mResearch.IsKnown( this )) )
		{
            itemName = ItemManager.GetItemName(this);
		}
		else
		{
			itemName = "Unknown Material";
		}
		return string.Format( "{0:N0} {1}", currentStackSize, itemName );
	}

}
