/*
 * Lets the local player hold the Fast Build button and click Fire1 to lay a straight line of the
 * selected block from the picked face toward the player's own position, up to 64 cells. The click
 * pass only records SuperBuildCommand entries in maQueuedSuperBuild and plays a small effect.
 * Update then takes one entry every 0.05 seconds and places it through Build, so the line appears
 * over time. The builder, frustrum and orientation flags are cached on the click and reused by the
 * queued builds. The static flag and particle system are shared by all instances.
 */
using UnityEngine;
using System.Collections.Generic;
using System;


public class PlayerBuildToMeScript : MonoBehaviour {

	PlayerBlockPicker mPlayerBlockPicker;
    WorldFrustrum mPlayerFrustrum;
	PlayerBuilder mBuilder;
	Player mPlayer;
	/// <summary>
	/// Captured on each click; its value is shifted left by 6 into the top two bits of every queued
	/// command's Flags.
	/// </summary>
	byte mbOrientationFlags;

	/// <summary>
	/// Set true on every frame that Fast Build is held, unless a storage crate is selected, and
	/// false on release; it is only updated while building is allowed.
	/// </summary>
	public static bool mbBuild2MeActive;
    /// <summary>
    /// Found by name the first time Update sees it null; being static, one lookup serves every
    /// instance.
    /// </summary>
    public static ParticleSystem SuperBuildEffect;

    /// <summary>
    /// Index 0 is built next. Store inserts at the front, so the last cell stored in a click, the
    /// one nearest the player, is placed first, and a new click's cells go ahead of any still
    /// waiting.
    /// </summary>
    public List<SuperBuildCommand> maQueuedSuperBuild;


    private int mnUpdates;

    /// <summary>
    /// Countdown in seconds; each time it reaches zero one command is built and it is reset to
    /// 0.05, so at most about 20 blocks are placed per second.
    /// </summary>
    private float mrBuildDelay;

	void Start () {
        // Update reads this list every frame, so it has to exist before the first Update, which
        // Unity runs after Start.
        maQueuedSuperBuild = new List<SuperBuildCommand>();

	}

    void Update()
    {
        mnUpdates++;

        mrBuildDelay -= Time.deltaTime;
        if (mrBuildDelay <= 0f)
        {
            if (maQueuedSuperBuild.Count > 0)
            {
                int n = 0;
                Build(maQueuedSuperBuild[n]);
                Vector3 vPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(maQueuedSuperBuild[n].x, maQueuedSuperBuild[n].y, maQueuedSuperBuild[n].z);                
                // Half a unit on each axis moves the effect from the returned point to the middle
                // of the one-unit cell.
                vPos.x += .5f;
                vPos.y += .5f;
                vPos.z += .5f;
                SuperBuildEffect.transform.position = vPos;
                SuperBuildEffect.transform.rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 100), UnityEngine.Random.onUnitSphere);
                SuperBuildEffect.Emit(15);
                maQueuedSuperBuild.RemoveAt(n);
                mrBuildDelay = 0.05f;
            }
        }

        // The effect is only used above once the queue has entries, and the queue only fills on a
        // click path that runs after this lookup.
        if (SuperBuildEffect == null)
            SuperBuildEffect = GameObject.Find("SuperBuildEffect")
                                            .GetComponent<ParticleSystem>();

		if ( UIManager.AllowBuilding && UIManager.DisallowBuildingTimer < 0f )
		{
			if ( Input.GetButton( "Fast Build" ) )
			{
				mPlayer = WorldScript.mLocalPlayer;
				// Returning here also skips setting mbBuild2MeActive, so storage crates never
				// start a fast build.
				if ( mPlayer.mBuildType == eCubeTypes.StorageCrate )
					return;

				mbBuild2MeActive = true;
				if(Input.GetButtonDown( "Fire1" ) )
				{
					// helpers
					mBuilder = WorldScript.instance.localPlayerInstance.mBuilder;
					mPlayerBlockPicker = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker;
                    mPlayerFrustrum = WorldScript.instance.localPlayerInstance.mPlayerFrustrum;
                    // These are cached here because Store and the later queued Build calls read
                    // them, not the live player instance.
                    mbOrientationFlags = WorldScript.instance.localPlayerInstance.GetOrientationFlags();

					int sFaceDirXMod = 0;
					int sFaceDirYMod = 0;
					int sFaceDirZMod = 0;

					// Turns the picker's face bit into a unit step along one axis, moving away
					// from the picked face; an unmatched value leaves all three steps at zero.
					if ( mPlayerBlockPicker.selectFaceDir == 2 )		//DOWN
					{
						sFaceDirYMod = -1;
					}
					if ( mPlayerBlockPicker.selectFaceDir == 1 )		//UP
					{
						sFaceDirYMod = 1;
					}
					if ( mPlayerBlockPicker.selectFaceDir == 16 )		//LEFT
					{
						sFaceDirXMod = 1;
					}
					if ( mPlayerBlockPicker.selectFaceDir == 32 )		//RIGHT
					{
						sFaceDirXMod = -1;
					}
					if ( mPlayerBlockPicker.selectFaceDir == 4 )		//FORWARD
					{
						sFaceDirZMod = 1;
					}
                    if (mPlayerBlockPicker.selectFaceDir == 8)		//BACK
                    {
                        sFaceDirZMod = -1;
                    }

                    int lnX = 0;
                    int lnY = 0;
                    int lnZ = 0;

                    int blocksBuilt = 0;


                    // Example: face UP, selectFaceY 10, player Y 13; cells at Y 10, 11 and 12 are
                    // stored, and at Y 13 the offset is zero and the line stops, giving 3 blocks.
                    for (var i = 0; i < 64; i++)
                    {
                        long blockXMod = mPlayerBlockPicker.selectFaceX + lnX;
                        long blockYMod = mPlayerBlockPicker.selectFaceY + lnY;
                        long blockZMod = mPlayerBlockPicker.selectFaceZ + lnZ;

                        // Turns the cell's position into an offset from the player's world
                        // position.
                        blockXMod -= WorldScript.mLocalPlayer.mnWorldX;
                        blockYMod -= WorldScript.mLocalPlayer.mnWorldY;
                        blockZMod -= WorldScript.mLocalPlayer.mnWorldZ;

                        // True once the line reaches the player's coordinate on the axis it
                        // travels; the other two axes have a zero step and are ignored.
                        bool choloPasao = false;

                        if (blockXMod == 0 && sFaceDirXMod != 0)
                        {
                            choloPasao = true;
                        }
                        if (blockYMod == 0 && sFaceDirYMod != 0)
                        {
                            choloPasao = true;
                        }
                        if (blockZMod == 0 && sFaceDirZMod != 0)
                        {
                            choloPasao = true;
                        }

                        if (choloPasao)
                        {
                            break;
                        }

                        if (WorldScript.meGameMode == eGameMode.eSurvival)
                        {
                            Segment lSegment = null;
                            // The same cell as blockXMod and its kin, but kept in world
                            // coordinates for the segment lookup.
                            long lnSegmentX = mPlayerBlockPicker.selectFaceX;
                            long lnSegmentY = mPlayerBlockPicker.selectFaceY ;
                            long lnSegmentZ = mPlayerBlockPicker.selectFaceZ;
                            lnSegmentX += lnX;
                            lnSegmentY += lnY;
                            lnSegmentZ += lnZ;
                            lSegment = WorldScript.instance.mPlayerFrustrum.GetSegment(lnSegmentX, lnSegmentY, lnSegmentZ);
                            if (lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed)
                            {
                                continue;
                            }

                            ushort lType = lSegment.GetCube(lnSegmentX, lnSegmentY, lnSegmentZ);
                            ushort lnValue = TerrainData.GetDefaultValue(lType);
                            float lrHardness = TerrainData.GetHardness(lType, lnValue);
                            // In survival, hitting a hard, machine or ore block ends the line;
                            // the blocks queued before it are still counted.
                            if (lrHardness >= SurvivalDigScript.mnHardnessLimit)
                            {
                                break;
                            }

                            if (CubeHelper.IsMachine(lType))
                            {
                                break;
                            }

                            if (CubeHelper.IsOre(lType))
                            {
                                break;
                            }
                        }
                        
                        // A cell refused by the permission check is neither stored nor counted,
                        // but the offsets below still advance past it.
                        if (BuildPermissionScript.instance.CanIBuild(mPlayer.mBuildType, mPlayer.mBuildValue))
                        {
                            Store(lnX, lnY, lnZ, mPlayer.mBuildType, mPlayer.mBuildValue);                        
                            Vector3 vPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mPlayerBlockPicker.selectFaceX + lnX, mPlayerBlockPicker.selectFaceY + lnY, mPlayerBlockPicker.selectFaceZ + lnZ);
                            vPos.x += .5f;
                            vPos.y += .5f;
                            vPos.z += .5f;
                            SuperBuildEffect.transform.position = vPos;
                            SuperBuildEffect.transform.rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 100), UnityEngine.Random.onUnitSphere);
                            // Five particles mark a queued cell; the actual placement in Update
                            // emits fifteen.
                            SuperBuildEffect.Emit(5);
                            blocksBuilt++;
                        }

                        lnX += sFaceDirXMod;
                        lnY += sFaceDirYMod;
                        lnZ += sFaceDirZMod;
                    }

                    // Reports the number of cells queued by this click, before any of them has
                    // been placed.
                    PlayerStats.instance.BuiltB2Me(blocksBuilt);                    
				}
			}
			else
			{
				mbBuild2MeActive = false;
			}
		}
	}

    /// <summary>
    /// Places one queued command, using the mBuilder and mPlayerFrustrum cached at the last click.
    /// </summary>
    void Build(SuperBuildCommand lCommand)
    {
        long lnBlockWorldX = lCommand.x;
        long lnBlockWorldY = lCommand.y;
        long lnBlockWorldZ = lCommand.z;

        // Orientation blocks take the flags packed at queue time; other blocks are also reported
        // to structure detection after placement.
        if (CubeHelper.UsesOrientation(lCommand.Type))
        {
            mBuilder.BuildOrientation(lnBlockWorldX, lnBlockWorldY, lnBlockWorldZ, lCommand.Type, lCommand.Val, lCommand.Flags);
        }
        else
        {
            mBuilder.Build(lnBlockWorldX, lnBlockWorldY, lnBlockWorldZ, lCommand.Type, lCommand.Val);
            StructureDetectionScript.instance.VoxelBuilt(mPlayerFrustrum, lnBlockWorldX, lnBlockWorldY, lnBlockWorldZ, lCommand.Type, lCommand.Val);
        }
    }

    /// <summary>
    /// Turns an offset from the picked face into world coordinates and queues the command at the
    /// front of the list with the build type and value passed in.
    /// </summary>
    void Store(long lnX, long lnY, long lnZ, ushort BuildType, ushort mBuildValue)
    {
        long lnBlockWorldX = mPlayerBlockPicker.selectFaceX;
        long lnBlockWorldY = mPlayerBlockPicker.selectFaceY;
        long lnBlockWorldZ = mPlayerBlockPicker.selectFaceZ;
        lnBlockWorldX += lnX;
        lnBlockWorldY += lnY;
        lnBlockWorldZ += lnZ;
        
        SuperBuildCommand lsc;
        lsc = new SuperBuildCommand();
        lsc.x = lnBlockWorldX;
        lsc.y = lnBlockWorldY;
        lsc.z = lnBlockWorldZ;
        lsc.Val = mBuildValue;
        lsc.Type = BuildType;
        // Face bits fill the low six bits and orientation the top two; for example face 4 with
        // orientation 1 gives 4 | 64 = 68.
        lsc.Flags = (byte)((byte)mPlayerBlockPicker.selectFaceDir | (byte)(mbOrientationFlags << 6));
        maQueuedSuperBuild.Insert(0, lsc);
    }


    /// <summary>
    /// Places a cell at once rather than queuing it, reading the player's current build type and
    /// value and packing the flags the same way as Store.
    /// </summary>
    void Build(long lnXMod, long lnYMod, long lnZMod)
    {
        long lnBlockWorldX = mPlayerBlockPicker.selectFaceX;
        long lnBlockWorldY = mPlayerBlockPicker.selectFaceY;
        long lnBlockWorldZ = mPlayerBlockPicker.selectFaceZ;
        lnBlockWorldX += lnXMod;
        lnBlockWorldY += lnYMod;
        lnBlockWorldZ += lnZMod;

        byte lFlags = (byte)((byte)mPlayerBlockPicker.selectFaceDir | (byte)(mbOrientationFlags << 6));

        if (CubeHelper.UsesOrientation(mPlayer.mBuildType))
        {
            mBuilder.BuildOrientation(lnBlockWorldX, lnBlockWorldY, lnBlockWorldZ, mPlayer.mBuildType, mPlayer.mBuildValue, lFlags);
        }
        else
        {
            mBuilder.Build(lnBlockWorldX, lnBlockWorldY, lnBlockWorldZ, mPlayer.mBuildType, mPlayer.mBuildValue);
            StructureDetectionScript.instance.VoxelBuilt(mPlayerFrustrum, lnBlockWorldX, lnBlockWorldY, lnBlockWorldZ, mPlayer.mBuildType, mPlayer.mBuildValue);
        }
    }
}
