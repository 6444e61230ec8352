/*
 * Finds the cube under the screen centre and the cell in front of the face being looked at.
 * BlockPicker samples the camera ray at even steps until it hits a selectable cube.
 * RefineSelection then walks back toward the camera in finer steps, and PickBlock stores the
 * result in the select* fields and places the highlight markers. UnpickBlock runs when nothing is
 * hit. sX, sY and sZ carry the current chosen cell from BlockPicker into RefineSelection.
 */
using UnityEngine;

public class PlayerBlockPicker
{
    public LocalPlayerScript player;

    public Segment selectBlockSegment;
    public Vector3 selectBlockPos;
    public long selectBlockX;
    public long selectBlockY;
    public long selectBlockZ;
    public ushort selectBlockType;
    public ushort selectBlockValue;
    public CubeData selectBlockData;

    public Segment selectFaceSegment;
    public Vector3 selectFacePos;
    public long selectFaceX;
    public long selectFaceY;
    public long selectFaceZ;
    public int selectFaceDir;

    public SegmentEntity selectedEntity;

    public float VisualFaceOffset = 0.025f;

    /// <summary>
    /// The current chosen cell: set at the coarse hit, then moved nearer the camera during
    /// refinement.
    /// </summary>
    long sX;
    long sY;
    long sZ;

    /// <summary>
    /// How far along the ray the coarse search got; -1 after a miss.
    /// </summary>
    public float CurrentDistance;

    public PlayerBlockPicker(LocalPlayerScript player)
    {
        this.player = player;
    }

    /// <summary>
    /// Skipped while the frustrum is shifting, which leaves the previous selection in place.
    /// </summary>
    public void BlockPicker()
    {
        if (player.mPlayerFrustrum.mbShifting)
            return;

        CurrentDistance = 0;

        Ray ray = player.PlayerCamera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));

        // The sample count is resolution times distance, e.g. resolution 10 and distance 8 give 80
        // samples 0.1 apart, reaching 7.9 units.
        int resolution = (int)(player.BlockPickerResolution * player.BlockPickerDistance);
        float resolutionStep = 1f / player.BlockPickerResolution;

        long lastX = 0;
        // The odd start value stops the first sample from being taken as a repeat unless its cell
        // is (0, 99999, 0).
        long lastY = 99999;
        long lastZ = 0;
        int repeatCount = 0;
        for (int i = 0; i < resolution; i++)
        {
            Vector3 point = ray.GetPoint(i * resolutionStep);

            // Negative components are shifted down one unit before conversion, e.g. x = -0.3
            // becomes -1.3.
            if (point.x < 0)
                point.x--;
            if (point.y < 0)
                point.y--;
            if (point.z < 0)
                point.z--;

            // This grows on repeated samples too, so it always equals (i + 1) times the step.
            CurrentDistance += resolutionStep;

            long tX;
            long tY;
            long tZ;
            player.mPlayerFrustrum.GetCoordsFromUnity(point, out tX, out tY, out tZ);

            // Consecutive samples in the same cell are skipped, so each cell is read once per run
            // of samples.
            if (lastX == tX && lastY == tY && lastZ == tZ)
            {
                repeatCount++;
                continue;
            }
            else
            {
                lastX = tX;
                lastY = tY;
                lastZ = tZ;
            }

            Segment seg = player.mPlayerFrustrum.GetSegment(tX, tY, tZ);
            if (seg != null && seg.mbInitialGenerationComplete && !seg.mbIsEmpty && !seg.mbDestroyed)
            {
                CubeData data;
                ushort type;
                // The low four bits give the 0 to 15 position inside the segment, e.g. tX = 37
                // gives 5.
                seg.GetCubeDataNoChecking((int)(tX & 15), (int)(tY & 15), (int)(tZ & 15), out type, out data);

                if (type != 0 && !CubeHelper.IsCustom(type) && TerrainData.mEntries[type] == null)
                {
                    Debug.LogError("Missing terrain entry " + type + " - you might need to delete your world!");
                }

                // Cube type 20 is passed over while the march is under 0.3 units from the camera.
                if ( CurrentDistance < 0.3f && type == 20 )
                    continue;

                if (CubeHelper.IsCubeSelectable(type))
                {
                    sX = tX;
                    sY = tY;
                    sZ = tZ;

                    // Hands over the distance of this sample, so refinement starts from the coarse
                    // hit and works back.
                    RefineSelection(ray, i * resolutionStep, point, seg, type, ref data);
                    return;
                }
                else
                {
                    continue;
                }
            }
        }

        CurrentDistance = -1;

        UnpickBlock();
    }

    void RefineSelection(Ray ray, float distance, Vector3 point, Segment segment, ushort type, ref CubeData data)
    {
        // Steps back at a tenth of the coarse step for resolution × 30 samples, which covers 3
        // units, e.g. 30 × 0.1 / 10 = 3 at resolution 10; it stops early on reaching the camera.
        float step = 0.1f / player.BlockPickerResolution;
        int resolution = (int)(player.BlockPickerResolution * 3f * 10f);
        for (int i = 0; i < resolution; i++)
        {
            float rPointDistance = distance - i * step;
            if (rPointDistance <= 0)
                break;

            Vector3 point2 = ray.GetPoint(rPointDistance);

            if (point2.x < 0)
                point2.x--;
            if (point2.y < 0)
                point2.y--;
            if (point2.z < 0)
                point2.z--;

            long tX;
            long tY;
            long tZ;
            player.mPlayerFrustrum.GetCoordsFromUnity(point2, out tX, out tY, out tZ);

            Segment seg = player.mPlayerFrustrum.GetSegment(tX, tY, tZ);
            if (seg != null && seg.mbInitialGenerationComplete && !seg.mbDestroyed)
            {
                // An empty segment means the cell in front is air; 1 is passed as the face type.
                if (seg.mbIsEmpty)
                {
                    PickBlock(segment, type, data, point, sX, sY, sZ, seg, 1, point2, tX, tY, tZ);
                    return;
                }

                CubeData data2;
                ushort type2;
                seg.GetCubeDataNoChecking((int)(tX & 15), (int)(tY & 15), (int)(tZ & 15), out type2, out data2);

                // A selectable cell nearer the camera becomes the new selection and the walk goes
                // on; the first non-selectable cell becomes the face.
                if (CubeHelper.IsCubeSelectable(type2))
                {
                    segment = seg;
                    point = point2;
                    type = type2;
                    data = data2;
                    sX = tX;
                    sY = tY;
                    sZ = tZ;
                }
                else
                {
                    PickBlock(segment, type, data, point, sX, sY, sZ, seg, type2, point2, tX, tY, tZ);
                    return;
                }
            }
            else
            {
                break; // outside the loaded world?
            }
        }

        // Reached when no face cell was found; the null face segment leaves the face marker as it
        // was.
        PickBlock(segment, type, data, point, sX, sY, sZ, null, 0, Vector3.zero, 0, 0, 0);
    }

    public void PickBlock(Segment blockSegment, ushort blockType, CubeData data, Vector3 blockPos, long blockX, long blockY, long blockZ, Segment faceSegment, int faceType, Vector3 facePos, long faceX, long faceY, long faceZ)
    {
        // The int casts truncate toward zero; with the earlier shift, x = -0.3 becomes -1.3 and
        // then -1.
        blockPos.x = (int)blockPos.x;
        blockPos.y = (int)blockPos.y;
        blockPos.z = (int)blockPos.z;
        facePos.x = (int)facePos.x;
        facePos.y = (int)facePos.y;
        facePos.z = (int)facePos.z;

        selectBlockSegment = blockSegment;
        selectBlockPos = blockPos;
        selectBlockType = blockType;
        selectBlockValue = data.mValue;
        selectBlockData = data;

        selectFaceSegment = faceSegment;
        selectFacePos = facePos;

        selectBlockX = blockX;
        selectBlockY = blockY;
        selectBlockZ = blockZ;

        selectFaceX = faceX;
        selectFaceY = faceY;
        selectFaceZ = faceZ;

        if (player.selectCube != null)
        {
            player.selectCube.gameObject.SetActive(true);
            // The +0.5 puts the highlight at the centre of the cell.
            player.selectCube.position = blockPos + new Vector3(0.5f, 0.5f, 0.5f);
        }

        if (faceSegment != null)
        {
            Vector3 offset = new Vector3(0.5f, 0.5f, 0.5f);
            Quaternion rot = Quaternion.identity;

            float fo = VisualFaceOffset;

            // Both positions are whole numbers, so the face lies on the axis where the cells
            // differ by one; x is tested first, then z, then y. The direction flags are 16 and 32
            // for x, 4 and 8 for z, and 1 and 2 for y. fo pushes the marker just outside the face.
            if (facePos.x > blockPos.x + 0.5f)
            {
                selectFaceDir = 16;
                offset = new Vector3(0.5f + fo, 0.5f, 0.5f);

                rot = Quaternion.Euler(0f, 0f, 270f);
            }
            else if (facePos.x < blockPos.x - 0.5f)
            {
                selectFaceDir = 32;
                offset = new Vector3(0.5f - fo, 0.5f, 0.5f);

                rot = Quaternion.Euler(0f, 0f, 90f);
            }
            else if (facePos.z > blockPos.z + 0.5f)
            {
                selectFaceDir = 4;
                offset = new Vector3(0.5f, 0.5f, 0.5f + fo);

                rot = Quaternion.Euler(90f, 0f, 0f);
            }
            else if (facePos.z < blockPos.z - 0.5f)
            {
                selectFaceDir = 8;
                offset = new Vector3(0.5f, 0.5f, 0.5f - fo);

                rot = Quaternion.Euler(270f, 0f, 0f);
            }
            else if (facePos.y > blockPos.y + 0.5f)
            {
                selectFaceDir = 1;
                offset = new Vector3(0.5f, 0.5f + fo, 0.5f);

                rot = Quaternion.identity;
            }
            else if (facePos.y < blockPos.y - 0.5f)
            {
                selectFaceDir = 2;
                offset = new Vector3(0.5f, 0.5f - fo, 0.5f);

                rot = Quaternion.Euler(180f, 0f, 0f);
            }

            if (player.selectFace != null)
            {
                player.selectFace.gameObject.SetActive(true);
                player.selectFace.position = facePos + offset;
                player.selectFace.rotation = rot;
            }
        }

        // blockSegment is never null on any path into here; an entity flagged for deletion counts
        // as no selection.
        selectedEntity = blockSegment.SearchEntity(blockX, blockY, blockZ);
        if (selectedEntity != null && selectedEntity.mbDelete)
            selectedEntity = null;
    }

    /// <summary>
    /// Only the segments, the pick string and the markers are reset; the other select* fields keep
    /// their last values.
    /// </summary>
    public void UnpickBlock()
    {
        HUDManager.mPickString = "None";

        selectBlockSegment = null;
        selectFaceSegment = null;

        if (player.selectCube != null)
            player.selectCube.gameObject.SetActive(false);
        if (player.selectFace != null)
            player.selectFace.gameObject.SetActive(false);
    }

}
