/*
 * Tints a waypoint's laser meshes and particles with the colour stored in its Waypoint payload
 * when the object starts.
 */
using UnityEngine;

public class WaypointObjectScript : MonoBehaviour
{
    public MeshRenderer[] LaserObjects;
    public ParticleSystem Particles;

    /// <summary>
    /// The shader property ID is looked up once and shared by all instances.
    /// </summary>
    private static bool ColorIDFetched = false;
    private static int ColorID;

    void Start()
    {
        if (!ColorIDFetched)
        {
            FetchColorID();
            ColorIDFetched = true;
        }

        // Expects a SpawnableObjectScript on the same object; payloads that are not a Waypoint are
        // ignored without a log.
        SpawnableObjectScript thisScript = GetComponent<SpawnableObjectScript>();

        GameObjectWrapper wrapper = thisScript.wrapper;
        if (wrapper == null || wrapper.mPayload == null)
        {
            Debug.LogWarning("Waypoint had no payload?!");
        }
        else
        {
            object obj = wrapper.mPayload;

            Waypoint wp = obj as Waypoint;
            if (wp != null)
            {
                SetColor(new Color(wp.r, wp.g, wp.b));
            }
        }
    }

    private void FetchColorID()
    {
        ColorID = Shader.PropertyToID("_TintColor");
        Debug.Log("_TintColor ID: " + ColorID);
    }

    private void SetColor(Color color)
    {
        Particles.startColor = color;
        // A property block overrides the tint per renderer without editing the shared material.
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        block.SetColor(ColorID, color);
        foreach (MeshRenderer mr in LaserObjects)
            mr.SetPropertyBlock(block);
    }
}
