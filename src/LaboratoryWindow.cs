/*
 * Builds and refreshes the window for a laboratory, always acting on the lab's center piece, in
 * one of two modes: Reverse, which analyses an item and banks research points, and Project, which
 * runs a chosen experiment that consumes listed item requirements. SpawnWindow lays out the
 * widgets for the current mode. UpdateMachine refreshes power and state on every call and repaints
 * the rest only when the dirty flag is set or an item is being processed. Button clicks change the
 * lab through private static methods, which apply the change locally and, when not running as the
 * server, forward a named interface command that HandleNetworkCommand replays with the same
 * methods. The selectedProject index is shared between the click handler, the layout code, the
 * help entries and OnClose.
 */
using System;
using System.Collections.Generic;

public class LaboratoryWindow : BaseMachineWindow
{
    /// <summary>
    /// The command strings are sent through SendInterfaceCommand and matched in the
    /// HandleNetworkCommand switch, so the sending and receiving sides must use identical values.
    /// </summary>
    public const string InterfaceName = "LaboratoryWindow";
    public const string InterfaceToggleMode = "ToggleMode";
    public const string InterfaceCollectRP = "CollectRP";
    public const string InterfaceCollectProject = "CollectProject";
    public const string InterfaceSelectProject = "SelectProject";
    /// <summary>
    /// Also used as a widget name prefix: each project option icon is named with this prefix plus
    /// its list index, and ButtonClicked parses that index back out.
    /// </summary>
    public const string ProjectOptionIcon = "ProjectOptionIcon";

    /// <summary>
    /// Set when the mode label, switch button and mode-specific widgets should be repainted on the
    /// next UpdateMachine call.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Index into the list from GetEligibleLaboratoryProjects, with -1 meaning nothing is picked.
    /// It is an index rather than a key, so it relies on that list keeping the same order between
    /// calls.
    /// </summary>
    private int selectedProject = -1;
    /// <summary>
    /// Name last written to the CurrentItemName label, so UpdateProject only resets the label and
    /// icon when it changes; null means the placeholder is showing or nothing has been written yet.
    /// </summary>
    private string currentItemName = null;
    /// <summary>
    /// Snapshot of the remaining requirement amounts taken when the layout was built, indexed like
    /// mRemainingItemRequirements; UpdateProject compares against it to refresh only the labels
    /// that changed.
    /// </summary>
    private int[] requirementAmounts = null;

    public LaboratoryWindow()
    {
    }

    /// <summary>
    /// Laboratory pieces share one center; reads and writes go to the target itself when it is the
    /// center, otherwise to its linked center.
    /// </summary>
    private Laboratory GetCenterLab(SegmentEntity targetEntity)
    {
        Laboratory lab = targetEntity as Laboratory;
        if (lab.mbIsCenter)
        {
            return lab;
        }
        else
        {
            return lab.mLinkedCenter;
        }
    }

    /// <summary>
    /// Adds the widgets common to both modes and then the mode-specific ones, and sets dirty so the
    /// first UpdateMachine fills in the mode label, switch button state and live values.
    /// </summary>
    public override void SpawnWindow(SegmentEntity targetEntity)
    {
        Laboratory lab = GetCenterLab(targetEntity);
        manager.SetTitle("Laboratory");
        manager.AddPowerBar("power", 0, 5);
        manager.AddBigLabel("Mode", string.Empty, UnityEngine.Color.white, 180, -10);
        manager.AddTabButton("SwitchMode", "Switch Mode", true, 180, 30);
        manager.AddBigLabel("State", string.Empty, UnityEngine.Color.white, 20, 60);

        // Every mode other than Reverse gets the project layout.
        if ((int)lab.mMode == (int)Laboratory.OperationalMode.Reverse)
        {
            AddDecompose(lab);
        }
        else
        {
            AddProject(lab);
        }

        dirty = true;
    }

    /// <summary>
    /// When a project option was clicked but no project was started, this undoes the flag and state
    /// text set by the option click. The selection index is reset in every case, so reopening the
    /// window starts with nothing picked.
    /// </summary>
    public override void OnClose(SegmentEntity targetEntity)
    {
        Laboratory lab = GetCenterLab(targetEntity);
        if (selectedProject >= 0 && lab != null && lab.mMode == Laboratory.OperationalMode.Project && lab.mCurrentProject == null)
        {
            lab.mbSelectedProject = false;
            lab.FriendlyState = "Choose an experiment!";
        }

        this.selectedProject = -1;
    }

    /// <summary>
    /// Only placeholders are added here; UpdateDecompose fills in the item icon, its radial
    /// progress, its name and the banked RP count.
    /// </summary>
    private void AddDecompose(Laboratory lab)
    {
        manager.AddBigRadialFillIcon("DecomposeItem", "empty", 1.0f, UnityEngine.Color.white, 0, 105);
        manager.AddBigLabel("DecomposeName", string.Empty, UnityEngine.Color.white, 120, 105);
        manager.AddBigLabel("RPLabel", "RP:", UnityEngine.Color.white, 170, 140);
        manager.AddHugeLabel("BankedRP", "0", UnityEngine.Color.white, 210, 137);
        manager.AddButton("PickupRP", "Collect", 180, 180);
    }

    /// <summary>
    /// Lays out one of two views: with a running project, the processing item and the remaining
    /// requirements; otherwise the eligible projects, plus the requirements of the selected one.
    /// Rows stack downward from yOffset 220. With a running project and two requirements, the item
    /// row sits at 220, the Requirements label at 345 and the requirement rows at 385 and 445.
    /// </summary>
    private void AddProject(Laboratory lab)
    {
        manager.AddBigLabel("CurrentLabel", "Current:", UnityEngine.Color.white, 0, 105);
        manager.AddBigLabel("CurrentName", string.Empty, UnityEngine.Color.white, 180, 145);
        string icon = "empty";
        string name = string.Empty;
        int yOffset = 220;

        if (lab.mCurrentProject != null)
        {
            // Have a current project
            if (lab.mState == Laboratory.OperationalState.Finished)
            {
                manager.AddButton("PickupProject", "Collect Research", 60, 180);
            }

            string itemIcon = "empty";
            string itemName = string.Empty;
            if (lab.mCurrentProcessingItem != null)
            {
                itemIcon = ItemManager.GetItemIcon(lab.mCurrentProcessingItem);
                itemName = ItemManager.GetItemName(lab.mCurrentProcessingItem);
            }
            manager.AddBigIcon("CurrentItemIcon_BG", itemIcon, UnityEngine.Color.gray, 0, yOffset);
            manager.AddBigRadialFillIcon("CurrentItemIcon", itemIcon, 1.0f, UnityEngine.Color.white, 0, yOffset);
            manager.AddBigLabel("CurrentItemName", itemName, UnityEngine.Color.white, 120, yOffset);
            // Moves past the big icon row before the requirements header.
            yOffset += 125;

            manager.AddBigLabel("RequirementsLabel", "Requirements", UnityEngine.Color.white, 0, yOffset);
            yOffset += 40;
            icon = lab.mCurrentProject.IconName;
            name = lab.mCurrentProject.Name;

            // The snapshot is rebuilt with every layout so that it mirrors
            // mRemainingItemRequirements index for index, which UpdateProject depends on.
            requirementAmounts = new int[lab.mRemainingItemRequirements.Count];
            for (int i = 0; i < lab.mRemainingItemRequirements.Count; i++)
            {
                ProjectItemRequirement requirement = lab.mRemainingItemRequirements[i];
                requirementAmounts[i] = requirement.Amount;
                string buttonIcon = "Unknown";
                string buttonName = "Unknown";
                // A requirement names either an item (ItemID of zero or more) or a terrain cube
                // type; when it is neither, the row keeps the Unknown icon and name.
                if (requirement.ItemID >= 0)
                {
                    buttonIcon = ItemManager.GetItemIcon(requirement.ItemID);
                    buttonName = ItemManager.GetItemName(requirement.ItemID);
                }
                else if (requirement.CubeType != 0)
                {
                    buttonIcon = TerrainData.GetIconNameForValue(requirement.CubeType, requirement.CubeValue);
                    buttonName = TerrainData.GetNameForValue(requirement.CubeType, requirement.CubeValue);
                }
                // The index in each widget name lets UpdateProject address "requirementAmount" + i
                // directly.
                manager.AddIcon("requirementIcon" + i, buttonIcon, UnityEngine.Color.white, 0, yOffset);
                manager.AddBigLabel("requirementName" + i, buttonName, UnityEngine.Color.white, 50, yOffset - 10);
                manager.AddHugeLabel("requirementAmount" + i, requirement.Amount.ToString(), UnityEngine.Color.white, 50, yOffset + 17);
                yOffset += 60;
            }
        }
        else
        {
            List<ResearchDataEntry> projects = WorldScript.mLocalPlayer.mResearch.GetEligibleLaboratoryProjects();
            if (projects.Count == 0)
            {
                // Returns before the ProjectIcon and ProjectName widgets are added, so those
                // widgets are absent in this view.
                manager.AddBigLabel("ProjectsLabel", "All projects researched!", UnityEngine.Color.red, 0, yOffset);
                // No projects.

                this.selectedProject = -1;
                return;
            }

            // The Start Project button and the requirement list appear only after one of the
            // project options has been clicked.
            if (this.selectedProject >= 0)
            {
                manager.AddButton("StartProject", "Start Project", 60, 180);
                manager.AddBigLabel("RequirementsLabel", "Requirements", UnityEngine.Color.white, 0, yOffset);
                yOffset += 40;

                // If the eligible list has shrunk since the click, the selection falls back to the
                // first project. The list is known to be non-empty here, because the empty case
                // returned above.
                if (this.selectedProject >= projects.Count)
                {
                    this.selectedProject = 0;
                }
                // Display the requirements
                ResearchDataEntry existing = projects[this.selectedProject];
                icon = existing.IconName;
                name = existing.Name;
                for (int i = 0; i < existing.ProjectItemRequirements.Count; i++)
                {
                    ProjectItemRequirement requirement = existing.ProjectItemRequirements[i];
                    string buttonIcon = "unknown";
                    string buttonName = "Unknown";
                    if (requirement.ItemID >= 0)
                    {
                        buttonIcon = ItemManager.GetItemIcon(requirement.ItemID);
                        buttonName = ItemManager.GetItemName(requirement.ItemID);
                    }
                    else if (requirement.CubeType != 0)
                    {
                        buttonIcon = TerrainData.GetIconNameForValue(requirement.CubeType, requirement.CubeValue);
                        buttonName = TerrainData.GetNameForValue(requirement.CubeType, requirement.CubeValue);
                    }
                    manager.AddIcon("requirementIcon" + i, buttonIcon, UnityEngine.Color.white, 0, yOffset);
                    manager.AddBigLabel("requirementName" + i, buttonName, UnityEngine.Color.white, 50, yOffset - 10);
                    manager.AddHugeLabel("requirementAmount" + i, requirement.Amount.ToString(), UnityEngine.Color.white, 50, yOffset + 17);
                    yOffset += 60;
                }
            }

            // The option list comes after any requirement rows, so option rows shift down when a
            // selection is shown.
            manager.AddBigLabel("ProjectsLabel", "Possible Projects", UnityEngine.Color.white, 0, yOffset);
            yOffset += 20;
            manager.AddLabel(GenericMachineManager.LabelType.OneLineFullWidth, "ProjectsLabelHint", "Consult the research station for details", UnityEngine.Color.white, false, 0, yOffset);
            yOffset += 40;
            for (int i = 0; i < projects.Count; i++)
            {
                ResearchDataEntry existing = projects[i];
                string buttonIcon = existing.IconName;
                string buttonName = existing.Name;
                // The trailing index i is the position in the same eligible list that StartProject
                // and GetContextualHelp index into.
                manager.AddIcon(LaboratoryWindow.ProjectOptionIcon + i, buttonIcon, UnityEngine.Color.white, 0, yOffset);
                manager.AddBigLabel("ProjectOptionName" + i, buttonName, UnityEngine.Color.white, 50, yOffset);
                yOffset += 60;
            }
        }

        // Placed at a fixed height regardless of yOffset. The icon and name stay at their empty
        // defaults when there is neither a current project nor a selection.
        manager.AddIcon("ProjectIcon", icon, UnityEngine.Color.white, 0, 150);
        manager.AddBigLabel("ProjectName", name, UnityEngine.Color.white, 60, 150);
    }

    /// <summary>
    /// Power and the state text refresh on every call. While an item is being processed, dirty is
    /// forced on each call, so progress fills repaint every frame; otherwise UpdateState runs only
    /// once per dirty mark.
    /// </summary>
    public override void UpdateMachine(SegmentEntity targetEntity)
    {
        Laboratory lab = GetCenterLab(targetEntity);
        manager.UpdatePowerBar("power", lab.mrCurrentPower, lab.mrMaxPower);
        manager.UpdateLabel("State", lab.FriendlyState, UnityEngine.Color.white);

        if (lab.mCurrentProcessingItem != null)
        {
            // An item is being processed. Show progress.
            this.dirty = true;
        }

        if (dirty)
        {
            UpdateState(lab);
            dirty = false;
        }
    }

    /// <summary>
    /// Repaints the mode label and the switch button's enabled state, then hands off to the
    /// mode-specific updater.
    /// </summary>
    private void UpdateState(Laboratory lab)
    {
        if (lab.mMode == Laboratory.OperationalMode.Reverse)
        {
            manager.UpdateLabel("Mode", "Analyse", UnityEngine.Color.white);
        }
        else
        {
            manager.UpdateLabel("Mode", "Experiment", UnityEngine.Color.white);
        }

        // In Reverse, switching is allowed only when the lab is not Finished and no item is being
        // processed. In Project, it is allowed only while mrProgress is zero or below, so a
        // project at progress 0.3 disables the button.
        bool enabled = false;
        if (lab.mMode == Laboratory.OperationalMode.Reverse && lab.mState != Laboratory.OperationalState.Finished && lab.mCurrentProcessingItem == null)
        {
            enabled = true;
        }
        if (lab.mMode == Laboratory.OperationalMode.Project && lab.mrProgress <= 0)
        {
            enabled = true;
        }

        manager.UpdateTabButton("SwitchMode", enabled);

        if (lab.mMode == Laboratory.OperationalMode.Reverse)
        {
            UpdateDecompose(lab);
        }
        else
        {
            UpdateProject(lab);
        }
    }

    /// <summary>
    /// With no item being processed, the icon shows "empty" at full fill; otherwise the fill tracks
    /// mrProgress. The banked RP label is rewritten on each call.
    /// </summary>
    private void UpdateDecompose(Laboratory lab)
    {
        string itemIcon = "empty";
        string itemName = string.Empty;
        float progress = 1;
        if (lab.mCurrentProcessingItem != null)
        {
            itemIcon = ItemManager.GetItemIcon(lab.mCurrentProcessingItem);
            itemName = ItemManager.GetItemName(lab.mCurrentProcessingItem);
            progress = lab.mrProgress;
        }

        manager.UpdateIcon("DecomposeItem", itemIcon, UnityEngine.Color.white);
        manager.UpdateIconFill("DecomposeItem", progress);
        manager.UpdateLabel("DecomposeName", itemName, UnityEngine.Color.white);
        manager.UpdateLabel("BankedRP", lab.mnBankedRP.ToString(), UnityEngine.Color.white);
    }

    /// <summary>
    /// When the remaining requirement count differs from the snapshot, or no snapshot exists, a
    /// full redraw is requested after the other updates. Otherwise only the amount labels that
    /// differ from the snapshot are rewritten. The snapshot itself is not changed here, so it keeps
    /// the amounts from the last layout.
    /// </summary>
    private void UpdateProject(Laboratory lab)
    {
        bool redraw = false;
        if (lab.mCurrentProject != null)
        {
            if (requirementAmounts == null || lab.mRemainingItemRequirements.Count != requirementAmounts.Length)
            {
                redraw = true;
            }
            else
            {
                for (int i = 0; i < requirementAmounts.Length; i++)
                {
                    ProjectItemRequirement requirement = lab.mRemainingItemRequirements[i];
                    if (requirement.Amount != requirementAmounts[i])
                    {
                        manager.UpdateLabel("requirementAmount" + i, requirement.Amount.ToString(), UnityEngine.Color.white);
                    }
                }
            }
            // Have a current project
            if (lab.mCurrentProcessingItem != null)
            {
                ItemBase item = lab.mCurrentProcessingItem;
                string itemName = ItemManager.GetItemName(item);
                manager.UpdateIconFill("CurrentItemIcon", lab.mrCurrentRequirementProgress);
                // A null name also takes this branch, which leaves currentItemName null, so the
                // label and icon are rewritten again on each call.
                if (itemName == null || !itemName.Equals(this.currentItemName))
                {
                    this.currentItemName = itemName;
                    manager.UpdateLabel("CurrentItemName", itemName, UnityEngine.Color.white);
                    manager.UpdateIcon("CurrentItemIcon", ItemManager.GetItemIcon(item), UnityEngine.Color.white);
                }
            }
            else
            {
                // The fill is still updated with no item present. The label and icon are cleared
                // once, and setting currentItemName to null stops this block from repeating until
                // a new item appears.
                manager.UpdateIconFill("CurrentItemIcon", lab.mrCurrentRequirementProgress);
                if (this.currentItemName != null)
                {
                    manager.UpdateLabel("CurrentItemName", "empty", UnityEngine.Color.white);
                    manager.UpdateIcon("CurrentItemIcon", string.Empty, UnityEngine.Color.white);
                    this.currentItemName = null;
                }
            }
        }

        if (redraw)
        {
            manager.RedrawWindow();
        }
    }

    /// <summary>
    /// Returns true when a click was handled. It returns false for unknown names and for a refused
    /// mode switch or RP collection. A failed project collection plays the fail sound but also
    /// returns false.
    /// </summary>
    public override bool ButtonClicked(string name, SegmentEntity targetEntity)
    {
        Laboratory lab = GetCenterLab(targetEntity);
        if (name.Equals("SwitchMode"))
        {
            if (ToggleMode(WorldScript.mLocalPlayer, lab))
            {
                AudioHUDManager.instance.HUDClick();
                manager.RedrawWindow();
                return true;
            }
        }
        else if (name.Equals("PickupRP"))
        {
            if (LaboratoryWindow.CollectRP(WorldScript.mLocalPlayer, lab))
            {
                AudioHUDManager.instance.OrePickup();
                manager.RedrawWindow();
                return true;
            }
        }
        else if (name.Equals("PickupProject"))
        {
            if (LaboratoryWindow.CollectProject(WorldScript.mLocalPlayer, lab))
            {
                AudioHUDManager.instance.OrePickup();
                manager.RedrawWindow();
                return true;
            }
            else
            {
                AudioHUDManager.instance.HUDFail();
            }
        }
        else if (name.StartsWith(ProjectOptionIcon))
        {
            // Parses the digits after the 17-character prefix, so "ProjectOptionIcon2" selects
            // index 2.
            int projectOption = int.Parse(name.Substring(ProjectOptionIcon.Length, name.Length - ProjectOptionIcon.Length));
            this.selectedProject = projectOption;
            AudioHUDManager.instance.HUDClick();
            manager.RedrawWindow();
            // Picking an option only marks the lab and changes its state text; nothing starts
            // until StartProject is clicked.
            lab.mbSelectedProject = true;
            lab.FriendlyState = "Selected experiment!";
            return true;
        }
        else if (name.Equals("StartProject"))
        {
            // Stale clicks are absorbed: with no selection, a project already running, or the mode
            // changed, the selection is cleared, the window redrawn and the click counted as
            // handled.
            if (this.selectedProject == -1 || lab.mCurrentProject != null || lab.mMode != Laboratory.OperationalMode.Project)
            {
                this.selectedProject = -1;
                manager.RedrawWindow();
                return true;
            }
            List<ResearchDataEntry> entries = WorldScript.mLocalPlayer.mResearch.GetEligibleLaboratoryProjects();
            if (entries.Count == 0 || this.selectedProject >= entries.Count)
            {
                this.selectedProject = -1;
                manager.RedrawWindow();
                return true;
            }
            // The eligible list is read again here. If it has shrunk since the selection, the
            // selection is cleared above instead of indexing out of range.
            ResearchDataEntry existing = entries[this.selectedProject];
            // The project is passed by key, so the receiving side resolves the entry itself rather
            // than relying on an index. If selection fails, the selection is kept and the button
            // stays.
            if (LaboratoryWindow.SelectProject(WorldScript.mLocalPlayer, lab, existing.Key))
            {
                AudioHUDManager.instance.HUDIn();
                this.selectedProject = -1;
                manager.RedrawWindow();
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Nothing can be dragged out of this window: this returns null and RemoveItem returns false.
    /// </summary>
    public override ItemBase GetDragItem(string name, SegmentEntity targetEntity)
    {
        UnityEngine.Debug.Log("GetDragItem on " + name);
        Laboratory lab = GetCenterLab(targetEntity);

        return null;
    }

    public override bool RemoveItem(string name, ItemBase originalItem, ItemBase swapitem, SegmentEntity targetEntity)
    {
        Laboratory lab = GetCenterLab(targetEntity);

        return false;
    }

    public override void HandleItemDrag(string name, ItemBase draggedItem, DragAndDropManager.DragRemoveItem dragDelegate, SegmentEntity targetEntity)
    {
        Laboratory lab = GetCenterLab(targetEntity);

        return;
    }

    /// <summary>
    /// Flips between Reverse and Project using the lab's own select methods, which return whether
    /// the switch was allowed. The command is forwarded only when not running as the server.
    /// </summary>
    private static bool ToggleMode(Player player, Laboratory lab)
    {
        if (lab.mMode == Laboratory.OperationalMode.Reverse)
        {
            if (lab.SelectProjectMode())
            {
                if (!WorldScript.mbIsServer)
                {
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceToggleMode, null, null, lab);
                }
                return true;
            }
        }
        else if (lab.mMode == Laboratory.OperationalMode.Project)
        {
            if (lab.SelectDecomposeMode())
            {
                if (!WorldScript.mbIsServer)
                {
                    NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceToggleMode, null, null, lab);
                }
                return true;
            }
        }

        // Reached when the lab refused the switch or the mode is neither of the two handled
        // values.
        UnityEngine.Debug.LogWarning("Failed to switch lab mode; Mode was " + lab.mMode + " and state " + lab.mState);
        return false;
    }

    /// <summary>
    /// The state text changes before any check, so it is updated even when selection fails.
    /// Eligibility is checked against the research of the player passed in, which for a network
    /// command is the sender.
    /// </summary>
    private static bool SelectProject(Player player, Laboratory lab, string projectKey)
    {
        lab.FriendlyState = "Player chose new project";
        ResearchDataEntry entry = ResearchDataEntry.GetResearchDataEntry(projectKey);
        if (!player.mResearch.IsEligibleForResearch(entry))
        {
            return false;
        }

        if (!lab.SetNewProject(entry))
        {
            return false;
        }

        if (!WorldScript.mbIsServer)
        {
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, LaboratoryWindow.InterfaceSelectProject, projectKey, null, lab);
        }
        return true;
    }

    /// <summary>
    /// The banked amount is read before RetrieveRP, so the credit is the value banked at that
    /// moment. Only the local player object is credited here; for another player's command, this
    /// only changes the lab.
    /// </summary>
    private static bool CollectRP(Player player, Laboratory lab)
    {
        int amount = lab.mnBankedRP;
        if (lab.RetrieveRP())
        {
            // Credit the player
            if (player == WorldScript.mLocalPlayer)
            {
                player.mResearch.GiveResearchPoints(amount);
            }

            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceCollectRP, null, null, lab);
            }
            return true;
        }

        UnityEngine.Debug.LogWarning("Lab failed to retrieve RP :  mode is " + lab.mMode + " and State is " + lab.mState);

        return false;
    }

    /// <summary>
    /// Only a Finished lab can be collected. The lab's project is captured before retrieval, and
    /// the research is credited only when the player is the local one.
    /// </summary>
    private static bool CollectProject(Player player, Laboratory lab)
    {
        if (lab.mState != Laboratory.OperationalState.Finished)
        {
            return false;
        }

        // Hold config information so we can complete the project for the player
        ResearchDataEntry entry = lab.mCurrentProject;
        
        if (lab.RetrieveProjectResults())
        {
            // Credit the player
            if (player == WorldScript.mLocalPlayer)
            {
                player.mResearch.Research(entry);
            }

            if (!WorldScript.mbIsServer)
            {
                NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceCollectProject, null, null, lab);
            }
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Resolves the target as a Laboratory and runs the matching static method for the sending
    /// player. Their results are ignored, and every command, known or not, gets a response carrying
    /// the lab and the player's inventory.
    /// </summary>
    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        Laboratory lab = nic.target as Laboratory;
        switch (nic.command)
        {
            case InterfaceToggleMode:
                ToggleMode(player, lab);
                break;
            case InterfaceSelectProject:
                SelectProject(player, lab, nic.payload);
                break;
            case InterfaceCollectRP:
                CollectRP(player, lab);
                break;
            case InterfaceCollectProject:
                CollectProject(player, lab);
                break;
        }

        NetworkInterfaceResponse response = new NetworkInterfaceResponse();
        response.entity = lab;
        response.inventory = player.mInventory;
        return response;
    }
    /// <summary>
    /// The selected project and its requirements are listed only while selectedProject is a valid
    /// index into the current eligible list. Requirement entries are numbered downward from 849 by
    /// index, so three requirements get 849, 848 and 847.
    /// </summary>
    public override List<HandbookContextEntry> GetContextualHelp(SegmentEntity targetEntity)
    {
        List<HandbookContextEntry> messages = new List<HandbookContextEntry>();
        messages.Add(HandbookContextEntry.Material(750, 600, 4, "Selected Machine"));

        List<ResearchDataEntry> entries = WorldScript.mLocalPlayer.mResearch.GetEligibleLaboratoryProjects();
        if (this.selectedProject >= 0 && this.selectedProject < entries.Count)
        {
            ResearchDataEntry existing = entries[this.selectedProject];
            messages.Add(HandbookContextEntry.EligibleProject(850, existing.Key));
            for (int i = 0; i < existing.ProjectItemRequirements.Count; i++)
            {
                ProjectItemRequirement requirement = existing.ProjectItemRequirements[i];
                messages.Add(HandbookContextEntry.Material(849 - i, requirement.ItemID, requirement.CubeType, requirement.CubeValue, "Project Requirement"));
            }
        }

        messages.Add(HandbookContextEntry.Guide(799, "laboratory research"));
        messages.Add(HandbookContextEntry.Guide(798, "experimental pods"));
        return messages;
    }
}
