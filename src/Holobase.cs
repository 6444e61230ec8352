/*
 * Builds a miniature hologram of the player's base and shows it through a dedicated camera, with
 * every spawned holo object placed on the "HoloBase" layer. Pressing the Holobase button switches
 * it on. That clears the previous state and restarts a scan of the segment update list, which runs
 * over later frames and asks each segment entity to supply a HoloMachineEntity through
 * CreateHolobaseEntity. While active, Update refreshes a bounded number of machines each frame in
 * round-robin order, moves network player markers, spawns minecart and danger pings, refreshes the
 * statistics panel, and runs a map mode that switches the holo camera to a pannable, zoomable
 * orthographic view. The static instance, the mbBaseActive and mbTacticalMode flags and the
 * external mob spawn fields are static, so any code can read or set them without a reference.
 */
using UnityEngine;
using System.Collections.Generic;

public class Holobase : MonoBehaviour 
{
    /// <summary>
    /// Panel widgets cached by name in Start. They stay null until Start has run, so UpdateGUI must
    /// not run before then.
    /// </summary>
    UILabel Bars_Count_Label , Bars_Overlay_Label;
    UILabel Ores_Count_Label, Power_Sec_Label, Ores_Overlay_Label;
    UILabel Total_Power_Label, Total_Time_Label;
    UILabel Power_Jet_Label, Power_Solar_Label, Power_Pyro_Label;
    UILabel PTG_Count_Label;
    UISprite Bars_Fill_Level, Ores_Fill_Level;
    UILabel Coal_Label;
    public Camera HoloCamera;
    public GameObject HoloPanel;
    public GameObject m5SidedPreviewCube;
    public GameObject mPreviewCube;
    public GameObject mMineCartPreview;
    public GameObject mPreviewWedge;

    public GameObject LPT;
    public GameObject SolarPanel;
    public GameObject PowerStorage;
    public GameObject OreExtractor;
    public GameObject DepthMarker;
    public GameObject LightSourcePrefab;
    public GameObject PlayerMarker;
    public GameObject Pipe;
    public GameObject DangerPing;
    public GameObject MobPing;
    public GameObject HoloBaseFX;
    /// <summary>
    /// Marker for the local player, created when map mode is entered. It is destroyed when the base
    /// closes, when it is reopened, or when map mode is entered again.
    /// </summary>
    GameObject PlayerPosition;

    /// <summary>
    /// Holds one record for each entity accepted during the scan. Update walks it in round-robin
    /// order through mnNextMachine, and ClearBase empties it.
    /// </summary>
    public List<HoloMachineEntity> maMachines;
    /// <summary>
    /// Holds both depth markers and segment markers, so ClearBase destroys both kinds. While the
    /// list is non-empty, AddDepthMarkers is not called again.
    /// </summary>
    public List<GameObject> maDepthMarkers;
    /// <summary>
    /// Marker objects matched by index to the host's connection list or to the client's
    /// other-player enumeration. They are created on demand and trimmed one at a time.
    /// </summary>
    public List<GameObject> maNetworkPlayers;
    private Camera MainCam;

    int mnHoloLayer;
    /// <summary>
    /// While false, Left-Ctrl only flips mbTacticalMode and the metaball object is not built.
    /// </summary>
    bool mbDoMetaBalls = false;
    /// <summary>
    /// The orthographic size the map camera eases toward. It is reset to 10 on entering map mode
    /// and held at a minimum of 1.5 by the scroll zoom.
    /// </summary>
    float TargetHoloSize = 10.0f;
    public int mnUpdates = 0;
    public static bool mbBaseActive = false;
    public static bool mbTacticalMode = false;
    bool mbBaseExamined = false;
    /// <summary>
    /// Lowest entity depth offset recorded by CreateHolobaseEntity. AddDepthMarkers reads it to
    /// decide how many depth markers to create, and ClearBase resets it to 101.
    /// </summary>
    float mrDeepestDepth = 1;
    /// <summary>
    /// Rotating counter. Taken modulo the mob count, it picks which single mob the danger check
    /// tests next.
    /// </summary>
    int mnNumDangers = 0;
    /// <summary>
    /// Countdown timers in seconds, reduced by Time.deltaTime each active frame. Each action fires
    /// once its timer drops below zero.
    /// </summary>
    float mrTimeUntilDangerPing = 0;
    float mrMineCartPing = 0;
    /// <summary>
    /// A non-zero z acts as a request. Update spawns one MobPing at this point, facing
    /// mExternalMobFwd, then sets z to zero. A spawn point whose z is exactly zero is therefore
    /// never shown.
    /// </summary>
    public static Vector3 mExternalMobSpawn = new Vector3(0, 0, 0);
    public static Vector3 mExternalMobFwd = new Vector3(0, 0, 0);

    /// <summary>
    /// Persists across frames so that each frame's machine budget picks up where the previous frame
    /// stopped.
    /// </summary>
    int mnNextMachine = 0;
    /// <summary>
    /// One shared property block for every SetColour and SetTint call. It is created in Start and
    /// cleared before each use.
    /// </summary>
    static MaterialPropertyBlock mpb;

    public Color ColBrown = new Color(0.5f, 0.4f, 0.2f);
    public Color ColOrange = new Color(1.0f, 0.8f, 0.0f);
    public Color ColTeal = new Color(0.1f, 1.0f, 0.6f);

    /// <summary>
    /// Running peaks used as the denominators for the fill bars. They only ever rise, and starting
    /// them at 1 keeps the first ratio finite.
    /// </summary>
    float mrPeakBarsMin = 1.0f;
    float mrPeakOreMin = 1.0f;
    float mrPeakPowerMin = 1.0f;
    public static Holobase instance = null;

    void Start()
    {
        // A second Start only logs an error and then takes over the static reference, so the last
        // instance to start wins.
        if (instance != null)
        {
            Debug.LogError("Error, 2 holobases?");
        }
        instance = this;

        maMachines = new System.Collections.Generic.List<HoloMachineEntity>();
        maDepthMarkers = new System.Collections.Generic.List<GameObject>();
        maNetworkPlayers = new System.Collections.Generic.List<GameObject>();

        if (HoloPanel == null)
        {
            Debug.LogError("Error " + gameObject.name + " has no HoloPanel assigned!");
        }

        
        // The camera and effects stay off until the Holobase button is pressed.
        HoloCamera.enabled = false;
        HoloBaseFX.SetActive(false);


        // The panel is switched on only while the widgets below are looked up by name, and is
        // switched off again once all of them are cached.
        HoloPanel.SetActive(true);
        Bars_Count_Label = HoloPanel.transform.Search("Bars_Count_Label").GetComponent<UILabel>();
        Bars_Overlay_Label = HoloPanel.transform.Search("Bars_Overlay_Label").GetComponent<UILabel>();
        Ores_Count_Label = HoloPanel.transform.Search("Ores_Count_Label").GetComponent<UILabel>();
        Power_Sec_Label = HoloPanel.transform.Search("Power_Sec_Label").GetComponent<UILabel>();
        Ores_Overlay_Label = HoloPanel.transform.Search("Ores_Overlay_Label").GetComponent<UILabel>();
        Total_Power_Label = HoloPanel.transform.Search("Total_Power_Label").GetComponent<UILabel>();
        Total_Time_Label = HoloPanel.transform.Search("Total_Time_Label").GetComponent<UILabel>();
        Power_Jet_Label = HoloPanel.transform.Search("Energy Per Min (Jet) Label").GetComponent<UILabel>();
        Power_Solar_Label = HoloPanel.transform.Search("Energy Per Min (Solar) Label").GetComponent<UILabel>();
        Power_Pyro_Label = HoloPanel.transform.Search("Energy Per Min (Pyro) Label").GetComponent<UILabel>();
        PTG_Count_Label = HoloPanel.transform.Search("PTG_Count_Label").GetComponent<UILabel>();
        Coal_Label = HoloPanel.transform.Search("Coal Per Minute Label").GetComponent<UILabel>();
        Bars_Fill_Level = HoloPanel.transform.Search("Bars_Fill_Level").GetComponent<UISprite>();
        Ores_Fill_Level = HoloPanel.transform.Search("Ores_Fill_Level").GetComponent<UISprite>();
        HoloPanel.SetActive(false);

        // Template objects are hidden, so only their clones appear in the hologram. The wedge,
        // pipe and ping templates are looked up in the scene by name, which replaces any value
        // assigned in the inspector.
        m5SidedPreviewCube.SetActive(false);
        mPreviewCube.SetActive(false);
        mPreviewWedge = GameObject.Find("HoloBase Wedge");
        mPreviewWedge.SetActive(false);
        Pipe = GameObject.Find("HoloBase Pipe");
        Pipe.SetActive(false);
        DepthMarker.SetActive(false);

        LPT.SetActive(false);
        OreExtractor.SetActive(false);
        SolarPanel.SetActive(false);
        PowerStorage.SetActive(false);
        mMineCartPreview.SetActive(false);
        DangerPing = GameObject.Find("HoloBase DangerPing");

        if (DangerPing == null)
        {
            Debug.LogError("Cannot find [HoloBase DangerPing]");
        }

        DangerPing.SetActive(false);
        MobPing = GameObject.Find("HoloBase MobPing");

        if (MobPing == null)
        {
            Debug.LogError("Cannot find [HoloBase MobPing]");
        }

        MobPing.SetActive(false);

        // SetColour and SetTint depend on this block, so they can only be called after Start.
        mpb = new MaterialPropertyBlock();
        mnHoloLayer = LayerMask.NameToLayer("HoloBase");
    }

    /// <summary>
    /// Destroys every holo object this component created (machine visuals, depth and segment
    /// markers, network player markers) and empties all three lists. Null entries are skipped, so
    /// objects already destroyed elsewhere do no harm.
    /// </summary>
    void ClearBase()
    {
        for (int i = 0; i < maMachines.Count; i++)
        {
            for (int j = 0; j < maMachines[i].VisualisationObjects.Length; j++)
            {
                if (maMachines[i].VisualisationObjects[j] != null)
                {
                    Destroy(maMachines[i].VisualisationObjects[j]);
                }
            }
            if (maMachines[i].mEntity != null)
            {
                maMachines[i].mEntity = null;
            }
            maMachines[i] = null;
        }
        maMachines.Clear();
        for (int i = 0; i < maDepthMarkers.Count; i++)
        {
            if (maDepthMarkers[i] != null)
            {
                Destroy(maDepthMarkers[i]);
            }
        }
        maDepthMarkers.Clear();
        for (int i = 0; i < maNetworkPlayers.Count; i++)
        {
            if (maNetworkPlayers[i] != null)
            {
                Destroy(maNetworkPlayers[i]);
            }
        }
        maNetworkPlayers.Clear();
        // With 101 stored, AddDepthMarkers computes 101/100 + 1 = 2.01, so its loop from 2 up to
        // below 1 creates nothing. Markers appear only after an entity lowers this value.
        mrDeepestDepth = 101;
    }

    /// <summary>
    /// Returns the holo camera to perspective, depth-only clearing, removes the map mode UI rules,
    /// recentres the camera on its parent and re-enables the main camera. It runs both when U
    /// leaves map mode and when the whole base is closed.
    /// </summary>
    void DisableISOCam()
    {
        HoloCamera.orthographic = false;
        HoloCamera.clearFlags = CameraClearFlags.Depth;
        HoloCamera.backgroundColor = Color.black;
        HoloCamera.nearClipPlane = 0.3f;
        UIManager.RemoveUIRules("HolobaseIso");
        HoloCamera.transform.localPosition = Vector3.zero;
        // Camera.main is looked up lazily and cached the first time either camera switch needs it.
        if (MainCam == null)
            MainCam = Camera.main;
        MainCam.enabled = true;
    }

    /// <summary>
    /// Places a 16-unit cube over each segment in the first world frustum that has finished
    /// generating and is flagged for highlighting. Segments that are null, still generating or not
    /// flagged are skipped.
    /// </summary>
    void AddSegmentMarkers()
    {
        if (SegmentManagerThread.instance == null) return;
        WorldFrustrum f = SegmentManagerThread.instance.mWorldFrustrums[0];
        for (int n = 0; n < f.maSegments.Length; n++)
        {
            Segment segment = f.maSegments[n];
            if (segment == null) continue;
            if (segment.mbInitialGenerationComplete == false) continue;
            if (segment.mbHighlightOnHoloBase == false) continue;

            Vector3 lCoords = new Vector3(0, 0, 0);

            long lnX = segment.baseX;
            long lnY = segment.baseY;
            long lnZ = segment.baseZ;

            lCoords = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lnX, lnY, lnZ);
            // Adding 8 on each axis moves the cube from the segment's base corner to the centre of
            // its 16-block extent.
            lCoords.x += 8.0f;
            lCoords.y += 8.0f;
            lCoords.z += 8.0f;

            // These subtractions only affect the numbers in the marker's name. The position was
            // already taken from the unshifted coordinates.
            lnX -= 4611686017890516992L;
            lnY -= 4611686017890516992L;
            lnZ -= 4611686017890516992L;

            GameObject lObject = (GameObject)Instantiate(mPreviewCube, lCoords, Quaternion.identity);
            lObject.transform.localScale = new Vector3(16, 16, 16);
            lObject.SetActive(true);
            lObject.layer = mnHoloLayer;
            lObject.name = "Segment Marker " + n + "[" + lnX + "][" + lnY + "][" + lnZ + "]";
            // Storing segment markers here means ClearBase removes them, and it also stops
            // AddDepthMarkers from running while any segment marker exists.
            maDepthMarkers.Add(lObject);

            if (segment.mbIsEmpty && segment.mbSegmentIsSolid)
            {
                Debug.LogError("Error this is retarded!");
            }
        }
    }


    /// <summary>
    /// On a host, markers follow the server's connection list. On a client, they follow the
    /// other-player collection. A marker is created whenever the index runs past the current list.
    /// </summary>
    void UpdateNetworkPlayers()
    {
        if (NetworkManager.mbHostingServer)
        {
            List<NetworkServerConnection> clientConnections = NetworkManager.instance.mServerThread.GetConnections();
            int numClients = clientConnections.Count;
            for (int i = 0; i < numClients; i++)
            {
                NetworkServerConnection c = clientConnections[i];
                if (i >= maNetworkPlayers.Count)
                {
                    GameObject g = (GameObject)Instantiate(PlayerMarker, Vector3.zero, Quaternion.identity);
                    g.SetActive(true);
                    maNetworkPlayers.Add(g);
                }
                maNetworkPlayers[i].transform.Search("Text").GetComponent<TextMesh>().text = c.mPlayer.mUserName;
                Vector3 fwd = c.mPlayer.mForward;
                // Each frame moves the marker by Time.deltaTime of the remaining gap, so it trails
                // the real player. At 60 fps it closes about one sixtieth of the distance per
                // frame.
                maNetworkPlayers[i].transform.forward += (fwd - maNetworkPlayers[i].transform.forward) * Time.deltaTime;
                Vector3 newpos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(c.mPlayer.mnWorldX, c.mPlayer.mnWorldY, c.mPlayer.mnWorldZ);
                maNetworkPlayers[i].transform.position += (newpos - maNetworkPlayers[i].transform.position) * Time.deltaTime;
            }
            // Only one surplus marker, the first in the list, is removed per call, so a drop of
            // several players clears over several frames.
            if (maNetworkPlayers.Count > numClients)
            {
                if (maNetworkPlayers.Count > 0)
                {
                    Destroy(maNetworkPlayers[0]);
                    maNetworkPlayers.RemoveAt(0);
                }
            }
        }
        else if (NetworkManager.mbClientRunning)
        {
            int i = 0;

            // The index i only advances for non-null players, so markers stay packed at the front
            // of the list.
            foreach (var littlefella in NetworkManager.instance.mClientThread.mOtherPlayers.Values)
            {
                if (littlefella == null)
                {
                    Debug.Log("Error, player " + i + " was null!");
                    continue;
                }

                if (i >= maNetworkPlayers.Count)
                {
                    Debug.Log("Holobase found a player " + i + " but we're only tracking " + maNetworkPlayers.Count + " players - attempting to add now!");

                    GameObject g = (GameObject)Instantiate(PlayerMarker, Vector3.zero, Quaternion.identity);
                    g.SetActive(true);
                    maNetworkPlayers.Add(g);
                }
                string name = littlefella.mUserName;
                maNetworkPlayers[i].transform.Search("Text").GetComponent<TextMesh>().text = name;
                Vector3 fwd = littlefella.mForward;
                maNetworkPlayers[i].transform.forward += (fwd - maNetworkPlayers[i].transform.forward) * Time.deltaTime;
                Vector3 newpos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(littlefella.mnWorldX, littlefella.mnWorldY, littlefella.mnWorldZ);
                // On clients the position eases five times faster than on the host, for example a
                // twelfth of the gap per frame at 60 fps.
                maNetworkPlayers[i].transform.position += (newpos - maNetworkPlayers[i].transform.position) * Time.deltaTime * 5.0f;
                i++;
            }
            int numClients = NetworkManager.instance.mClientThread.mOtherPlayers.Count;
            if (maNetworkPlayers.Count > numClients)
            {
                if (maNetworkPlayers.Count > 0)
                {
                    Destroy(maNetworkPlayers[0]);
                    maNetworkPlayers.RemoveAt(0);
                }
            }

            // This runs after Update has already set its own info text in the same frame, so on
            // clients this message replaces that one.
            UIManager.instance.SetInfoText("Holobase V1.337 Active!\nPress U to toggle Map Mode\nPress K to exit HoloBase\nCurrently " + numClients + " players in game and using up " + maNetworkPlayers.Count + " network slots", 1.1f, false);
        }
    }


    void Update()
    {
        mnUpdates++;

        // The toggle is ignored while a text field is being edited, so typing the bound key into a
        // field does not open or close the base.
        if (!UIManager.mbEditingTextField && Input.GetButtonDown("Holobase"))
        {
            // The second clause lets the button still close the base from map mode, which adds an
            // interacting restriction when it is entered.
            if (UIManager.AllowInteracting || (mbBaseActive == true && HoloCamera.orthographic))
            {
               mbTacticalMode = false;
               transform.Search("MetaBalls").gameObject.SetActive(false);
               // Closing undoes activation: it hides the effects, restores the cameras, hides the
               // panel and destroys every holo object. It then returns, so none of the
               // active-frame work runs this frame.
               if (mbBaseActive)
               {
                   mbBaseActive = false;
                   HoloBaseFX.SetActive(false);
                   DisableISOCam();
                   HoloCamera.enabled = false;
                   HoloPanel.SetActive(false);
                   ClearBase();
                   if (PlayerPosition != null)
                   {
                       Destroy(PlayerPosition);
                       PlayerPosition = null;
                   }
                   return;
               }
               AudioHUDManager.instance.Play(AudioHUDManager.instance.HoloBaseActivate, 1, 1);
               HoloBaseFX.SetActive(true);
               HoloCamera.enabled = true;
               HoloCamera.orthographic = false;
               HoloCamera.clearFlags = CameraClearFlags.Depth;
               HoloPanel.SetActive(true);
               mbBaseActive = true;
               if (PlayerPosition != null)
               {
                   Destroy(PlayerPosition);
                   PlayerPosition = null;
               }
               // This only resets the scan. Entities are collected over the following frames by
               // UpdateBaseExamination.
               ExamineBase();
            }
            
        }

        if (mbBaseActive)
        {
            if (!mbBaseExamined)
            {
                UpdateBaseExamination();
            }

            if (mbDoMetaBalls)
            {
                if (Input.GetKeyDown(KeyCode.LeftControl))
                {
                    mbTacticalMode = !mbTacticalMode;
                    if (mbTacticalMode)
                    {
                        transform.Search("MetaBalls").gameObject.SetActive(true);
                        MCBlob lBlob = transform.Search("MetaBalls").GetComponent<MCBlob>();

                        Vector3 CPH = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(CentralPowerHub.mnCPH_X, CentralPowerHub.mnCPH_Y, CentralPowerHub.mnCPH_Z);
                        MCBlob.PositionOverride = CPH;

                        int n = 0;
                        // Turrets are counted first so the blob array can be sized exactly before
                        // it is filled.
                        for (int i = 0; i < maMachines.Count; i++)
                        {
                            if (maMachines[i].mEntity.mType == eSegmentEntity.PopupTurret)
                            {
                                n++;
                            }
                        }

                        lBlob.blobs = new float[n][];
                        int t = 0;
                        for (int i = 0; i < maMachines.Count; i++)
                        {
                            if (maMachines[i].mEntity.mType == eSegmentEntity.PopupTurret)
                            {
                                // Turret positions are offsets from the central power hub, scaled
                                // by 1/1200. For example, a turret 600 blocks along x from the hub
                                // becomes x = 0.5, with a blob radius of 1/60.
                                Vector3 newpos = new Vector3(maMachines[i].mEntity.mnX - CentralPowerHub.mnCPH_X, maMachines[i].mEntity.mnY - CentralPowerHub.mnCPH_Y, maMachines[i].mEntity.mnZ - CentralPowerHub.mnCPH_Z);
                                newpos.x = newpos.x / 1200.0f;
                                newpos.y = newpos.y / 1200.0f;
                                newpos.z = newpos.z / 1200.0f;

                                float radius = 1.0f / 60.0f;
                                lBlob.blobs[t] = new float[] { newpos.x, newpos.y, newpos.z, radius };
                                t++;
                            }
                        }
                        lBlob.isoLevel = 200;
                        lBlob.Recalc = true;
                    }
                }
            }
            else
            {
                if (Input.GetKeyDown(KeyCode.LeftControl))
                {
                    mbTacticalMode = !mbTacticalMode;
                }
            }
            // Left-Shift asks the metaball object to rebuild, but only while tactical mode is on.
            if (Input.GetKeyDown(KeyCode.LeftShift))
            {
                if (mbTacticalMode)
                {
                    transform.Search("MetaBalls").GetComponent<MCBlob>().Recalc = true;
                }
            }
            // The help text is rebuilt every frame so that it matches the current camera mode and
            // tactical state.
            string bah = "Holobase V1.337 Active!";
            if (HoloCamera.orthographic == false)
            {
                bah += "\nPress U to enable Map Mode";
            }
            else
            {
                bah += "\nPress U to enable Base Mode";
            }

            if (mbTacticalMode == false)
            {
                bah += "\nPress Left-Ctrl to enable Tactical Mode";
            }
            else
            {
                bah += "\nPress Left-Ctrl to disable Tactical Mode";
            }
            bah += "\nPress K to exit HoloBase";
            
            // If the hosting and client flags are both set, the client count is checked second and
            // wins.
            int nnumClients = 0;
            if (NetworkManager.mbHostingServer)
            {
                nnumClients = NetworkManager.instance.mServerThread.connections.Count;
            }
            if (NetworkManager.mbClientRunning)
            {
                nnumClients = NetworkManager.instance.mClientThread.mOtherPlayers.Count;
            }
            bah += "\nCurrently " + nnumClients + " players in game and using up " + maNetworkPlayers.Count + " network slots";

            UIManager.instance.SetInfoText(bah, 1.0f, false);

            // Machine updates are capped at 256 per frame, or 64 when the frame rate is low, and
            // never more than the list size. With 1000 machines and a cap of 256, each machine is
            // refreshed about once every four frames. With an empty list nothing runs.
            int nMaxMachinesToUpdateThisFrame = 256;
            if (CamDetail.mbFrameRateLow)
            {
                nMaxMachinesToUpdateThisFrame = 64;
            }
            if (nMaxMachinesToUpdateThisFrame >= maMachines.Count)
            {
                nMaxMachinesToUpdateThisFrame = maMachines.Count;
            }
            for (int i = 0; i < nMaxMachinesToUpdateThisFrame; i++)
            {
                // The index is advanced before use and wraps at the list size. A stale index left
                // over after ClearBase therefore wraps to 0 instead of overrunning the list.
                mnNextMachine++;
                if (mnNextMachine >= maMachines.Count)
                {
                    mnNextMachine = 0;
                }
                UpdateMachineLink(mnNextMachine);
            }
            mrTimeUntilDangerPing -= Time.deltaTime;
            mrMineCartPing -= Time.deltaTime;

            UpdateNetworkPlayers();

            if (mrMineCartPing < 0)
            {
                mrMineCartPing = 1; //once per second
                PingAllMineCarts();
            }
            // A pending external spawn request is consumed here by zeroing z after one MobPing has
            // been spawned.
            if (mExternalMobSpawn.z != 0)
            {
                GameObject g = (GameObject)Instantiate(MobPing, mExternalMobSpawn, Quaternion.identity);
                g.transform.localScale = Vector3.zero;
                g.SetActive(true);
                g.transform.forward = mExternalMobFwd;
                g.GetComponent<GrowConstantly>().mbWaitingForTrigger = false;
                mExternalMobSpawn.z = 0;
            }
            if (mrTimeUntilDangerPing < 0) //check for dangers and ping them if found, but don't spam too much
            {
                int nMobCount = MobManager.instance.mActiveMobs.Count;
                if (nMobCount > 0)
                {
                    // Each attempt tests only one mob, chosen in rotation. A miss retries after
                    // 0.5 s, and a ping pushes the next check out to 3 s.
                    int nMobToTest = (mnNumDangers % nMobCount);
                    mnNumDangers++;
                    mrTimeUntilDangerPing = 0.5f;
                    MobEntity m = MobManager.instance.mActiveMobs[nMobToTest];
                    if (m != null)
                    {
                        bool bPing = false;
                        // Only HiveConveyorMynock mobs produce a danger ping.
                        if (m.mType == MobType.HiveConveyorMynock)
                        {
                            bPing = true;
                        }
                        if (bPing)
                        {
                            Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(m.mnX, m.mnY, m.mnZ);
                            pos.x += 0.5f;
                            pos.y += 0.5f;
                            pos.z += 0.5f;
                            GameObject g = (GameObject)Instantiate(DangerPing, pos, DangerPing.transform.rotation);
                            g.transform.localScale = Vector3.zero;
                            g.SetActive(true);
                            g.GetComponent<GrowConstantly>().mbWaitingForTrigger = false;
                            mrTimeUntilDangerPing = 3;
                        }
                    }
                }
            }

            UpdateGUI();

            // U enters map mode only while interacting is allowed, and it always leaves map mode.
            // Entering it switches the holo camera to an orthographic view with a black
            // background, resets the zoom, restricts movement, building and interacting, hides the
            // hotbar and disables the main camera.
            if (Input.GetKeyDown(KeyCode.U))
            {
                if (HoloCamera.orthographic == false)
                {
                    if (UIManager.AllowInteracting)
                    {
                        HoloCamera.orthographic = true;
                        HoloCamera.clearFlags = CameraClearFlags.Color;
                        HoloCamera.backgroundColor = Color.black;
                        HoloCamera.nearClipPlane = -750;
                        TargetHoloSize = 10.0f;
                        UIManager.AddUIRules("HolobaseIso", UIRules.RestrictMovement | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.HideHotBar);
                        if (MainCam == null)
                            MainCam = Camera.main;
                        MainCam.enabled = false;
                        if (PlayerPosition != null)
                        {
                            Destroy(PlayerPosition);
                            PlayerPosition = null;
                        }
                        Debug.LogWarning("Spawning Holo marker for Player");
                        // The marker copies the player's position and rotation once, when map mode
                        // is entered, and is not moved afterwards by this code.
                        PlayerPosition = Instantiate(PlayerMarker) as GameObject;
                        PlayerPosition.name = "Local Player Prefab Marker";
                        PlayerPosition.SetActive(true);
                        PlayerPosition.transform.position = WorldScript.instance.localPlayerInstance.transform.position;
                        PlayerPosition.transform.rotation = WorldScript.instance.localPlayerInstance.transform.rotation;
                        
                        // Depth markers are created only if none exist yet, for example when the
                        // scan found no entities to lower mrDeepestDepth and no markers exist.
                        if (maDepthMarkers.Count == 0)
                        {
                            AddDepthMarkers();
                        }

                    }
                }
                else
                {
                    DisableISOCam();
                }
            }
            if (HoloCamera.orthographic == false)
            {
                // In base mode the holo camera follows the main camera's field of view each frame,
                // so the two views line up.
                HoloCamera.fieldOfView = Camera.main.fieldOfView;
            }
            else
            {
                // Zoom is proportional to the current size. With a target of 10, a scroll of 0.1
                // (4.5 after scaling) and a frame time of 0.02 s, the target drops by 10 × 4.5 ×
                // 0.02 = 0.9, to 9.1.
                float scroll = Input.GetAxis("Mouse ScrollWheel") * 45.0f;
                TargetHoloSize -= (TargetHoloSize * scroll) * Time.deltaTime;
                if (TargetHoloSize < 1.5f)
                {
                    TargetHoloSize = 1.5f;
                }

                // The real orthographic size eases toward the target by Time.deltaTime of the gap
                // each frame.
                HoloCamera.orthographicSize += (TargetHoloSize - HoloCamera.orthographicSize) * Time.deltaTime;

                MovementInput mi = InputManager.GetMovement();
                float horz = mi.Horizontal;
                float vert = mi.Vertical;

                // Panning uses the camera's forward direction flattened onto the horizontal plane,
                // so looking down does not push the camera into the ground. Full input moves it 90
                // units per second.
                Vector3 CamForward = HoloCamera.transform.forward;
                CamForward.y = 0;
                CamForward.Normalize();
                HoloCamera.transform.position += CamForward * vert * Time.deltaTime * 90;
                HoloCamera.transform.position += HoloCamera.transform.right * horz * Time.deltaTime * 90;
            }

        }
    }

    /// <summary>
    /// Spawns a short-lived preview for every active minecart of any of the three tiers. The
    /// preview is placed at the block centre plus the cart's offset within its block and faces the
    /// cart's look direction.
    /// </summary>
    void PingAllMineCarts()
    {
        int nMobCount = MobManager.instance.mActiveMobs.Count;
        for (int n = 0; n < nMobCount; n++)
        {
            MobEntity m = MobManager.instance.mActiveMobs[n];
            if (m == null) continue;
            bool bPing = false;
            if (
                m.mType == MobType.Minecart ||
                m.mType == MobType.Minecart_T2 ||
                m.mType == MobType.Minecart_T3
                )
            {
                bPing = true;
            }
            if (bPing)
            {
                Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(m.mnX, m.mnY, m.mnZ);
                pos.x += 0.5f;
                pos.y += 0.5f;
                pos.z += 0.5f;
                pos += (Vector3)m.mBlockOffset;
                GameObject g = (GameObject)Instantiate(mMineCartPreview, pos, DangerPing.transform.rotation);
                g.transform.forward = m.mLook;
                // ShrinkAndDestroy is added and configured before activation, so it starts with
                // these values.
                g.AddComponent<ShrinkAndDestroy>();
                g.GetComponent<ShrinkAndDestroy>().Size = 1.0f;
                g.GetComponent<ShrinkAndDestroy>().ShrinkRate = 0.3f;
                g.name = "Minecart Ping";
                g.layer = mnHoloLayer;
                g.SetActive(true);
                Destroy(g, 3.0f); //just incase it gets stuck
            }
        }
    }

    /// <summary>
    /// Turns mrDeepestDepth into a count of 100 m markers, placed at the player's x and z. For
    /// example, a value of -350 becomes -3.5 + 1 = -2.5, which truncates to -2, giving markers at n
    /// = -200 and n = -100. Note that the division changes the stored field itself.
    /// </summary>
    void AddDepthMarkers()
    {
        Debug.Log("Generating markers to a depth of " + mrDeepestDepth);
        mrDeepestDepth /= 100;
        mrDeepestDepth++;
        for (int d = (int)mrDeepestDepth; d < 1; d++)
        {
            int n = d * 100;
            // Only the y offset n relative to the constant base varies between markers. The x and
            // z come from the player's position on the next lines.
            Vector3 pos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(4611686017890516992, 4611686017890516992 + n, 4611686017890516992);
            pos.x = WorldScript.instance.localPlayerInstance.transform.position.x;
            pos.z = WorldScript.instance.localPlayerInstance.transform.position.z;
            GameObject g = (GameObject)Instantiate(DepthMarker, pos, Quaternion.identity);
            g.SetActive(true);
            g.GetComponentInChildren<TextMesh>().text = "" + n + "m";
            g.name = "Depth Marker " + n + "m";
            maDepthMarkers.Add(g);
        }
    }
    /// <summary>
    /// Clearing the shared block before adding a value means a later SetTint on the same renderer
    /// replaces this colour instead of combining with it, and the reverse.
    /// </summary>
    public void SetColour(GameObject lObject, Color lCol)
    {
        mpb.Clear();
        mpb.AddColor("_Color", lCol);
        lObject.GetComponent<Renderer>().SetPropertyBlock(mpb);
    }
    public void SetTint(GameObject lObject, Color lCol)
    {
        mpb.Clear();
        mpb.AddColor("_TintColor", lCol);
        lObject.GetComponent<Renderer>().SetPropertyBlock(mpb);
    }

    /// <summary>
    /// Only records flagged RequiresUpdates are refreshed. The entity receives both this component
    /// and its own record, so it can restyle its visuals.
    /// </summary>
    void UpdateMachineLink(int lnIndex)
    {
        var machine = maMachines[lnIndex];
        if (machine.RequiresUpdates)
        {
            machine.mEntity.HolobaseUpdate(this, machine);
        }
    }
    int mnNextSegmentID = 0;

    /// <summary>
    /// Walks the segment update list from mnNextSegmentID, checking up to 256 segments per frame.
    /// It stops early right after the first segment that added at least one entity. When the index
    /// passes the end of the list, the scan is marked finished and depth markers are created if
    /// none exist.
    /// </summary>
    void UpdateBaseExamination()
    {
        if (mnNextSegmentID >= WorldScript.instance.mSegmentUpdater.updateList.Count)
        {
            Debug.LogWarning("Finished examining base!");
            mbBaseExamined = true;
            if (maDepthMarkers.Count == 0)
            {
                AddDepthMarkers();
            }
            return;
        }
        for (int n = 0; n < 256; n++)
        {
            // The break limits each frame to one segment that produced entities, so instantiation
            // work is spread over frames. Empty segments advance 256 per frame.
            if (IterateNextSegment(mnNextSegmentID))
            {
                mnNextSegmentID++;
                break;
            }
            else
            {
                mnNextSegmentID++;
            } 
        }
    }
    /// <summary>
    /// Returns true past the end of the list, which ends the loop. It returns false for null
    /// segments, segments still generating or segments without an entity array, so they are skipped
    /// without stopping the loop.
    /// </summary>
    bool IterateNextSegment(int i)
    {
        if (i >= WorldScript.instance.mSegmentUpdater.updateList.Count)
        {
            return true;
        }
        var segment = WorldScript.instance.mSegmentUpdater.updateList[i];
        if (segment == null)
            return false;
        if (!segment.mbInitialGenerationComplete)
            return false;
        if (segment.mEntities == null)
            return false;
        return AddEntitiesFromSegment(segment);
    }
    /// <summary>
    /// Every entity in every sub-list is attempted, even after one has succeeded. The result is
    /// true if any entity was added.
    /// </summary>
    bool AddEntitiesFromSegment(Segment segment)
    {
        bool bFinished = false;
        for (int n = 0; n < segment.mEntities.Length; n++)
        {
            if (segment.mEntities[n] == null)
            {
                continue;
            }
            if (segment.mEntities[n].Count > 0)
            {
                for (int i = 0; i < segment.mEntities[n].Count; i++)
                {
                    if (AttemptToAddEntity(segment.mEntities[n][i]))
                    {
                        bFinished = true;
                    }
                }
            }
        }
        return bFinished;
    }

    /// <summary>
    /// Resets the scan. The list is cleared before the index returns to 0, and the entities are
    /// gathered later by UpdateBaseExamination.
    /// </summary>
    void ExamineBase()
    {
        mbBaseExamined = false;
        ClearBase();
        Debug.Log("**** HOLO SEARCHING SEGMENT FRUSTA ****");
        mnNextSegmentID = 0;
    }

    /// <summary>
    /// Called back by entities to build their record. Each visual is placed at the block centre
    /// plus its own position adjustment and rotated from the machine flags when the entity is a
    /// MachineEntity. It uses the preview cube when no prefab is given, and the entity type as its
    /// name when no name is given.
    /// </summary>
    public HoloMachineEntity CreateHolobaseEntity(HolobaseEntityCreationParameters parameters)
    {
        var entity = parameters.Entity;
        HoloMachineEntity result = new HoloMachineEntity();
        result.mEntity = entity;
        result.RequiresUpdates = parameters.RequiresUpdates;

        Vector3 lCoords = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(entity.mnX, entity.mnY, entity.mnZ);
        lCoords.x += 0.5f;
        lCoords.y += 0.5f;
        lCoords.z += 0.5f;
        Quaternion rotation = Quaternion.identity;
        var machineEntity = parameters.Entity as MachineEntity;
        if (machineEntity != null)
        {
            rotation = SegmentCustomRenderer.GetRotationQuaternion(machineEntity.mFlags);
        }
        result.VisualisationObjects = new GameObject[parameters.VisualisationObjects.Count];
        for (int i = 0; i < parameters.VisualisationObjects.Count; i++)
        {
            var visualisation = parameters.VisualisationObjects[i];
            var instantiationLocation = lCoords + visualisation.PositionAdjustment;

            var prefab = visualisation.Prefab ?? mPreviewCube;
            GameObject g = (GameObject)Instantiate(prefab, instantiationLocation, rotation);
            result.VisualisationObjects[i] = g;
            g.SetActive(true);
            var rotAdjust = visualisation.RotationAdjustmentY;
            if (rotAdjust != 0)
                g.transform.Rotate(g.transform.up, rotAdjust);
            g.layer = mnHoloLayer;
            g.transform.localScale = visualisation.Scale;
            g.SetActive(true);
            g.name = "HoloBase " + (visualisation.Name ?? entity.mType.ToString());
            // A colour or tint is applied only when its alpha is above zero, so a fully
            // transparent value leaves the prefab's material untouched.
            if (visualisation.Color.a > 0)
                SetColour(g, visualisation.Color);
            if (visualisation.Tint.a > 0)
                SetTint(g, visualisation.Tint);
        }
        // The depth is the entity's y offset from the constant base, cast to int. The lowest value
        // seen becomes mrDeepestDepth.
        var depth = ((int)(entity.mnY - 4611686017890516992));
        if (depth < mrDeepestDepth)
        {
            mrDeepestDepth = depth;
        }
        return result;
    }

    /// <summary>
    /// The entity itself decides whether it appears in the hologram. A null result means it is left
    /// out and nothing is added.
    /// </summary>
    bool AttemptToAddEntity(SegmentEntity lEntity)
    {
        if (lEntity == null)
        {
            return false;
        }
        var machine = lEntity.CreateHolobaseEntity(this);
        if (machine == null)
        {
            return false;
        }
        maMachines.Add(machine);
        return true;

    }

    /// <summary>
    /// Each fill bar shows the current per-minute rate divided by the highest rate seen so far. For
    /// example, with a peak of 1, a reading of 40 raises the peak to 40 and fills the bar; a later
    /// reading of 10 shows 0.25.
    /// </summary>
    public void UpdateGUI()
    {
        if (mbBaseActive == false)
        {
            return;
        }
        float lrSize = 0;

        float lrCurrent = GameManager.mnOresLastMin;
        if (lrCurrent > mrPeakOreMin)
        {
            mrPeakOreMin = lrCurrent;
        }
        if (mrPeakOreMin > 0)
        {
            lrSize = lrCurrent / mrPeakOreMin;
        }
        Ores_Fill_Level.fillAmount = lrSize;
        Ores_Count_Label.text = "" + GameManager.mnTotalOre;
        Ores_Overlay_Label.text = lrCurrent.ToString("F0") + " ore/min";

        lrCurrent = GameManager.mnBarsLastMin;
        if (lrCurrent > mrPeakBarsMin)
        {
            mrPeakBarsMin = lrCurrent;
        }
        lrSize = 0;
        if (mrPeakBarsMin > 0)
        {
            lrSize = lrCurrent / mrPeakBarsMin;
        }
        Bars_Fill_Level.fillAmount = lrSize;
        Bars_Count_Label.text = "" + GameManager.mnTotalBars;
        Bars_Overlay_Label.text = lrCurrent.ToString("F0") + " bars/min";

        float lrRecon = GameManager.mrTotalTimeSimulated;
        // Power per second is calculated only after some time has been simulated, which avoids
        // dividing by zero. In that case the power labels keep their previous text.
        if (lrRecon > 0)
        {
            float lrEffSec = GameManager.mrTotalPowerGenerated / lrRecon;
            if (lrEffSec > mrPeakPowerMin) mrPeakPowerMin = lrEffSec;
            Power_Sec_Label.text = "" + lrEffSec.ToString("F2");
            SetLabel(Total_Power_Label, GameManager.mrTotalPowerGenerated);
        }
        Total_Time_Label.text = "" + GameManager.mrTotalTimeSimulated.ToString("F2");
        SetLabel(Power_Jet_Label, GameManager.mrTotalJetPower);
        SetLabel(Power_Pyro_Label, GameManager.mrTotalPyroPower);
        SetLabel(Power_Solar_Label, GameManager.mrTotalSolarPower);
        PTG_Count_Label.text = "" + GameManager.mnNumPTGs;
        Coal_Label.text = "" + GameManager.mnCoalBurned;
    }

    /// <summary>
    /// Abbreviates values into thousands and millions with two decimals. For example, 999.5 shows
    /// as "999.50", 2500 as "2.50k" and 3,400,000 as "3.40m".
    /// </summary>
    private void SetLabel(UILabel countLabel, float count)
    {
        if (count < 1000)
        {
            countLabel.text = count.ToString("F2");
        }
        else
        {
            count /= 1000;
            if (count < 1000)
            {
                countLabel.text = count.ToString("F2") + "k";
            }
            else
            {
                count /= 1000;
                countLabel.text = count.ToString("F2") + "m";
            }
        }
    }

    /// <summary>
    /// Draws a plain immediate-mode readout in a column at x 256, starting at y 232 with rows 32
    /// pixels apart. Per-minute figures are the totals divided by simulated seconds, multiplied by
    /// 60.
    /// </summary>
    public void xManualOnGUI()
    {
        if (mbBaseActive == false)
        {
            return;
        }
        float lrY = 464.0f - 232.0f;
        Rect lArea = new Rect(256, lrY, 256, 24);
        GUI.TextArea(lArea, "Holobase Active");
        lrY += 32;

        float lurmin = GameManager.mnTotalOre / GameManager.mrTotalTimeSimulated;
        lurmin *= 60;
        lArea = new Rect(256, lrY, 256, 24);
        GUI.TextArea(lArea, "Ore " + GameManager.mnTotalOre + " (" + lurmin.ToString("F2") + "/min)");
        lrY += 32;

        lArea = new Rect(256, lrY, 256, 24);
        float lBarsMin = GameManager.mnTotalBars / GameManager.mrTotalTimeSimulated;
        lBarsMin *= 60.0f;
        GUI.TextArea(lArea, "Bars " + GameManager.mnTotalBars + " (" + lBarsMin.ToString("F2") + "/min)");
        lrY += 32;

        lArea = new Rect(256, lrY, 256, 24);
        GUI.TextArea(lArea, "Total Power : " + GameManager.mrTotalPowerGenerated);
        lrY += 32;

        lArea = new Rect(256, lrY, 256, 24);
        float lrEffSec = GameManager.mrTotalPowerGenerated / GameManager.mrTotalTimeSimulated;
        GUI.TextArea(lArea, "Power/Sec : " + lrEffSec);
        lrY += 32;

        lArea = new Rect(256, lrY, 256, 24);
        GUI.TextArea(lArea, "Total Time : " + GameManager.mrTotalTimeSimulated);
    }
}
