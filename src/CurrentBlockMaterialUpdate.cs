/*
 * Holds a static handle to this GameObject and passes cube ids, values or custom designs to
 * SetUVOnCubeToTerrainIndex, which changes the object's mesh and UVs to show the current block.
 */
using UnityEngine;

public class CurrentBlockMaterialUpdate : MonoBehaviour
{

    public Material CurrentBlockMat;

    public static CurrentBlockMaterialUpdate instance;

    void Awake()
    {
        instance = this;
        SetUVOnCubeToTerrainIndex.StoreCubeMesh(gameObject);
    }

    public void SetMesh(CustomObjectDesign design)
    {
        SetUVOnCubeToTerrainIndex.SetCustom(design, gameObject);
        // Unlocks the achievement on every SetMesh call, not only the first.
        Achievements.instance.UnlockAchievement(Achievements.eAchievements.eBigVersionLittleVersion);
    }

    public void SetMaterial(int lnCubeId, ushort cubeValue)
    {
        SetUVOnCubeToTerrainIndex.SetUVAndOverrideStaticMesh(lnCubeId, cubeValue, gameObject);
    }
}
