/*
 * Stores power delivered through the power-consumer interface, or copied from a charged item when
 * placed, and turns it into an integer charge level using a base-10 logarithm. LightFuse primes
 * it, and the low-frequency update then counts the fuse down. At zero, on the server, it either
 * ignites a nearby fusion core that is waiting for ignition or blasts a radius of five blocks per
 * level. Deleting an unprimed charge drops an item holding its raw power, while deleting a lit one
 * detonates it.
 */
using System.IO;
using System.Threading;
using UnityEngine;

public class ChargeExplosive : MachineEntity, BuildByItemInterface, PowerConsumerInterface
{
	public const float CHARGE_EXPONENT = 10f;

	public const float POWER_TRANSFER_RATE = 12500f;

	public const int EXPLOSION_RADIUS_PER_LEVEL = 5;

	public const float FUSE_TIME = 5f;

	public float mrCurrentPower;

	public float mrChargeLevel;

	public bool mbPrimed;

	public float mrFuse;

	public float mrSavePower;

	public bool mbCheckedForCore;

	public FusionPowerCore mCore;

	public ChargeExplosive(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
		: base(eSegmentEntity.ChargeExplosive, SpawnableObjectEnum.ChargeExplosive, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbCheckedForCore = false;
	}

	private void CalculateChargeLevel()
	{
		int lnPreviousLevel = (int)mrChargeLevel;
		// Level is floor(log10(power) - 1): 12500 power gives 4.097 - 1, floored to 3. Zero power
		// yields negative infinity, which the clamp below raises to 0.
		mrChargeLevel = Mathf.Floor(Mathf.Log(mrCurrentPower, CHARGE_EXPONENT) - 1f);
		if ((int)mrChargeLevel != lnPreviousLevel)
		{
			MarkDirtyDelayed();
		}
		// Marks dirty only after power has grown more than 1000 past the last marked value, so
		// small deliveries do not each trigger a save.
		if (mrCurrentPower > mrSavePower + 1000f)
		{
			mrSavePower = mrCurrentPower;
			MarkDirtyDelayed();
		}
		if (mrChargeLevel < 0f)
		{
			mrChargeLevel = 0f;
		}
		// The level is capped at 10.
		if (mrChargeLevel > CHARGE_EXPONENT)
		{
			mrChargeLevel = CHARGE_EXPONENT;
		}
	}

	public void LightFuse()
	{
		if (!mbPrimed)
		{
			mbPrimed = true;
			// Fuse time is 5 seconds plus 0.66 per level, so level 3 gives 6.98 seconds.
			mrFuse = 5f + mrChargeLevel * 0.66f;
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			// The segment must be queued, or its low-frequency update would never run the
			// countdown.
			if (!mSegment.mbIsQueuedForUpdate)
			{
				WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
			}
			MarkDirtyDelayed();
			RequestImmediateNetworkUpdate();
		}
	}

	public override void OnDelete()
	{
		base.OnDelete();
		// An unprimed charge refunds its raw power, not its level, so the item keeps its full
		// charge.
		if (!mbPrimed && WorldScript.mbIsServer)
		{
			ItemBase itemBase = ItemManager.SpawnItem(ItemEntries.ChargeableExplosive);
			((ItemCharge)itemBase).mChargeLevel = mrCurrentPower;
			ItemManager.instance.DropItem(itemBase, mnX, mnY, mnZ, Vector3.zero);
		}
		else if (mrFuse > 0f && WorldScript.mbIsServer)
		{
			Explode();
		}
	}

	public override void LowFrequencyUpdate()
	{
		if (mbPrimed && mrFuse > 0f)
		{
			// The core search runs once per priming, on the first countdown tick.
			if (!mbCheckedForCore)
			{
				CheckForFusionCore();
			}
			mrFuse -= LowFrequencyThread.mrPreviousUpdateTimeStep;
			if (mrFuse <= 0f && WorldScript.mbIsServer)
			{
				if (mCore != null && mCore.mOperatingState == FusionPowerCore.OperatingState.WaitingForIgnition)
				{
					IgniteCore();
				}
				else
				{
					Explode();
				}
			}
		}
	}

	private void CheckForFusionCore()
	{
		// Scans a 7x7x7 cube around the charge, skipping its own cell. Hitting an unloaded segment
		// or a missing core entity returns without setting the flag, so the scan retries on the
		// next tick.
		for (int i = -3; i <= 3; i++)
		{
			for (int j = -3; j <= 3; j++)
			{
				for (int k = -3; k <= 3; k++)
				{
					if (i != 0 || j != 0 || k != 0)
					{
						long lnCheckX = mnX + i;
						long lnCheckY = mnY + j;
						long lnCheckZ = mnZ + k;
						Segment segment = AttemptGetSegment(lnCheckX, lnCheckY, lnCheckZ);
						if (segment == null)
						{
							return;
						}
						ushort cube = segment.GetCube(lnCheckX, lnCheckY, lnCheckZ);
						if (cube == eCubeTypes.FusionPowerCore)
						{
							SegmentEntity segmentEntity = segment.FetchEntity(eSegmentEntity.FusionPowerCore, lnCheckX, lnCheckY, lnCheckZ);
							FusionPowerCore fusionPowerCore = segmentEntity as FusionPowerCore;
							if (fusionPowerCore == null)
							{
								return;
							}
							mCore = fusionPowerCore;
							mbCheckedForCore = true;
							return;
						}
					}
				}
			}
		}
		mbCheckedForCore = true;
	}

	private void IgniteCore()
	{
		// This runs before the level check, so it happens even when the charge is too weak to
		// ignite the core.
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 1, 0);
		int requiredChargeLevel = FusionPowerCore.GetRequiredChargeLevel(mCore.mSize);
		if (mrChargeLevel >= requiredChargeLevel)
		{
			mCore.Ignite();
		}
	}

	private void Explode()
	{
		// Level 3 gives a radius of 15.
		int radius = (int)(mrChargeLevel * 5f);
		if (mrChargeLevel > 0f)
		{
			bool lbExploded;
			// Retries every 100 ms until the world accepts the explosion, blocking the calling
			// thread meanwhile.
			do
			{
				lbExploded = WorldScript.instance.Explode(mnX, mnY, mnZ, radius);
				if (!lbExploded)
				{
					Thread.Sleep(100);
				}
			}
			while (!lbExploded);
		}
		else
		{
			WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 1, 0);
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Field order must match Read.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		writer.Write(mrCurrentPower);
		writer.Write(mbPrimed);
		writer.Write(mrFuse);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mrCurrentPower = reader.ReadSingle();
		mbPrimed = reader.ReadBoolean();
		mrFuse = reader.ReadSingle();
		// The level is not saved; it is always derived again from power.
		CalculateChargeLevel();
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public float GetRemainingPowerCapacity()
	{
		// Capacity is unlimited; intake is bounded only by the delivery rate, and
		// WantsPowerFromEntity refuses power once primed.
		return float.MaxValue;
	}

	public float GetMaximumDeliveryRate()
	{
		return POWER_TRANSFER_RATE;
	}

	public float GetMaxPower()
	{
		return float.MaxValue;
	}

	public bool DeliverPower(float amount)
	{
		mrCurrentPower += amount;
		CalculateChargeLevel();
		return true;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return !mbPrimed;
	}

	public void ApplyBuildItem(ItemBase item)
	{
		if (item.mType == ItemType.ItemCharge)
		{
			// The item's charge replaces any stored power rather than adding to it.
			mrCurrentPower = ((ItemCharge)item).mChargeLevel;
			CalculateChargeLevel();
			MarkDirtyDelayed();
			RequestImmediateNetworkUpdate();
		}
	}
}
