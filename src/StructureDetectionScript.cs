/*
 * Reacts to a newly built voxel by its cube type. A Workshop cube starts a search for a second
 * Workshop cube on a diagonal at the same height; if the pair does not overlap an existing
 * workshop, the area becomes a floored, walled room with doorways and a workshop entity is
 * created. A MachineBase cube is routed by its value to the matching multiblock machine's
 * completion check. The constructor sets the static instance.
 */
using UnityEngine;
using System;

public class StructureDetectionScript
{
    public static StructureDetectionScript instance;

    public StructureDetectionScript()
    {
        instance = this;
    }

    /// <summary>
    /// A null frustrum is logged and ignored; cube types other than Workshop and MachineBase do
    /// nothing.
    /// </summary>
    public void VoxelBuilt(WorldFrustrum frustrum, long x, long y, long z, ushort lType, ushort lValue)
    {
        if (frustrum == null)
        {
            UnityEngine.Debug.LogWarning("Cannot do StructureDetection::VoxelBuilt, frustrum is null");
            return;
        }

        switch (lType)
        {
            case eCubeTypes.Workshop: CheckForWorkshopBuild(frustrum, x, y, z); break;
            case eCubeTypes.MachineBase: CheckForMultiblockMachine(frustrum, x, y, z, lValue); break;
        }
    }

    /// <summary>
    /// Searches the four horizontal diagonals up to 7 cubes from the new Workshop cube for a second
    /// one at the same height. The pair marks opposite corners of a square footprint whose side is
    /// the diagonal distance plus one, so sides run from 2 to 8. The scan starts at x = -7, and the
    /// first pair that passes the overlap check is built.
    /// </summary>
    void CheckForWorkshopBuild(WorldFrustrum frustrum, long lnX, long lnY, long lnZ)
    {
        for (int x = -7; x < 8; x++)
        {
            for (int z = -7; z < 8; z++)
            {
                if (x == 0 && z == 0)
                    continue;
                // Only offsets with |x| == |z| lie on a diagonal, so (3, -3) qualifies but (3, 2)
                // does not.
                if (Math.Abs(x) != Math.Abs(z))
                    continue;
                long cornerX = x + lnX;
                long cornerZ = z + lnZ;

                ushort type = frustrum.GetCube(cornerX, lnY, cornerZ);
                if (type == eCubeTypes.Workshop)
                {
                    int side = Math.Abs(x) + 1;

                    if (side > 8) // impossible through normal usage
                        throw new Exception("impossible workshop created: size " + side);

                    UnityEngine.Debug.Log("Creating workshop of size " + side);

                    // build starting and corner block
                    long workshopX = lnX;
                    long workshopZ = lnZ;

                    // The footprint's minimum corner takes the smaller coordinate on each axis.
                    // For example, markers at (10, 10) and (13, 7) give offset (3, -3) and side 4,
                    // and the footprint covers X 10..13 and Z 7..10.
                    if (cornerX < workshopX)
                        workshopX = cornerX;
                    if (cornerZ < workshopZ)
                        workshopZ = cornerZ;

                    // An overlapping pair is skipped, and the scan keeps looking for another
                    // diagonal partner.
                    if (CustomObjectManager.instance.mWorkshopManager.CheckOverlap(workshopX, lnY, workshopZ, side))
                        continue;
                    Achievements.instance.BuiltWorkShop(side);

                    // Both marker cubes are cleared before the structure is built.
                    frustrum.Build(lnX, lnY, lnZ, eCubeTypes.Nothing);
                    frustrum.Build(cornerX, lnY, cornerZ, eCubeTypes.Nothing);

                    // add floor
                    for (int i = 0; i < side; ++i)
                    {
                        for (int j = 0; j < side; ++j)
                        {
                            long buildX = workshopX + i;
                            long buildZ = workshopZ + j;
                            // Lays a side × side floor of StructuralTech one level below the
                            // markers.
                            frustrum.Build(buildX, lnY - 1, buildZ, eCubeTypes.StructuralTech);
                        }
                    }

                    // The X walls stand just outside the footprint at workshopX - 1 and workshopX
                    // + side; they span its Z range and are side cubes tall.
                    long baseX = workshopX - 1;

                    // add left and right walls
                    for (int i = 0; i < side; ++i)
                    {
                        long buildX = baseX;
                        long buildZ = workshopZ + i;
                        for (int j = 0; j < side; ++j)
                        {
                            // Skipping the end columns and the bottom two rows leaves a doorway 2
                            // high and side - 2 wide in each wall, which is 2 × 2 for side 4.
                            if (i > 0 && i < side - 1 && j < 2)
                            {
                                frustrum.Build(buildX, lnY + j, buildZ, eCubeTypes.Nothing);
                                frustrum.Build(buildX + side + 1, lnY + j, buildZ, eCubeTypes.Nothing);
                            }
                            else
                            {
                                frustrum.Build(buildX, lnY + j, buildZ, eCubeTypes.StructuralTech);
                                frustrum.Build(buildX + side + 1, lnY + j, buildZ, eCubeTypes.StructuralTech);
                            }
                        }
                    }

                    // The Z walls mirror the X walls at workshopZ - 1 and workshopZ + side, with
                    // the same doorway rule.
                    long baseZ = workshopZ - 1;
                    // add forward and backward walls
                    for (int i = 0; i < side; ++i)
                    {
                        long buildX = workshopX + i;
                        long buildZ = baseZ;
                        for (int j = 0; j < side; ++j)
                        {
                            if (i > 0 && i < side - 1 && j < 2)
                            {
                                frustrum.Build(buildX, lnY + j, buildZ + side + 1, eCubeTypes.Nothing);
                                frustrum.Build(buildX, lnY + j, buildZ, eCubeTypes.Nothing);
                            }
                            else
                            {
                                frustrum.Build(buildX, lnY + j, buildZ + side + 1, eCubeTypes.StructuralTech);
                                frustrum.Build(buildX, lnY + j, buildZ, eCubeTypes.StructuralTech);
                            }
                        }
                    }

                    // clear the interior
                    for (int buildXOffset = 0; buildXOffset < side; ++buildXOffset)
                    {
                        for (int buildZOffset = 0; buildZOffset < side; ++buildZOffset)
                        {
                            // Clears a volume side cubes tall above the floor, starting at the
                            // marker row.
                            for (int buildYOffset = 0; buildYOffset < side; ++buildYOffset)
                            {
                                frustrum.Build(workshopX + buildXOffset, lnY + buildYOffset, workshopZ + buildZOffset, eCubeTypes.Nothing);
                            }
                        }
                    }

                    // create workshop
                    EntityManager.instance.CreateWorkshop(frustrum, workshopX, lnY, workshopZ, side, 4);

                    // Returning after the first build means one Workshop cube can trigger at most
                    // one workshop.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Chooses a per-machine completion check from the MachineBase value and passes it the placed
    /// cube's position; unlisted values only log an error.
    /// </summary>
    void CheckForMultiblockMachine(WorldFrustrum frustrum, long x, long y, long z, ushort lValue)
    {
        switch (lValue)
        {
            case eMachineBaseTypes.RefineryReactorVat: RefineryReactorVat.CheckRefineryReactorVat(frustrum, x, y, z); break;
            case eMachineBaseTypes.JetHousing: JetTurbineGenerator.CheckHousing(frustrum, x, y, z); break;
            case eMachineBaseTypes.JetIntake: JetTurbineGenerator.CheckIntake(frustrum, x, y, z); break;
            case eMachineBaseTypes.AdvancedLab: Laboratory.CheckLaboratory(frustrum, x, y, z); break;
            case eMachineBaseTypes.T4Transmitter: OrbitalEnergyTransmitter.CheckForCompletedMachine(frustrum, x, y, z); break;
            case eMachineBaseTypes.T4Battery: T4_Battery.CheckForCompletedMachine(frustrum, x, y, z); break;
            case eMachineBaseTypes.T5Battery: T5_Battery.CheckForCompletedMachine(frustrum, x, y, z); break;
            case eMachineBaseTypes.AdvancedSolarArray: Solar_MK2.CheckForCompletedMachine(frustrum, x, y, z); break;
			case eMachineBaseTypes.T4Turret: T4_Turret.CheckForCompletedMachine(frustrum, x, y, z); break;
			case eMachineBaseTypes.T5Fusion: FusionPowerPylon.CheckForCompletedMachine(frustrum, x, y, z); break;
            case eMachineBaseTypes.GeothermalGenerator: GeothermalGenerator.CheckForCompletedMachine( frustrum, x, y, z ); break;
			case eMachineBaseTypes.MBOreExtractorDrill: MBOreExtractorDrill.CheckForCompletedMachine(frustrum, x, y, z); break;
			case eMachineBaseTypes.MBOreExtractorMotor: MBOreExtractorMotor.CheckForCompletedMachine(frustrum, x, y, z); break;
			case eMachineBaseTypes.T5Blastfurnace: BlastFurnace.CheckForCompletedMachine( frustrum, x, y, z ); break;
			case eMachineBaseTypes.T5ContinuousCastingBasin: ContinuousCastingBasin.CheckForCompletedMachine( frustrum, x, y, z ); break;
			case eMachineBaseTypes.T4Conduit: T4_Conduit.CheckForCompletedMachine( frustrum, x, y, z ); break;
			case eMachineBaseTypes.T5CargoLiftController: CargoLiftController.CheckForCompletedMachine( frustrum, x, y, z ); break;
			case eMachineBaseTypes.T5SpiderBotBudget: SpiderBotBase.CheckForCompletedMachine( frustrum, x, y, z ); break;

            default: UnityEngine.Debug.LogError("Error, unhandled machine block type " + lValue); break;
        }
    }
}
