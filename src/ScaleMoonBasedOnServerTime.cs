/*
 * In multiplayer, grows this object's scale by 1 for every 24 hours (86400 seconds) of world time
 * played, so 43200 seconds gives 1.5. The scale is refreshed once a second after the player has
 * spawned, and in single player the component removes itself.
 */
using UnityEngine;
public class ScaleMoonBasedOnServerTime : MonoBehaviour
{
    float Debounce;
    public float ScaleTemp;
    void Start()
    {
        //destroy in single player
        if (WorldScript.meGameMode == eGameMode.eSingleplayer)
        {
            Destroy(this);
            return;
        }
    }
    void Update()
    {
        if (WorldScript.instance == null)
        {
            return;
        }
        if (!GameState.PlayerSpawnedAndHadUpdates)
            return;
        Debounce -= Time.deltaTime;
        if (Debounce < 0)
        {
            float scale = 1 + (WorldScript.instance.mWorldData.mrWorldTimePlayed / (60 * 60 * 24));
            transform.localScale = new Vector3(scale, scale, scale);
            Debounce = 1;
        }
    }
}
