/*
 * Base for power generators. Each low-frequency update caps stored power at the maximum, then
 * offers some to one of the six face-adjacent cells in turn. The amount is limited by the
 * consumer's rate and free capacity and by the generator's own rate, and it is deducted only when
 * the consumer accepts it.
 */
using UnityEngine;

public abstract class GeneratorEntity : MachineEntity
{
    public float mrCurrentPower = 0.0f;
    public float mrMaxPower = 1000.0f;
    public float mrTransferRate = 32.0f;

    /// <summary>
    /// Remainder 0..5 maps to -X, +X, -Y, +Y, -Z, +Z. It advances after every attempt, even a
    /// failed one, so each face gets one try per six updates with power stored.
    /// </summary>
    protected int mnRountRobinCount;

    public GeneratorEntity( eSegmentEntity type, SpawnableObjectEnum objectType, long x, long y, long z, ushort cube, byte flags, ushort value, Vector3 position, Segment segment ) :
        base( type, objectType, x, y, z, cube, flags, value, position, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
    }
    public override void LowFrequencyUpdate()
    {
        // So no one complains about stability:
        if (mrCurrentPower > mrMaxPower )
        {
            mrCurrentPower = mrMaxPower;
        }
        DistributePower();
    }
    protected void DistributePower()
    {
        // With no stored power the neighbour counter does not advance.
        if (mrCurrentPower <= 0.0f )
        {
            return;
        }

        long lTargetX = mnX;
        long lTargetY = mnY;
        long lTargetZ = mnZ;

        if (mnRountRobinCount % 6 == 0)
        {
            lTargetX--;
        }
        if (mnRountRobinCount % 6 == 1)
        {
            lTargetX++;
        }
        if (mnRountRobinCount % 6 == 2)
        {
            lTargetY--;
        }
        if (mnRountRobinCount % 6 == 3)
        {
            lTargetY++;
        }
        if (mnRountRobinCount % 6 == 4)
        {
            lTargetZ--;
        }
        if (mnRountRobinCount % 6 == 5)
        {
            lTargetZ++;
        }
        TransferPowerToAdjacentItem( lTargetX, lTargetY, lTargetZ);

        mnRountRobinCount++;
    }
    protected void TransferPowerToAdjacentItem( long checkX, long checkY, long checkZ)
    {
        Segment segment = AttemptGetSegment(checkX, checkY, checkZ);
        if (segment == null)
        {
            return;
        }

        ushort lType = segment.GetCube(checkX, checkY, checkZ);
        if (!CubeHelper.HasEntity( lType ) )
        {
            return;
        }

        PowerConsumerInterface lConsumer = segment.SearchEntity(checkX, checkY, checkZ)  as PowerConsumerInterface;
        if (lConsumer!=null && lConsumer.WantsPowerFromEntity(this) )
        {
            // Takes the smallest of stored power, consumer rate, mrTransferRate and free capacity.
            // Example: 100 stored, rate 5, own 32 and capacity 3 give 3.
            float transferAmount = mrCurrentPower;
            float maxDeliveryRate = lConsumer.GetMaximumDeliveryRate();
            float remainingPowerCapacity = lConsumer.GetRemainingPowerCapacity();
            if (transferAmount > maxDeliveryRate)
            {
                transferAmount = maxDeliveryRate;
            }

            if (transferAmount > mrTransferRate)
            {
                transferAmount = mrTransferRate;
            }

            if (transferAmount > remainingPowerCapacity)
            {
                transferAmount = remainingPowerCapacity;
            }

            // Zero amounts are skipped, and power is deducted only when DeliverPower returns true.
            if (transferAmount > 0.0f && lConsumer.DeliverPower( transferAmount ) )
            {
                mrCurrentPower -= transferAmount;
                MarkDirtyDelayed();
            }
        }
    }
}
