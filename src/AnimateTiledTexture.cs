/*
 * Plays a sprite-sheet animation by moving the material's texture window across a grid of columns
 * by rows frames. Start sets the tiling once, so each frame fills 1/columns by 1/rows of the
 * texture. A repeating invoke then advances the offset framesPerSecond times a second. Both the
 * main and bump textures move together.
 */
using UnityEngine;

internal class AnimateTiledTexture : MonoBehaviour
{
	private int indexX;

	private int indexY;

	public int columns = 2;

	public int rows = 2;

	public float framesPerSecond = 16f;

	private void Start()
	{
		// At the default 16 frames per second the interval is 0.0625 seconds. The first call runs
		// immediately.
		float repeatTime = 1f / framesPerSecond;
		InvokeRepeating("updateTiling", 0f, repeatTime);
		if (GetComponent<Renderer>() == null)
		{
			Debug.LogError(base.gameObject.name + " - Missing renderer on AnimatedTileTexture");
		}
		if (GetComponent<Renderer>().material == null)
		{
			Debug.LogError(base.gameObject.name + " - Missing material on AnimatedTileTexture");
		}
		// The negative Y scale flips the sheet vertically. Because of this, rows are stepped
		// downward from the top.
		Vector2 scale = new Vector2(1f / (float)columns, -1f / (float)rows);
		GetComponent<Renderer>().material.SetTextureScale("_MainTex", scale);
		GetComponent<Renderer>().material.SetTextureScale("_BumpMap", scale);
	}

	/// <summary>
	/// With the 2x2 default, successive offsets are (0.5,0), (0,0.5), (0.5,0.5), then (0,0), and
	/// the cycle repeats. A row wraps to rows-1 once indexY drops below zero.
	/// </summary>
	private void updateTiling()
	{
		indexX++;
		if (indexX >= columns)
		{
			indexX = 0;
			indexY--;
			if (indexY < 0)
			{
				indexY = rows - 1;
			}
		}
		Vector2 offset = new Vector2((float)indexX / (float)columns, (float)indexY / (float)rows);
		GetComponent<Renderer>().material.SetTextureOffset("_MainTex", offset);
		GetComponent<Renderer>().material.SetTextureOffset("_BumpMap", offset);
	}
}
