/*
 * Maps a tile id to the UV rectangle of its cell in a 2044 by 4088 pixel atlas, laid out row by
 * row from the top with 14 cells across and 28 down. GetTerrainSideUV first turns an index and a
 * value into that id through TerrainData.GetSideTexture.
 */
using UnityEngine;

public class TerrainUV : MonoBehaviour 
{

    public static float lnMatPix = 2044f;
    public static float lnMatPiy = 4088f;

    static int lnTilePix = 128;
    /// <summary>
    /// Each cell is 146 pixels: a 128-pixel tile plus an 18-pixel gutter. These statics initialise
    /// in textual order, so lnGutter must stay below the values it reads.
    /// </summary>
    static int lnTotalPix = 144 + 2;
    static int lnGutter = lnTotalPix - lnTilePix;

    public static int lnTilesX = (int)(lnMatPix / lnTotalPix);
    public static int lnTilesY = (int)(lnMatPiy / lnTotalPix);
    public static float lrUVSizeX = 1f / lnTilesX;
    public static float lrUVSizeY = 1f / lnTilesY;

    //--------------------------------------
    public static Rect GetTerrainSideUV( int lnIndex, ushort lValue)
    {
        Rect lUv = new Rect(0, 0, lrUVSizeX, lrUVSizeY);

        int lnCubeId = TerrainData.GetSideTexture(lnIndex, lValue) ;

        int lnXMod = lnCubeId % lnTilesX;
        int lnYMod = lnCubeId / lnTilesX;

        // Example: id 15 gives column 1 and row 1, which gives pixels 155 and 283, so u is about
        // 0.076 and v = 1 − 283/4088 ≈ 0.931, the rect's lower corner.
        int lnPixelX = lnTotalPix * lnXMod;
        int lnPixelY = lnTotalPix * lnYMod;

        lnPixelX += lnGutter / 2;
        lnPixelY -= lnGutter / 2;
        lnPixelY += lnTotalPix;
		
        float lrXUv = ((float)lnPixelX) / lnMatPix;
        float lrYUv = ((float)lnPixelY) / lnMatPiy;
        lrYUv = 1.0f - lrYUv;

        lUv.x = lrXUv;
        lUv.y = lrYUv;

        return lUv;
    }//GetTerrainSideUV()

    //--------------------------------------
    public static Rect GetTerrainUV(int lnCubeId)
    {
        Rect lUv = new Rect(0, 0, lrUVSizeX, lrUVSizeY);

        int lnXMod = lnCubeId % lnTilesX;
        int lnYMod = lnCubeId / lnTilesX;

        int lnPixelX = lnTotalPix * lnXMod;
        int lnPixelY = lnTotalPix * lnYMod;

        lnPixelX += lnGutter / 2;
        lnPixelY -= lnGutter / 2;
        lnPixelY += lnTotalPix;

        float lrXUv = ((float)lnPixelX) / lnMatPix;
        float lrYUv = ((float)lnPixelY) / lnMatPiy;
        lrYUv = 1.0f - lrYUv;

        lUv.x = lrXUv;
        lUv.y = lrYUv;

        return lUv;
    }//GetTerrainUV()

//-----------------------------------
}//TerrainUV
