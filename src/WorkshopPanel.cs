using System;
using System.Collections.Generic; //Added for generic list support

using UnityEngine;

public class WorkshopPanel : MonoBehaviour
{
    public const string InterfaceName = "WorkshopPanel";

    UILabel Block_ID_Label;
    UILabel Block_Name_Label;

    UILabel Block_Vertex_Label;
    UILabel Block_Polygon_Label;

    UILabel Workshop_Size_Label;

    // Toggled by pressing I key.
    public bool mbDetailsShown = false;
    /// <summary>
    /// Nothing in this class sets this to true; it is public, so other code can open the behaviours
    /// panel.
    /// </summary>
    public bool mbBehavioursShown = false;

    private float mrDetailRestX = 0.0f;
    private float mrBehaviourRestX = 0.0f;

    public static WorkshopPanel instance = null;

    UIPanel WorkshopDetailPanel;
    UIPanel WorkshopBehaviourPanel;

    UISprite Workshop_Warning_Indicator = null;

    /// <summary>
    /// True while the previous frame saw a workshop, so leaving one removes the rule sets only
    /// once.
    /// </summary>
    private bool mbInWorkshop = false;

    private int mnUpdates = 0;

    void Start()
    {
        // The named objects must exist and be active at Start, because GetComponent on a failed
        // Find throws here.
        instance = this;

        Block_ID_Label = GameObject.Find("Block_ID_Label").GetComponent<UILabel>();
        Block_Name_Label = GameObject.Find("Block_Name_Label").GetComponent<UILabel>();

        Block_Vertex_Label = GameObject.Find("Block_Vertex_Label").GetComponent<UILabel>();
        Block_Polygon_Label = GameObject.Find("Block_Polygon_Label").GetComponent<UILabel>();

        Workshop_Size_Label = GameObject.Find("Workshop_Size_Label").GetComponent<UILabel>();

        Workshop_Warning_Indicator = GameObject.Find("Workshop_Warning_Indicator").GetComponent<UISprite>();
        
        mbDetailsShown = false;
        mbBehavioursShown = false;
    }

    /// <summary>
    /// Track whether each panel's main rule set is registered, so AddUIRules runs once per opening
    /// rather than every frame.
    /// </summary>
    bool mbAddedDetailsUIRules = false;
    bool mbAddedBehavioursUIRules = false;

    // Update is called once per frame
    void Update()
    {
        ++mnUpdates;

        if (!GameState.GameStarted || !WorldScript.mbHasPlayer)
        {
            return;
        }

        if (WorldScript.instance.localPlayerInstance == null)
        {
            return;
        }

        Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

        if (Workshop != null)
        {
            mbInWorkshop = true;

            Block_Name_Label.text = Workshop.mName;

            if (WorkshopDetailPanel == null)
            {
                WorkshopDetailPanel = UIManager.instance.WorkshopDetailPanel.GetComponent<UIPanel>();
            }

            if (WorkshopBehaviourPanel == null)
            {
                WorkshopBehaviourPanel = UIManager.instance.WorkshopBehaviourPanel.GetComponent<UIPanel>();
            }

            if (Workshop.mSlotID != 0)
            {
                // Slot IDs are shown relative to 32512, so slot 32520 shows as 8; slot 0 leaves
                // the previous text in place.
                Block_ID_Label.text = (Workshop.mSlotID - 32512).ToString();
            }

            Workshop_Size_Label.text = Workshop.mnDim + "x";

            int nVertCount = 0;
            int nPolyCount = 0;

            // Counts are summed over every preview mesh; a null mesh sets both labels to "Missing
            // Mesh", and that text stays unless a mesh gives a nonzero count.
            for (int i = 0; WorldScript.instance.localPlayerInstance.workshopPreviewMeshes != null && i < WorldScript.instance.localPlayerInstance.workshopPreviewMeshes.Length; i++)
            {
                if (WorldScript.instance.localPlayerInstance.workshopPreviewMeshes == null)
                {
                    Block_Vertex_Label.text = "Missing Mesh";
                    Block_Polygon_Label.text = "Missing Mesh";
                }
                else
                {
                    Mesh Mesh = WorldScript.instance.localPlayerInstance.workshopPreviewMeshes[i];

                    if (Mesh == null)
                    {
                        Block_Vertex_Label.text = "Missing Mesh";
                        Block_Polygon_Label.text = "Missing Mesh";
                    }
                    else
                    {
                        nVertCount += Mesh.vertexCount;

                        if (Mesh.triangles == null)
                        {
                            nPolyCount = 0;
                            Block_Polygon_Label.text = "NULL TRIANGLES!";
                        }
                        else
                        {
                            // Mesh.triangles holds three indices per triangle, so a mesh of 100
                            // triangles adds 300 here.
                            nPolyCount += Mesh.triangles.Length;
                        }
                    }
                }
            }

            if (nPolyCount != 0)
            {
                Block_Polygon_Label.text = nPolyCount.ToString();
            }

            if (nVertCount != 0)
            {
                Block_Vertex_Label.text = nVertCount.ToString();
            }

            // The warning bar fills in proportion to the count: 512 fills half of it, and 1024 or
            // more fills it completely.
            Workshop_Warning_Indicator.fillAmount = (float)nPolyCount / 1024.0f;

            //Actually flash the hell out of it when it goes over
            if (Workshop_Warning_Indicator.fillAmount >= 1.0f && mnUpdates % 30 < 15)
            {
                // Once the bar is full, it is blanked for 15 of every 30 frames counted by
                // mnUpdates, so it blinks.
                Workshop_Warning_Indicator.fillAmount = 0.0f;
            }

            if (true == UIManager.mbEditingTextField || Console.IsOpen)
            {
                //Ignore this.
            }
            else
            {
                if (Input.GetKeyDown(KeyCode.I) && UIManager.AllowInteracting) //Details Panel Toggle
                {
                    mbDetailsShown = !mbDetailsShown;
                }

                // Y starts a new design: the server calls the workshop manager directly, while a
                // client sends "new design" for the server handler to run with its player.
                if (Input.GetKeyDown(KeyCode.Y))
                {
                    Debug.Log("Start new design");

                    if (WorldScript.mbIsServer == true)
                    {
                        CustomObjectManager.instance.mWorkshopManager.StartNewDesign(WorldScript.mLocalPlayer, Workshop);
                    }
                    else
                    {
                        NetworkManager.instance.SendInterfaceCommand("WorkshopPanel", "new design", null, null, Workshop, 0.0f);
                    }
                }
            }

            //Update our panels
            if (mbDetailsShown == true)
            {
                UIManager.instance.WorkshopDetailPanel.SetActive(true);

                // While a panel is shown, its alpha rises by the frame time and its position moves
                // 10% closer to the origin each frame: 100 becomes 90, then 81.
                WorkshopDetailPanel.alpha += Time.deltaTime;
                UIManager.instance.WorkshopDetailPanel.transform.localPosition *= 0.9f;

                if (mbAddedDetailsUIRules == false)
                {
                    UIManager.AddUIRules("WorkshopDetails", UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor);
                    UIManager.AddUIRules("WorkshopDetailsRate", UIRules.SetUIUpdateRate);

                    mbAddedDetailsUIRules = true;
                }
            }
            else
            {
                if (mbAddedDetailsUIRules == true)
                {
                    // On hide, the input restrictions are lifted at once, but the rate rule is
                    // removed only after the panel has faded and been deactivated.
                    UIManager.RemoveUIRules("WorkshopDetails");
                    mbAddedDetailsUIRules = false;
                }

                WorkshopDetailPanel.alpha -= Time.deltaTime;
                // Hiding slides the panel 4 units left per frame while its alpha falls, and the
                // panel is deactivated once its alpha reaches 0.01 or below.
                WorkshopDetailPanel.cachedTransform.localPosition += Vector3.left * 4.0f;

                if (WorkshopDetailPanel.cachedGameObject.activeSelf && WorkshopDetailPanel.alpha <= 0.01f)
                {
                    WorkshopDetailPanel.cachedGameObject.SetActive(false);

                    UIManager.RemoveUIRules("WorkshopDetailsRate");
                }
            }
            
            if (mbBehavioursShown == true)
            {
                UIManager.instance.WorkshopBehaviourPanel.SetActive(true);

                WorkshopBehaviourPanel.alpha += Time.deltaTime;
                WorkshopBehaviourPanel.cachedTransform.localPosition *= 0.9f;

                if (mbAddedBehavioursUIRules == false)
                {
                    UIManager.AddUIRules("WorkshopBehaviours", UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.SetUIUpdateRate);
                    UIManager.AddUIRules("WorkshopBehavioursRate", UIRules.SetUIUpdateRate);

                    mbAddedBehavioursUIRules = true;
                }
            }
            else
            {
                if (mbAddedBehavioursUIRules == true)
                {
                    UIManager.RemoveUIRules("WorkshopBehaviours");
                    mbAddedBehavioursUIRules = false;
                }

                WorkshopBehaviourPanel.alpha -= Time.deltaTime;
                WorkshopBehaviourPanel.cachedTransform.localPosition += Vector3.right * 4.0f;

                if (WorkshopBehaviourPanel.cachedGameObject.activeSelf && WorkshopBehaviourPanel.alpha <= 0.01f)
                {
                    WorkshopBehaviourPanel.cachedGameObject.SetActive(false);

                    UIManager.RemoveUIRules("WorkshopBehavioursRate");
                }
            }
        }
        else
        {
            // Leaving a workshop removes both main rule sets once and clears the flags, so the
            // sets are added again on the next entry.
            if (mbInWorkshop == true)
            {
                mbInWorkshop = false;

                UIManager.RemoveUIRules("WorkshopDetails");
                UIManager.RemoveUIRules("WorkshopBehaviours");

                mbAddedDetailsUIRules = false;
                mbAddedBehavioursUIRules = false;
            }

            Block_Name_Label.text = "Not in Workshop";
            Block_ID_Label.text = "?????";

            // Outside a workshop, both panels keep fading and sliding away every frame without
            // being deactivated.
            UIManager.instance.WorkshopBehaviourPanel.GetComponent<UIPanel>().alpha -= Time.deltaTime;
            UIManager.instance.WorkshopDetailPanel.GetComponent<UIPanel>().alpha -= Time.deltaTime;

            UIManager.instance.WorkshopBehaviourPanel.transform.localPosition += Vector3.right * 4.0f;
            UIManager.instance.WorkshopDetailPanel.transform.localPosition += Vector3.left * 4.0f;
        }
    }

    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        // Only commands that target a Workshop do anything, and every command returns null.
        Workshop workshop = nic.target as Workshop;

        if (workshop != null)
        {
            workshop.mbNetworkUpdated = true;

            if (nic.command.Equals("name"))
            {
                string name = (string)nic.payload;

                workshop.mName = name;

                workshop.MarkDirtyDelayed();
            }
            else if (nic.command.Equals("clear"))
            {
                // Clearing uses the requesting player's frustum, not the server's own.
                workshop.ClearContent(player.mFrustrum);
            }
            else if (nic.command.Equals("unified"))
            {
                // The payload is bool.ToString text such as "True"; the change and the rebuild
                // happen only when it differs from the current state, so a repeated command has no
                // effect.
                bool bUnified = bool.Parse(nic.payload);
                bool bHasUnified = (workshop.GetBehaviour(eCustomObjectBehaviours.Unified) != null);

                if (bUnified != bHasUnified)
                {
                    if (bUnified)
                    {
                        CustomObjectBehaviour behaviour = new CustomObjectBehaviour();
                        behaviour.mBehaviour = eCustomObjectBehaviours.Unified;

                        workshop.AddBehaviour(behaviour);
                    }
                    else
                    {
                        workshop.RemoveBehaviour(eCustomObjectBehaviours.Unified);
                    }

                    workshop.MarkDirtyDelayed();
                }
            }
            else if (nic.command.Equals("new design"))
            {
                CustomObjectManager.instance.mWorkshopManager.StartNewDesign(player, workshop);
            }
        }

        return (null);
    }
}
