/*
 * Drives a monitor block that either shows a build guide for a reactor of a chosen size or, once
 * it finds a core, monitors it. The guide size cycles through SwitchBuildGuideSize, and its height
 * is shifted by the offset methods within half a pylon's height; each change sets mbGuideDirty and
 * asks for a save and a network update. While not linked, LowFrequencyUpdate looks along the
 * block's facing direction for a core cube at each size's distance and links to the first one it
 * finds. A deleted core sends the monitor back to the small guide.
 */
using System;
using UnityEngine;
using System.IO;

public class FusionPowerMonitor : MachineEntity
{
    /// <summary>
    /// The three guide states also tell GetCoreDiameter and GetPylonSize which size to use;
    /// Monitoring falls back to small in both.
    /// </summary>
    public enum OperatingState
    {
        BuildGuideSmall,
        BuildGuideMedium,
        BuildGuideLarge,
        Monitoring
    }

    public string mText;
    private bool mbLinkedToGO;
    public MBMState mLinkState;
    public OperatingState mOperatingState;
    public FusionPowerCore mCore;
    public int offset;

    public bool mbGuideDirty;

    /// <summary>
    /// World-space direction the block faces, taken from its rotation flags; it is recomputed on
    /// rotation and used to locate a core.
    /// </summary>
    public Vector3 mForwards;

    public FusionPowerMonitor(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue,
        bool fromDisk) :
        base(eSegmentEntity.FusionPowerMonitor, SpawnableObjectEnum.FusionPowerMonitor, x, y, z, cube, flags, lValue, Vector3.zero,
            segment)
    {
        this.mbNeedsLowFrequencyUpdate = true;
        this.mbNeedsUnityUpdate = true;

        this.mLinkState = MBMState.ReacquiringLink;
        mOperatingState = OperatingState.BuildGuideSmall;

        this.mbGuideDirty = true;
        offset = 0;

        Quaternion rotationQuaternion = SegmentCustomRenderer.GetRotationQuaternion(flags);
        mForwards = rotationQuaternion*Vector3.forward;
        mForwards.Normalize();

    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        this.mbLinkedToGO = false;
    }

    public override void OnDelete()
    {
    }

    public override void OnUpdateRotation(byte newFlags)
    {
        base.OnUpdateRotation(newFlags);

        Quaternion rotationQuaternion = SegmentCustomRenderer.GetRotationQuaternion(newFlags);
        mForwards = rotationQuaternion*Vector3.forward;
        mForwards.Normalize();
        this.mbGuideDirty = true;
    }

    public void SwitchBuildGuideSize()
    {
        // A monitoring block keeps its state; otherwise the size cycles small, medium, large and
        // back to small, with the offset reset because the new pylon may be shorter.
        if (mOperatingState == OperatingState.Monitoring)
            return;

        if (mOperatingState == OperatingState.BuildGuideSmall)
            mOperatingState = OperatingState.BuildGuideMedium;
        else if (mOperatingState == OperatingState.BuildGuideMedium)
            mOperatingState = OperatingState.BuildGuideLarge;
        else if (mOperatingState == OperatingState.BuildGuideLarge)
            mOperatingState = OperatingState.BuildGuideSmall;

        offset = 0;
        this.mbGuideDirty = true;
        MarkDirtyDelayed();
        this.RequestImmediateNetworkUpdate();
    }

    public int GetCoreDiameter()
    {
        if (mOperatingState == OperatingState.BuildGuideSmall)
        {
            return FusionPowerCore.GetDiameter(FusionPowerCore.Size.Small);
        }
        else if (mOperatingState == OperatingState.BuildGuideMedium)
        {
            return FusionPowerCore.GetDiameter(FusionPowerCore.Size.Medium);
        }
        else if (mOperatingState == OperatingState.BuildGuideLarge)
        {
            return FusionPowerCore.GetDiameter(FusionPowerCore.Size.Large);
        }
        return FusionPowerCore.GetDiameter(FusionPowerCore.Size.Small);
    }

    public int GetPylonSize()
    {
        if (mOperatingState == OperatingState.BuildGuideSmall)
        {
            return FusionPowerPylon.GetPylonSize(FusionPowerCore.Size.Small);
        }
        else if (mOperatingState == OperatingState.BuildGuideMedium)
        {
            return FusionPowerPylon.GetPylonSize(FusionPowerCore.Size.Medium);
        }
        else if (mOperatingState == OperatingState.BuildGuideLarge)
        {
            return FusionPowerPylon.GetPylonSize(FusionPowerCore.Size.Large);
        }
        return FusionPowerPylon.GetPylonSize(FusionPowerCore.Size.Small);
    }

    public void IncreaseBuildGuideOffset()
    {
        // Offset is clamped to plus or minus pylonSize/2, e.g. a medium pylon of 9 gives -4..4;
        // the guide is still flagged dirty when the offset is already at the limit.
        int halfPylonSize = GetPylonSize()/2;
        if (offset < halfPylonSize)
            ++offset;

        this.mbGuideDirty = true;
        MarkDirtyDelayed();
        this.RequestImmediateNetworkUpdate();
    }

    public void DecreaseBuildGuideOffset()
    {
        int halfPylonSize = GetPylonSize() / 2;
        if (offset > -halfPylonSize)
            --offset;

        this.mbGuideDirty = true;
        MarkDirtyDelayed();
        this.RequestImmediateNetworkUpdate();
    }

    public override void LowFrequencyUpdate()
    {
        // A linked monitor does no searching; only the deleted-core check below runs.
        if (mOperatingState == OperatingState.Monitoring && mLinkState == MBMState.Linked)
        {
        }
        else
        {
            // Probe height is the monitor's Y plus the guide offset, so the block only finds a
            // core level with that offset.
            long pylonCenter = mnY + offset;
            for (int coreSize = 0; coreSize < 3; coreSize++)
            {
                int diameter = FusionPowerCore.GetDiameter((FusionPowerCore.Size) coreSize);
                // The distance is diameter/2 + 2 along the facing direction, the same distance the
                // core distributes power to: small gives 5/2+2 = 4, so facing +Z probes 4 cubes
                // ahead. The result is rounded to whole cubes.
                Vector3 coreOffset = mForwards * (diameter / 2 + 2);
                long x = mnX + Mathf.RoundToInt(coreOffset.x);
                long z = mnZ + Mathf.RoundToInt(coreOffset.z);

                Segment s = AttemptGetSegment(x, pylonCenter, z);
                // An unloaded segment ends the whole scan for this tick, including the fall-back
                // below.
                if (s == null)
                    return;
                ushort lCube = s.GetCube(x, pylonCenter, z);
                if (lCube == (ushort)eCubeTypes.FusionReactor)
                {
                    FusionPowerCore core = s.FetchEntity(eSegmentEntity.FusionPowerCore, x, pylonCenter, z) as FusionPowerCore;
                    if (core != null)
                    {
                        mOperatingState = OperatingState.Monitoring;
                        this.mbGuideDirty = true;
                        MarkDirtyDelayed();
                        this.RequestImmediateNetworkUpdate();
                        mCore = core;
                        mLinkState = MBMState.Linked;
                        return;
                    }
                }
            }
            // A monitoring state that found no core at all falls back to the small build guide.
            if (mOperatingState == OperatingState.Monitoring)
            {
                offset = 0;
                mOperatingState = OperatingState.BuildGuideSmall;
                this.mbGuideDirty = true;
                MarkDirtyDelayed();
                this.RequestImmediateNetworkUpdate();
            }
        }
        // Runs every tick, linked or not; a core flagged mbDelete drops the link and resets the
        // guide to small with zero offset.
        if (this.mLinkState == MBMState.Linked && this.mCore != null && this.mCore.mbDelete)
        {
            this.mLinkState = MBMState.Delinked;
            this.mCore = null;
            offset = 0;
            mOperatingState = OperatingState.BuildGuideSmall;
            this.mbGuideDirty = true;
            MarkDirtyDelayed();
            this.RequestImmediateNetworkUpdate();
        }
    }

    public override void UnitySuspended()
    {
    }

    public override void UnityUpdate()
    {
    }

    public override bool ShouldSave()
    {
        return true;
    }


    /// <summary>
    /// Only the state and offset are saved. Read marks the guide dirty, and LowFrequencyUpdate
    /// rebuilds the link, dropping a saved Monitoring state back to the small guide if no core is
    /// found.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write((int)this.mOperatingState);
        writer.Write(offset);
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        this.mOperatingState = (OperatingState)reader.ReadInt32();
        offset = reader.ReadInt32();
        this.mbGuideDirty = true;
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }
}
