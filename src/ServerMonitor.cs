/*
 * Server statistics readout machine that also accepts power. On the server, LowFrequencyUpdate
 * gathers uptime, player, machine, mob, transmission and production figures once per second.
 * WriteNetworkUpdate and ReadNetworkUpdate carry those figures to clients in a fixed order. On
 * every side, UnityUpdate links the "_Readout" child of the first wrapped game object and grows or
 * shrinks it while mrViewTime is positive. It rebuilds the text at most once per second while the
 * readout is visible.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

public class ServerMonitor : MachineEntity, PowerConsumerInterface
{
    int mnDepthScanned;
    bool mbLinkedToGO;
    Animation mAnimation;

    float mrReadoutScale;
    public float mrViewTime;
    GameObject ViewObject;

    /// <summary>
    /// Enables both the low-frequency and the per-frame update loops.
    /// </summary>
    public ServerMonitor(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base(eSegmentEntity.ServerMonitor, SpawnableObjectEnum.ServerMonitor, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;
    }

    /// <summary>
    /// Clearing the link flag makes the next UnityUpdate find the readout again once a new game
    /// object exists.
    /// </summary>
    public override void DropGameObject()
    {
        ViewObject = null;
        base.DropGameObject();
        mbLinkedToGO = false;
    }

    bool mbAttackIndicatorActive;

    float mrUpdateVisuals;

    public override void UnityUpdate()
    {
        // Waits until the wrapper has a game object. On linking, the readout starts hidden at zero
        // scale, and the timer is set to -1 so the text is built on the first visible frame.
        if (!mbLinkedToGO)
        {
            if (mWrapper == null || (!mWrapper.mbHasGameObject))
                return;
            if (mWrapper.mGameObjectList == null)
            {
                Debug.LogError("TS missing game object #0?");
            }

            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("TS missing game object #0 (GO)?");
            }
            ViewObject = mWrapper.mGameObjectList[0].transform.Search("_Readout").gameObject;
            ViewObject.SetActive(false);
            ViewObject.transform.localScale = Vector3.zero;
            mbLinkedToGO = true;
            mrReadoutScale = 0f;
            mrUpdateVisuals = -1f;
        }
        mrUpdateVisuals -= Time.deltaTime;

        // The readout grows by frame time, reaching full size in one second. It shrinks by 5% per
        // frame and snaps to hidden below 0.1, about 45 frames from full. It is drawn at twice
        // this scale.
        if(mrViewTime > 0)
        {
            ViewObject.SetActive(true);
            mrReadoutScale += Time.deltaTime;
            if (mrReadoutScale > 1)
                mrReadoutScale = 1f;
        }
        else
        {
            mrReadoutScale *= 0.95f;
            if(mrReadoutScale < 0.1f)
            {
                mrReadoutScale = 0;
                ViewObject.SetActive(false);
            }
        }
        ViewObject.transform.localScale = new Vector3(mrReadoutScale *2, mrReadoutScale * 2, mrReadoutScale * 2);

        if(mrUpdateVisuals < 0f && mrReadoutScale > 0)
        {
            string lStatus = "Server Readout - ";
            lStatus += WorldScript.instance.mWorldData.mName;
            // Uptime in seconds becomes days through seconds. For example, 90061 shows as
            // 01d:01h:01m:01s.
            TimeSpan tSpan = TimeSpan.FromSeconds((double)mrUptime);
            string lnSeconds = string.Format("{0:D2}d:{1:D2}h:{2:D2}m:{3:D2}s",
                                            tSpan.Days,
                                            tSpan.Hours,
                                            tSpan.Minutes,
                                            tSpan.Seconds);

            lStatus += "\nWorld Uptime : " + lnSeconds;
            lStatus += "\n" + mnCurrentPlayers + " out of " + mnMaxPlayers + " players connected.";
            // P1 prints a fraction as a percentage with one decimal, so 0.256 shows as about
            // 25.6%.
            lStatus += "\n" + mnNumMachines + " active machines" + " (Load : " + mrMachineLoadPercent.ToString("P1") + ")";
            lStatus += "\n" + mnNumMobs + " active mobs" + " (Load : " + mrMobLoadPercent.ToString("P1") + ")";
            lStatus += "\nServer Transmission Progress : " + mrServerLoadPercent.ToString("P1");
            lStatus += "\n(" + mnSegmentsToSent + " segments left to send)";
            lStatus += "\n(" + BarsMin + " Bars/" + OresMin + " Ores/" + PowerMin + " Power/Min)";

            mrUpdateVisuals = 1f;
            // The same text goes to both text meshes.
            ViewObject.transform.Search("ReadoutText").GetComponent<TextMesh>().text = lStatus;
            ViewObject.transform.Search("ReadoutText_DS").GetComponent<TextMesh>().text = lStatus;
        }
    }

    float mrScanDelay;

    public float mrUptime;
    public int mnCurrentPlayers,mnMaxPlayers,mnNumMachines;
    public float mrMachineLoadPercent;
    public int mnNumMobs;
    public float mrMobLoadPercent;
    public float mrServerLoadPercent;

    public int mnSegmentsToSent;

    public int BarsMin, OresMin, PowerMin;

    public override void LowFrequencyUpdate()
    {
        // The view timer counts down before the server check, so clients expire it too.
        mrViewTime -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (!WorldScript.mbIsServer)
            return;
        // Skips gathering until a one-second delay has elapsed.
        if (mrScanDelay > 0.0f)
        {
            mrScanDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            return;
        }
        mrScanDelay = 1;
        mrUptime = WorldScript.instance.mWorldData.mrWorldTimePlayed;

        int lnConnectedPlayers;
        // Players are counted only when hosting. Otherwise the counts are zero and the
        // transmission loop does not run.
        if (NetworkManager.mbHostingServer)
        {
            lnConnectedPlayers = NetworkManager.instance.mServerThread.connections.Count;
            mnCurrentPlayers = NetworkManager.instance.mServerThread.connections.Count;
            mnMaxPlayers = NetworkManager.instance.mServerThread.mnMaxPlayerCount;
        }
        else
        {
            lnConnectedPlayers = 0;
            mnCurrentPlayers = 0; mnMaxPlayers = 0;
        }
        mnNumMachines = SegmentUpdater.TotalUpdatedEntities_Readback;
        mrMachineLoadPercent = HUDManager.LowFrequencyLoad;
        mnNumMobs = MobManager.mnActiveMobCount;
        mrMobLoadPercent = HUDManager.MobUpdateLoad;
        int lnSent = 0;
        int lnTotal = 0;

        // Only connections in the Playing state add their frustum counts. For example, 30 sent of
        // 40 total gives 0.75 and 10 segments left, while a zero total leaves the percentage at 0.
        for (int i = 0; i < lnConnectedPlayers; i++)
        {
            NetworkServerConnection lConnection = NetworkManager.instance.mServerThread.connections[i];
            if (lConnection == null)
                continue;
            if (lConnection.mState != eNetworkConnectionState.Playing)
                continue;
            lnSent += lConnection.mPlayer.mFrustrum.mnNumSent;
            lnTotal += lConnection.mPlayer.mFrustrum.mnTotal;
        }
        float lrSentPercent = 0;
        if (lnTotal > 0)
            lrSentPercent = lnSent / (float)lnTotal;
        mrServerLoadPercent = lrSentPercent;
        mnSegmentsToSent = lnTotal - lnSent;
        BarsMin = GameManager.mnBarsLastMin;
        OresMin = GameManager.mnOresLastMin;
        // Power per minute is truncated to a whole number.
        PowerMin = (int)GameManager.mrPowerLastMin;

    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    /// <summary>
    /// Must read the same twelve values in the same order WriteNetworkUpdate writes them, after the
    /// base data.
    /// </summary>
    public override void ReadNetworkUpdate(System.IO.BinaryReader reader)
    {
        base.ReadNetworkUpdate(reader);

        mrUptime = reader.ReadSingle();
        mnCurrentPlayers = reader.ReadInt32();
        mnMaxPlayers = reader.ReadInt32();
        mnNumMachines = reader.ReadInt32();
        mrMachineLoadPercent = reader.ReadSingle();
        mnNumMobs = reader.ReadInt32();
        mrMobLoadPercent = reader.ReadSingle();
        mrServerLoadPercent = reader.ReadSingle();
        mnSegmentsToSent = reader.ReadInt32();
        BarsMin = reader.ReadInt32();
        OresMin = reader.ReadInt32();
        PowerMin = reader.ReadInt32();
    }

    /// <summary>
    /// Any change to this order or type list must be mirrored in ReadNetworkUpdate.
    /// </summary>
    public override void WriteNetworkUpdate(System.IO.BinaryWriter writer)
    {
        base.WriteNetworkUpdate(writer);
        writer.Write(mrUptime);
        writer.Write(mnCurrentPlayers);
        writer.Write(mnMaxPlayers);
        writer.Write(mnNumMachines);
        writer.Write(mrMachineLoadPercent);
        writer.Write(mnNumMobs);
        writer.Write(mrMobLoadPercent);
        writer.Write(mrServerLoadPercent);
        writer.Write(mnSegmentsToSent);
        writer.Write(BarsMin);
        writer.Write(OresMin);
        writer.Write(PowerMin);
    }

    #region Power

    public float mrCurrentPower;
    public float mrMaxPower = 100.0f;
    public float mrMaxTransferRate = 100.0f;

    #endregion
    #region Interface

    /// <summary>
    /// Free room is maximum minus stored power.
    /// </summary>
    public float GetRemainingPowerCapacity()
    {
        return (mrMaxPower - mrCurrentPower); //Bottleneck
    }

    public float GetMaximumDeliveryRate()
    {
        return mrMaxTransferRate;
    }

    public float GetMaxPower()
    {
        return mrMaxPower; ;
    }

    /// <summary>
    /// Accepts all or nothing, with no partial amount. At max 100 and current 80, a delivery of 20
    /// succeeds and 21 is refused. Accepted power marks the entity dirty.
    /// </summary>
    public bool DeliverPower(float amount)
    {
        if (amount > GetRemainingPowerCapacity())
            return false; //I can't take that.. TakingItTooFarHOVERTANK.gif
        mrCurrentPower += amount;
        MarkDirtyDelayed();
        return true;
    }

    /// <summary>
    /// Power is accepted from any entity.
    /// </summary>
    public bool WantsPowerFromEntity(SegmentEntity entity)
    {
        return true;
    }
    #endregion
}
