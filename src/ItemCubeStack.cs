/*
 * A stack of one cube type and value with an amount. It is created with item ID -1, which ItemFile
 * reads back as a cube stack.
 */
using System.IO;

public class    ItemCubeStack : ItemBase
{
    public	ushort	mCubeType;
    public	ushort	mCubeValue;
	public	int		mnAmount;
    
    public	ItemCubeStack(ushort cubeType, ushort cubeValue, int amount) : base( ItemType.ItemCubeStack, -1)
	{
        this.mCubeType = cubeType;
        this.mCubeValue = cubeValue;
		this.mnAmount = amount;
    }
    
    /// <summary>
    /// Reads in the same order Write uses: two ushorts and then an int, eight bytes in all.
    /// </summary>
    public override void    Read(BinaryReader reader, int itemVersion)
    {
        this.mCubeType = reader.ReadUInt16();
        this.mCubeValue = reader.ReadUInt16();
		this.mnAmount = reader.ReadInt32();
    }
    
    public override void Write(BinaryWriter writer)
    {
        writer.Write( mCubeType );
        writer.Write( mCubeValue );
		writer.Write( mnAmount );
    }
}
