using UnityEngine;

/// <summary>
/// Locates tiles in the terrain texture atlas. Tiles are laid out left to right, top to bottom,
/// each tile surrounded by a gutter of mnBorder pixels on every side (128 + 2 * 9 = 146 pixels
/// per cell for the terrain atlas).
/// </summary>
public class TerrainUVCoord
{
	public int mnTextureWidth;
	public int mnTextureHeight;
	public int mnSpriteWidth;
	public int mnSpriteHeight;
	public int mnBorder;
	public int mnTilesX;

	public TerrainUVCoord(int textureWidth, int textureHeight, int spriteWidth, int spriteHeight, int border)
	{
		mnTextureWidth = textureWidth;
		mnTextureHeight = textureHeight;
		mnSpriteWidth = spriteWidth;
		mnSpriteHeight = spriteHeight;
		mnBorder = border;
		mnTilesX = Mathf.Max(1, textureWidth / (spriteWidth + border * 2));
	}

	/// <summary>
	/// The tile's rectangle in pixels, y counted up from the bottom of the texture as UVs are.
	/// For example tile 0 of a 2044 x 4088 atlas is (9, 3951, 128, 128).
	/// </summary>
	public Rect GetSprite(int index)
	{
		int cellWidth = mnSpriteWidth + mnBorder * 2;
		int cellHeight = mnSpriteHeight + mnBorder * 2;
		int column = index % mnTilesX;
		int row = index / mnTilesX;

		float x = column * cellWidth + mnBorder;
		float y = mnTextureHeight - (row * cellHeight + mnBorder + mnSpriteHeight);
		return new Rect(x, y, mnSpriteWidth, mnSpriteHeight);
	}
}
