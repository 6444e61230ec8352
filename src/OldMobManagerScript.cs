/*
 * Holds the static mob manager, its throne position and order queue, and spawns three bot prefabs.
 * Awake publishes instance before Start, so minion brains can read mThronePos through it. Start
 * sets a default throne at (128,0,128) and finds the _Mobs holder, which SpawnThreeBots needs for
 * parenting. Once the player has spawned, Update moves the throne to two units above the player
 * every frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
public class OldMobManagerScript : MonoBehaviour
{
    public GameObject PowerBotPrefab;
    public GameObject ConstructorBotPrefab;
    public GameObject AntiAir;
    public GameObject BuilderMinion;
    GameObject MobHolder;
    public static OldMobManagerScript instance = null;
    List<MinionBrainScript> maMinionBrains;

    public Vector3 mThronePos;
    public Queue<MinionOrder> maOrders;
    public OldMobManagerScript() 
    {

    }
    void Awake()
    {
        instance = this;
    }
	void Start()
    {
        mThronePos = new Vector3(128f, 0f, 128f);
        MobHolder = GameObject.Find("_Mobs");
        maMinionBrains = new List<MinionBrainScript>();
	}
	public void LowFrequencyUpdate()
    {
    }
    void Update()
    {
        if (GameState.PlayerSpawned)
        {
            // MinionBrainScript reads this as its return target, so minions follow the player.
            mThronePos = WorldScript.instance.localPlayerInstance.mPosition + new Vector3(0, 2, 0);
        }
    }
    public void Build(long lnX, long lnY, long lnZ, eCubeTypes leType)
    {
        MinionOrder lBuildOrder;
        lBuildOrder = new MinionOrder();
        lBuildOrder.mnX = lnX;
        lBuildOrder.mnY = lnY;
        lBuildOrder.mnZ = lnZ;
        lBuildOrder.meType = leType;
        // Orders are only queued here, first in first out.
        maOrders.Enqueue(lBuildOrder);
    }

    public void SpawnThreeBots()
    {
        Debug.Log("Spawning 3 bots!");
        Vector3 lUnityPos;
        GameObject lClone;
        int lnXMod;
        int lnZMod;
        // Each bot lands at 150 + mod*8, with mod from -16 to 15, so x and z span 22 to 270 in
        // steps of 8, at height 200.
        int lnSpread = 16;
        lnXMod = UnityEngine.Random.Range(-lnSpread, lnSpread);
        lnZMod = UnityEngine.Random.Range(-lnSpread, lnSpread);
        lUnityPos = new Vector3(150 + (lnXMod * 8), 200, 150 + (lnZMod * 8));
        lClone = (GameObject)Instantiate(PowerBotPrefab, lUnityPos, Quaternion.identity);
        // Parenting needs the MobHolder found in Start, so spawning must come after Start.
        lClone.transform.parent = MobHolder.transform;
        lClone.transform.position = lUnityPos;
        lClone.SetActive(true);
        lnXMod = UnityEngine.Random.Range(-lnSpread, lnSpread);
        lnZMod = UnityEngine.Random.Range(-lnSpread, lnSpread);
        lUnityPos = new Vector3(150 + (lnXMod * 8), 200, 150 + (lnZMod * 8));
        lClone = (GameObject)Instantiate(ConstructorBotPrefab, lUnityPos, Quaternion.identity);
        lClone.transform.parent = MobHolder.transform;
        lClone.transform.position = lUnityPos;
        lClone.SetActive(true);

        lnXMod = UnityEngine.Random.Range(-lnSpread, lnSpread);
        lnZMod = UnityEngine.Random.Range(-lnSpread, lnSpread);
        lUnityPos = new Vector3(150 + (lnXMod * 8), 200, 150 + (lnZMod * 8));
        lClone = (GameObject)Instantiate(AntiAir, lUnityPos, Quaternion.identity);
        lClone.transform.parent = MobHolder.transform;
        lClone.transform.position = lUnityPos;
        lClone.SetActive(true);
    }
}
