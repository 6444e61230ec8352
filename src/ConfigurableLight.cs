/*
 * Holds one placed light's settings (intensity, range, RGB colour, shadow mode) as a segment
 * entity and applies them to the Light on its spawned torch model. Each setter ignores an
 * unchanged value; otherwise it stores the value, sets lightDirty and calls MarkDirtyDelayed,
 * which also asks for an immediate network update. UnityUpdate copies the stored values onto the
 * Light once the model exists, then clears the flag. Saves and network updates share one byte
 * layout, and Read sets lightDirty so loaded values reach the Light.
 */
using UnityEngine;
using System.IO;
using Pumpkin.Collections;

public class ConfigurableLight : SegmentEntity
{
	public float mIntensity = 1.0f;
	public float mRange = 10.0f;
	public LightShadows mShadows;
	
	public float mrRed = 1.0f;
	public float mrGreen = 1.0f;
	public float mrBlue = 1.0f;

	/// <summary>
	/// Set by every setter, SpawnGameObject and Read, and cleared only in UnityUpdate after a
	/// successful copy, so changes made before the model exists wait until it does.
	/// </summary>
	private bool lightDirty = false;

    private byte flags;
	
	public ConfigurableLight(Segment segment, long x, long y, long z, byte flags, ushort lValue)
		: base(eSegmentEntity.ConfigurableLight, x, y, z, Vector3.zero, segment)
	{
		mbNeedsUnityUpdate = true;
        this.flags = flags;
	}

	public override void SpawnGameObject()
	{
        mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.StaticModel, SpawnableObjectEnum.TorchFloor, mnX, mnY, mnZ, this.flags, null);
		// A freshly spawned model's Light has none of the stored values yet, so the flag forces
		// UnityUpdate to apply them.
		lightDirty = true;
	}
	
	public override void DropGameObject()
	{
		SpawnableObjectManagerScript.instance.ClearObject(mWrapper);
		mWrapper = null;
	}

	public void SetIntensity(float intensity)
	{
		// Exact float comparison: an equal value skips both the dirty flag and the network update.
		if (mIntensity == intensity)
			return;
		mIntensity = intensity;
		this.lightDirty = true;
		this.MarkDirtyDelayed ();
	}
	
	public void SetRange(float range)
	{
		if (mRange == range)
			return;
		mRange = range;
		this.lightDirty = true;
		this.MarkDirtyDelayed ();
	}
	
	public void SetShadows(LightShadows lShadows)
	{
		if (mShadows == lShadows)
			return;
		mShadows = lShadows;
		this.lightDirty = true;
        this.MarkDirtyDelayed ();
	}
	
	public void SetColor(float lrRed, float lrGreen, float lrBlue)
	{
		if (mrRed == lrRed && mrGreen == lrGreen && mrBlue == lrBlue)
			return;
		mrRed = lrRed;
		mrGreen = lrGreen;
		mrBlue = lrBlue;
		this.lightDirty = true;
		this.MarkDirtyDelayed ();
	}

	public override void UnityUpdate()
	{
		if (lightDirty && mWrapper != null && mWrapper.mbHasGameObject)
		{
            // Only the first game object in the wrapper is read for its Light component.
            GameObject lObject = mWrapper.mGameObjectList[0];
			lObject.GetComponent<Light>().intensity = mIntensity;
			lObject.GetComponent<Light>().shadows = mShadows;
			lObject.GetComponent<Light>().range = mRange;
			lObject.GetComponent<Light>().color = new Color(mrRed, mrGreen, mrBlue);
			lightDirty = false;
			// Runs on every successful apply, not only the first.
			Achievements.instance.UnlockAchievement(Achievements.eAchievements.ePlaceALight, false);
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}
	
	public override void Write(BinaryWriter writer)
	{
		// Layout is five 4-byte floats then the shadow mode as an Int32, 24 bytes in all; Read
		// must consume them in this exact order.
		writer.Write (mIntensity);
		writer.Write (mRange);
		writer.Write (mrRed);
		writer.Write (mrGreen);
		writer.Write (mrBlue);
		writer.Write ((int)mShadows);
	}
	
	public override void Read(BinaryReader reader, int entityVersion)
	{
		// entityVersion is not consulted; every version is read with the same layout.
		this.mIntensity = reader.ReadSingle();
		this.mRange = reader.ReadSingle();
		this.mrRed = reader.ReadSingle();
		this.mrGreen = reader.ReadSingle();
		this.mrBlue = reader.ReadSingle();
		this.mShadows = (LightShadows)reader.ReadInt32();
		this.lightDirty = true;
	}

    /// <summary>
    /// Sends the change to the network at once before the base class's delayed marking.
    /// </summary>
    public override void MarkDirtyDelayed()
    {
        this.RequestImmediateNetworkUpdate();
        base.MarkDirtyDelayed();
	}

	public override void WriteNetworkUpdate(BinaryWriter writer)
	{
		// The network payload is byte-for-byte the save format, so both ends decode it with Read.
		this.Write (writer);
	}
	
	public override void ReadNetworkUpdate(BinaryReader reader)
	{
		// Read also sets lightDirty, so the next UnityUpdate applies the received values.
		this.Read(reader, this.GetVersion());
		mbNetworkUpdated = true;
	}
}
