/*
 * Holds one custom-object design: a cubic grid of cells stored as three parallel flat arrays (cube
 * type, flags, value), a name and creator tag, a list of behaviours, flags derived from those
 * behaviours, and file and mesh bookkeeping. A design built from a filename is a stub with no
 * arrays until Init allocates them, while the dimension constructor allocates them at once.
 * Behaviours are kept both in a priority-sorted list and in a dictionary keyed by kind, and each
 * behaviour mutator updates both. CalcBooleans has to be rerun after behaviours change before the
 * static, dynamic, entity and unified flags reflect the change.
 */
using UnityEngine;
using System.Collections.Generic;

public class CustomObjectDesign
{
    /// <summary>
    /// Creates a stub: mbInited stays false, and the cell arrays and behaviour collections stay
    /// null until Init is called. DeserialiseDesign calls Init with the dimension read from the
    /// file.
    /// </summary>
    public CustomObjectDesign(string filename, int id)
    {
        mId = id;
        mnDim = 0;
        mFileName = filename;
        mCreatorTag = string.Empty;
        mName = string.Empty;
        mUsageState = eCustomObjectUsageState.Normal;
        mbHasEntity = false;
    }

    /// <summary>
    /// Allocates dim³ cells at once and marks the design inited, so any later Init call must pass
    /// the same dim.
    /// </summary>
    public CustomObjectDesign(int dim)
    {
        mId = -1;
        mnDim = dim;

        maCubes = new ushort[mnDim* mnDim* mnDim];
        maFlags = new byte[mnDim * mnDim * mnDim];
        maValues = new ushort[mnDim * mnDim * mnDim];

        mCreatorTag = string.Empty;
        mName = string.Empty;
        mBehaviours = new List<CustomObjectBehaviour>();
        mBehaviourDict = new Dictionary<eCustomObjectBehaviours, CustomObjectBehaviour>();

        mUsageState = eCustomObjectUsageState.Normal;

        mbInited = true;
        mbHasEntity = false;
        mbHasAnyBehaviour = false;
    }

    /// <summary>
    /// A second call with the same dimension returns at once and leaves the arrays, name and
    /// behaviours as they were. A call with a different dimension throws.
    /// </summary>
    public void Init(int dim)
    {
        if(mbInited)
        {
            // Can't change size of cubes that're already allocated
            if (dim != mnDim)
                throw new AssertException("Can't re-init a design to a different dimension");

            return;
        }
        mnDim = dim;

        // Cells are laid out as index = y*dim*dim + z*dim + x, matching GetCube. For dim 4 that
        // gives 64 cells.
        maCubes = new ushort[mnDim * mnDim * mnDim];
        maFlags = new byte[mnDim * mnDim * mnDim];
        maValues = new ushort[mnDim * mnDim * mnDim];

        mCreatorTag = string.Empty;
        mName = string.Empty;
        mBehaviours = new List<CustomObjectBehaviour>();
        mBehaviourDict = new Dictionary<eCustomObjectBehaviours, CustomObjectBehaviour>();

        mUsageState = eCustomObjectUsageState.Normal;

        mbInited = true;
        mbHasEntity = false;
        mbHasAnyBehaviour = false;
    }

    public void CleanUp()
    {
        mBehaviours = null;
        mBehaviourDict = null;
        maCubes = null;
        maFlags = null;

        if (mbHasMesh)
        {
            DropMeshes();
        }
    }

    /// <summary>
    /// Requires mDynamicMeshes to be non-null. CleanUp calls this only when mbHasMesh is set, and
    /// null slots are skipped.
    /// </summary>
    public void DropMeshes()
    {
        for(int j = 0; j < mDynamicMeshes.Length; ++j)
        {
            Mesh m = mDynamicMeshes[j];
            if (m != null)
                GameObject.Destroy(m);
        }

        mbHasMesh = false;
    }

    /// <summary>
    /// The parameter shadows the field, which is why this.mName is used. The name is stored before
    /// GetDesignFilename is called, so the manager receives the design with its new name. The
    /// resulting filename waits in mNewFileName until SaveDesign renames the files.
    /// </summary>
    public void ChangeName(string mName)
    {
        this.mName = mName;
        mNewFileName = CustomObjectManager.instance.GetDesignFilename(this);
        mbNameChanged = true;
    }

    /// <summary>
    /// Updates the existing entry for this kind in place, or adds a new one to both the list and
    /// the dictionary, and then re-sorts the list by priority. CalcBooleans is not run here.
    /// </summary>
    public void SetBehaviour(eCustomObjectBehaviours b, float size, float speed)
    {
        CustomObjectBehaviour behaviour;
        if(mBehaviourDict.TryGetValue(b, out behaviour))
        {
            behaviour.mSize = size;
            behaviour.mSpeed = speed;
        }
        else
        {
            behaviour = new CustomObjectBehaviour();
            behaviour.mBehaviour = b;
            behaviour.mSize = size;
            behaviour.mSpeed = speed;
            mBehaviours.Add(behaviour);
            mBehaviourDict.Add(b, behaviour);
        }        
        mbHasAnyBehaviour = true;

        SortBehaviour();
    }

    public void DeleteBehaviour(eCustomObjectBehaviours b)
    {
        if(!mBehaviourDict.ContainsKey(b))
        {
            return;
        }
        // Only the first list entry of this kind is removed; the dictionary allows at most one
        // entry per kind.
        mBehaviourDict.Remove(b);
        for (int i = 0; i < mBehaviours.Count; i++)
        {
            if (mBehaviours[i].mBehaviour == b)
            {
                mBehaviours.RemoveAt(i);
                break;
            }
        }
        if(mBehaviours.Count == 0)
        {
            mbHasAnyBehaviour = false;
        }

        SortBehaviour();
    }

    internal void ClearBehaviour()
    {
        mBehaviours.Clear();
        mBehaviourDict.Clear();
        mbHasAnyBehaviour = false;
    }

    /// <summary>
    /// Each entry is cloned, so later edits to either design do not affect the other. Entries are
    /// copied in the source's order without re-sorting, and the behaviour and entity flags are
    /// taken from the source rather than recomputed.
    /// </summary>
    internal void CopyBehaviour(CustomObjectDesign existingType)
    {
        mBehaviours.Clear();
        mBehaviourDict.Clear();
        int count = existingType.mBehaviours.Count;
        for(int i = 0; i < count; i++)
        {
            CustomObjectBehaviour behaviour = existingType.mBehaviours[i].Clone();
            mBehaviours.Add(behaviour);
            mBehaviourDict.Add(behaviour.mBehaviour, behaviour);
        }
        mbHasAnyBehaviour = existingType.mbHasAnyBehaviour;
        mbHasEntity = existingType.mbHasEntity;
    }

    public bool HasBehaviour(eCustomObjectBehaviours b)
    {
        return mBehaviourDict.ContainsKey(b);
    }

    public CustomObjectBehaviour GetBehaviour(eCustomObjectBehaviours b)
    {
        CustomObjectBehaviour behaviour = null;
        mBehaviourDict.TryGetValue(b, out behaviour);

        return behaviour;
    }

    internal void SortBehaviour()
    {
        mBehaviours.Sort(CompareBehaviour);
    }

    /// <summary>
    /// Priorities lie between 10 and 999999, so the subtraction cannot overflow. RotateCCW against
    /// Big gives 10 - 50 = -40, which places RotateCCW first.
    /// </summary>
    private int CompareBehaviour(CustomObjectBehaviour a, CustomObjectBehaviour b)
    {
        int ia = GetPriorityValue(a.mBehaviour);
        int ib = GetPriorityValue(b.mBehaviour);

        return ia - ib;
    }

    /// <summary>
    /// Lower values sort first, giving the order rotation, random facing, scale, then animations.
    /// All unlisted kinds share 999999, and because List.Sort is not stable, their order relative
    /// to each other may change on each sort.
    /// </summary>
    private int GetPriorityValue(eCustomObjectBehaviours b)
    {
        switch(b)
        {
            // Rotation FIRST!
            case eCustomObjectBehaviours.RotateCCW:
                return 10;
            case eCustomObjectBehaviours.RotateCW:
                return 20;

            // Random rotation 30
            case eCustomObjectBehaviours.RandomiseFacing:
                return 30;

                // Then scale
            case eCustomObjectBehaviours.Small:
                return 40;
            case eCustomObjectBehaviours.Big:
                return 50;

            // Then the animations
            case eCustomObjectBehaviours.Squish:
                return 60;
            case eCustomObjectBehaviours.GrowShrink:
                return 70;
            case eCustomObjectBehaviours.Wind:
                return 80;
            case eCustomObjectBehaviours.Twizzle:
                return 90;
            case eCustomObjectBehaviours.Jiggle:
                return 100;
            case eCustomObjectBehaviours.Dangle:
                return 110;
            case eCustomObjectBehaviours.Dervish:
                return 120;
            case eCustomObjectBehaviours.Piston:
                return 130;
            case eCustomObjectBehaviours.Orbit:
                return 140;
            case eCustomObjectBehaviours.Planetary:
                return 150;

            // Then the rest
            default:
                break;
        }

        return 999999;
    }

    /// <summary>
    /// A coordinate at or past mnDim on any axis reads as 0. For dim 4, (x 1, y 2, z 3) maps to
    /// index 2*16 + 3*4 + 1 = 45.
    /// </summary>
    public ushort GetCube(int x, int y, int z)
    {
        if (x >= mnDim)
            return 0;
        if (y >= mnDim)
            return 0;
        if (z >= mnDim)
            return 0;

        return maCubes[y * mnDim * mnDim + z * mnDim + x];
    }

    /// <summary>
    /// There is no bounds check here: coordinates must lie in 0..mnDim-1, or the array access
    /// throws.
    /// </summary>
    public void GetCubeData(int x, int y, int z, 
        out ushort cubeType, 
        out byte flags,
        out ushort cubeValue)
    {
        int index = y * mnDim * mnDim + z * mnDim + x;
        cubeType = maCubes[index];
        flags = maFlags[index];
        cubeValue = maValues[index];
    }

    public ushort GetCubeRotated(int x, int y, int z, byte rotation)
    {
        return GetCube(x, y, z);
    }

    public void GetCubeDataRotated(int x, int y, int z,
        byte rotation, out ushort cubeType, out byte flags, out ushort cubeValue)
    {
        GetCubeData(x, y, z, out cubeType, out flags, out cubeValue);
    }

    /// <summary>
    /// Starts as static and clears that when any dynamic behaviour is present or the design is
    /// empty. With Big plus RotateCW, RotateCW is dynamic, so dynamic becomes true and static
    /// false; Big alone leaves static true.
    /// </summary>
    public void CalcBooleans()
    {
        bool bUnified = false;
        bool bDynamic = false;
        bool bStatic = true;
        bool bEntity = false;
        for(int i = 0; i < mBehaviours.Count; i++)
        {
            CustomObjectBehaviour b = mBehaviours[i];
            if(CustomObjectBehaviour.IsDynamic(b.mBehaviour))
            {
                bDynamic = true;
                bStatic = false;
            }

            if(b.mBehaviour == eCustomObjectBehaviours.Unified)
            {
                bUnified = true;
            }

            if(CustomObjectBehaviour.HasEntity(b.mBehaviour))
            {
                bEntity = true;
            }
        }
        if(mbIsEmpty)
        {
            bStatic = false;
        }
        mbHasEntity = bEntity;
        mbIsStatic = bStatic;
        mbIsDynamic = bDynamic;
        mbUnifiedTexture = bUnified;
    }

    public eSegmentEntity GetEntityType()
    {
        if(HasBehaviour(eCustomObjectBehaviours.Factory))
        {
            return eSegmentEntity.DoodadFactory;
        }
        return eSegmentEntity.Num;
    }

    /// <summary>
    /// Only Big affects the scale, and it scales all axes equally: an mSize of 0.5 gives (1.5, 1.5,
    /// 1.5). Small is not applied here.
    /// </summary>
    public Vector3 GetScale()
    {
        Vector3 scale = Vector3.one;
        if(HasBehaviour(eCustomObjectBehaviours.Big))
        {
            CustomObjectBehaviour big = GetBehaviour(eCustomObjectBehaviours.Big);
            scale *= (1.0f + big.mSize);
        }
        return scale;
    }

    public int mnDim;
    public ushort[] maCubes;
    public byte[] maFlags;
    public ushort[] maValues;
    public string mCreatorTag;
    public string mName;

    /// <summary>
    /// Kept in step with mBehaviourDict, so each kind appears at most once. The list is ordered by
    /// GetPriorityValue after SetBehaviour or DeleteBehaviour.
    /// </summary>
    public List<CustomObjectBehaviour> mBehaviours;
    public Dictionary<eCustomObjectBehaviours, CustomObjectBehaviour> mBehaviourDict;

    public eCustomObjectUsageState mUsageState;

    public int mId;
    public bool mbInited;

    // File system tuff
    public string mFileName;
    /// <summary>
    /// Pending filename set by ChangeName. SaveDesign writes under this name, deletes the file
    /// under mFileName when the two differ, and then clears it.
    /// </summary>
    public string mNewFileName;
    public bool mbNewDesign;
    public bool mbNameChanged;
    public bool mbDirty;

    public bool mbIsEmpty; //the last header block is always "empty" - used to differentiate empty segment from nonexistent header
    public bool mbHasAnyBehaviour;
    public bool mbHasEntity;
    public bool mbIsStatic;
    public bool mbIsDynamic;
    public bool mbUnifiedTexture;

    // Rendering
    public bool mbHasMesh;
    public bool mbDynamicMeshDirty;
    public Mesh[] mDynamicMeshes;
    public Material[] mDynamicMaterials;

}
