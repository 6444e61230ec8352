using System;
using UnityEngine;

public class PlayerPainter
{

    //The min and max height for each color channel
    public const float ColorChannelMax = -0.05f;
    public const float ColorChannelMin = 0.049f;

    public byte mR;
    public byte mG;
    public byte mB;


    //values to return
    public ushort mPaintValue;
    public Color mPaintColor;

    //Component holder for our owner
    public LocalPlayerScript mPlayer;

    //objects in 3d space
    public GameObject mPaintGun;
    private Transform mPaintGunRed;
    private Transform mPaintGunGreen;
    private Transform mPaintGunBlue;
    private GameObject mPaintGunCurrent;

    public GameObject PaintGunLight;
    public ParticleSystem PaintGunEffect;

    private MaterialPropertyBlock mpb = new MaterialPropertyBlock();

    //Constructor for our tools
    public PlayerPainter(LocalPlayerScript player, GameObject paintGun)
    {
        mPlayer = player;
        mPaintGun = paintGun;

        PaintGunLight = GameObject.Find("PaintGun Light");
        PaintGunEffect = GameObject.Find("PaintEffect").GetComponent<ParticleSystem>();

        //Look for colors in the children of the paint gun
        foreach (Transform child in paintGun.transform)
        {
            if (child.gameObject.name == "Paint Gun_R")
            {
                mPaintGunRed = child.FindChild("Paint Gun_R");
            }

            if (child.gameObject.name == "Paint Gun_G")
            {
                mPaintGunGreen = child.FindChild("Paint Gun_G");
            }

            if (child.gameObject.name == "Paint Gun_B")
            {
                mPaintGunBlue = child.FindChild("Paint Gun_B");
            }

            if (child.gameObject.name == "Paint Gun_Colour")
            {
                mPaintGunCurrent = child.gameObject;
            }
        }

        // All four child parts are needed by UpdatePaintGun, so construction fails outright rather
        // than throwing later each frame.
        if (mPaintGunRed == null || mPaintGunGreen == null || mPaintGunBlue == null || mPaintGunCurrent == null )
        {
            throw new Exception("Missing paint gun components");
        }

        // Starts at full white, 0xFFF, so the indicator and paint value agree before the player
        // picks anything.
        SetColor(15,15,15);
    }

    public void SetColor(byte r, byte g, byte b)
    {

        mR = r;
        mG = g;
        mB = b;

        //Pack a 16 bit color val
        mPaintValue = (ushort)((r << 8) + (g << 4) + (b));

        //Set the paint color 
        mPaintColor = FromRGB(r, g, b);

        UpdatePaintGun();
    }

    public void UpdatePaintGun()
    {

        //Set the color of the top cube of the paintgun
        mpb.Clear();
        mpb.AddColor("_Color", mPaintColor);
        mPaintGunCurrent.GetComponent<Renderer>().SetPropertyBlock(mpb);

        float Y;

        //Lerp to the correct height on the color channels
        Y = Mathf.Lerp(ColorChannelMin, ColorChannelMax, mPaintColor.r);
        Vector3 lLocalT = mPaintGunRed.localPosition;
        lLocalT.y = Y;
        mPaintGunRed.localPosition = lLocalT;

        Y = Mathf.Lerp(ColorChannelMin, ColorChannelMax, mPaintColor.g);
        lLocalT = mPaintGunGreen.localPosition;
        lLocalT.y = Y;
        mPaintGunGreen.localPosition = lLocalT;

        Y = Mathf.Lerp(ColorChannelMin, ColorChannelMax, mPaintColor.b);
        lLocalT = mPaintGunBlue.localPosition;
        lLocalT.y = Y;
        mPaintGunBlue.localPosition = lLocalT;

    }


    public void DoPainting()
    {
        //When the trigger is pulled on the paint gun
        if (Input.GetButton("Fire1"))
        {
            //If the block we are hovering over is within the same value as our pick
            if (mPlayer.mPlayerBlockPicker.selectBlockSegment != null && CubeHelper.IsPaintable(mPlayer.mPlayerBlockPicker.selectBlockType))
            {

                //Set the color of the block if it isn't the same as for bulk mode performance reasons
                ushort v = mPlayer.mPlayerBlockPicker.selectBlockValue;
                // Skipping blocks that already hold this value stops rebuilds, light bursts and
                // sounds from repeating every frame while the trigger is held.
                if (v != mPaintValue)
                {

                    // Picker position is relative to the frustum origin; adding the origin gives
                    // the absolute world coordinates the builder expects.
                    long lX = mPlayer.mPlayerFrustrum.mOriginX + (int)mPlayer.mPlayerBlockPicker.selectBlockPos.x;
                    long lY = mPlayer.mPlayerFrustrum.mOriginY + (int)mPlayer.mPlayerBlockPicker.selectBlockPos.y;
                    long lZ = mPlayer.mPlayerFrustrum.mOriginZ + (int)mPlayer.mPlayerBlockPicker.selectBlockPos.z;

                    //Colourise torches
                    if (mPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.Torch)
                    {
                        DLCOwnership.CheckDLC();
                        if (DLCOwnership.mbHasDapperDLC == true)
                        {
                            Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eOpinionsareLike);

                            //The coords and block value is the same for local and multiplayer, so just always handle it from here
                            //Note: In the special case of torches, the value becomes the color of the torch
                            WorldScript.instance.localPlayerInstance.mBuilder.BuildOrientation(lX, lY, lZ, mPlayer.mPlayerBlockPicker.selectBlockType, mPaintValue, mPlayer.mPlayerBlockPicker.selectBlockData.meFlags);
                        }
                        else
                        {
                            Steamworks.SteamFriends.ActivateGameOverlayToWebPage(@"http://store.steampowered.com/app/400400/");

                            //Tell the user that they can't colourise torches without the DLC
                            UIManager.instance.SetInfoText("You need the Dapper DLC to colourise torches!\n", 8f, false);
                            // Returning here skips the light, particle and sound effects, so
                            // nothing suggests the torch was painted.
                            return;
                        }
                    }
                    else
                    {
                        WorldScript.instance.localPlayerInstance.mBuilder.BuildImmediate(lX, lY, lZ, mPlayer.mPlayerBlockPicker.selectBlockType, mPaintValue);
                    }

                    //Paint gun 'light' for fx
                    Vector3 pgpos = mPaintGunCurrent.transform.position;
                    Vector3 lblockPos = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f, 0.5f, 0.5f);
                    Vector3 directiontoblock = lblockPos - pgpos;
                    directiontoblock.Normalize();
                    // Puts the light one unit in front of the block centre on the gun's side, so
                    // the lit face is the one being painted.
                    PaintGunLight.transform.position = lblockPos - directiontoblock;

                    PaintGunLight.GetComponent<Light>().intensity = 8f;   //burst of light when drawing
                    PaintGunLight.GetComponent<Light>().enabled = true;
                    PaintGunLight.GetComponent<Light>().color = mPaintColor;

                    PaintGunEffect.startColor = mPaintColor;
                    PaintGunEffect.transform.position = lblockPos;
                    PaintGunEffect.Emit(100);

                    AudioHUDManager.instance.PaintGunDraw();                    

                }
            }
        }

        else
        {
            //else: pick the color of the block we are hovering over
            if (Input.GetButton("Pick"))
            {
                if (mPlayer.mPlayerBlockPicker.selectBlockSegment != null && CubeHelper.IsPaintable(mPlayer.mPlayerBlockPicker.selectBlockType))
                {
                    //If block color is different to our own, use it.
                    ushort v = mPlayer.mPlayerBlockPicker.selectBlockValue;
                    if (v != mPaintValue)
                    {
                        Debug.Log("Pick paint color");
                        SetColor((byte)((v >> 8) & 0xF), (byte)((v >> 4) & 0xF), (byte)(v & 0xF));

                        //Update the UI
                        if (PaintPanel.instance != null)
                        {
                            PaintPanel.instance.SetCurrentColor(v);
                        }
                    }
                }
            }
        }

    }


    public static Color FromRGB(byte r, byte g, byte b)
    {
        // Scales a 4-bit channel to 0..1, for example 8 becomes about 0.533.
        return new Color(r / 15f, g / 15f, b / 15f, 1.0f);
    }

    public static Color FromValue(ushort lValue)
    {
        byte r = (byte)((lValue & (15 << 8)) >> 8);
        byte g = (byte)((lValue & (15 << 4)) >> 4);
        byte b = (byte)((lValue & (15 << 0)) >> 0);

        return FromRGB(r, g, b);
    }

    public static ushort packColor(int r, int g, int b)
    {
        return (ushort)((r << 8) + (g << 4) + (b));
    }
    public static ushort LerpColor(ushort col1, ushort col2, float t)
    {
        //blend two colors together by t

        byte r1 = (byte)((col1 & (15 << 8)) >> 8);
        byte g1 = (byte)((col1 & (15 << 4)) >> 4);
        byte b1 = (byte)((col1 & (15 << 0)) >> 0);
        byte r2 = (byte)((col2 & (15 << 8)) >> 8);
        byte g2 = (byte)((col2 & (15 << 4)) >> 4);
        byte b2 = (byte)((col2 & (15 << 0)) >> 0);

        // The byte cast truncates, so a blend rounds each channel down; blending 0 and 15 at t=0.5
        // gives 7.
        return packColor((byte)Mathf.Lerp(r1, r2, t),
                         (byte)Mathf.Lerp(g1, g2, t),
                         (byte)Mathf.Lerp(b1, b2, t));

   }
}
