/*
 * Builds the contents of a machine panel window out of UI pieces handed out by one
 * GameObjectManager per template. The constructor finds every template under the panel script's
 * holders and pairs each with a manager that places its objects under a content, label or icon
 * holder. It also registers one BaseMachineWindow per segment entity type. A window draws itself
 * by calling the Add helpers. Each helper takes objects from the managers, offsets them, records
 * every object in mWindowContents and the addressable ones in mWindowLookup. The Update helpers
 * later find parts by name, and ClearWindow hands every recorded object back to the manager it
 * came from.
 */
using System.Collections.Generic;
using UnityEngine;

public class GenericMachineManager
{
    /// <summary>
    /// Panel script that owns the template holders, the parent holders, the title, the current
    /// window and the target entity; every manager built here depends on it.
    /// </summary>
    private GenericMachinePanelScript script;
    
    /// <summary>
    /// One window object per segment entity type, filled by FillWindows. Dictionary.Add throws on a
    /// repeated key, so each type can be registered only once.
    /// </summary>
    public Dictionary<eSegmentEntity, BaseMachineWindow> windows;
    /// <summary>
    /// Every object handed out for the window now shown, including parts with no lookup name such
    /// as backgrounds. ClearWindow walks this list so that every piece goes back to its manager.
    /// </summary>
    public List<GameObject> mWindowContents;
    /// <summary>
    /// Only the parts that callers update later, keyed by name. Because Dictionary.Add throws on
    /// duplicates, every name passed to the Add helpers must be unique within one window until
    /// ClearWindow empties this.
    /// </summary>
    public Dictionary<string, GameObject> mWindowLookup;

    //cache
    private GameObject OneLine_FullWidth_Background;
    private GameObject OneLine_HalfWidth_Background;
    private GameObject TwoLine_FullWidth_Background;
    private GameObject TwoLine_HalfWidth_Background;
    private GameObject ThreeLine_FullWidth_Background;
    private GameObject ThreeLine_HalfWidth_Background;

    /// <summary>
    /// Templates for text pieces, bars, buttons and tabs; like the backgrounds above they are found
    /// under Source_Holder.
    /// </summary>
    private GameObject Big_Font_Label;
    private GameObject Huge_Font_Label;
    private GameObject OneLine_FullWidth_Label;
    private GameObject OneLine_HalfWidth_Label;
    private GameObject TwoLine_FullWidth_Label;
    private GameObject TwoLine_HalfWidth_Label;
    private GameObject ThreeLine_FullWidth_Label;
    private GameObject ThreeLine_HalfWidth_Label;
    private GameObject Generic_Battery_Background;
    private GameObject Generic_Battery_Indicator_Background;
    private GameObject Generic_Battery_Level;
    private GameObject Generic_Battery_Level_Label;
    private GameObject Generic_Button_Label;
    private GameObject Generic_Machine_Button;
    private GameObject Generic_Power_Indicator_Background;
    private GameObject Generic_Power_Level;
    private GameObject Generic_Power_Level_Label;
    private GameObject Generic_Tab_Button_Label;
    private GameObject Generic_Tab_Button_Off;
    private GameObject Generic_Tab_Button_On;
    /// <summary>
    /// Icon templates, which are found under Icon_Holder instead of Source_Holder.
    /// </summary>
    private GameObject Generic_Machine_Icon;
    private GameObject Generic_Machine_Icon_Radial_Fill;
    private GameObject Generic_Machine_Icon_Background;

    /// <summary>
    /// Double-size icon variants used by AddBigIcon and AddBigRadialFillIcon.
    /// </summary>
    private GameObject Generic_Machine_Icon2x;
    private GameObject Generic_Machine_Icon_Background2x;
    private GameObject Generic_Machine_Icon_Radial_Fill2x;


    //managers
    private GameObjectManager OneLine_FullWidth_Background_Manager;
    private GameObjectManager OneLine_HalfWidth_Background_Manager;
    private GameObjectManager TwoLine_FullWidth_Background_Manager;
    private GameObjectManager TwoLine_HalfWidth_Background_Manager;
    private GameObjectManager ThreeLine_FullWidth_Background_Manager;
    private GameObjectManager ThreeLine_HalfWidth_Background_Manager;

    private GameObjectManager Big_Font_Label_Manager;
    private GameObjectManager Huge_Font_Label_Manager;
    private GameObjectManager OneLine_FullWidth_Label_Manager;
    private GameObjectManager OneLine_HalfWidth_Label_Manager;
    private GameObjectManager TwoLine_FullWidth_Label_Manager;
    private GameObjectManager TwoLine_HalfWidth_Label_Manager;
    private GameObjectManager ThreeLine_FullWidth_Label_Manager;
    private GameObjectManager ThreeLine_HalfWidth_Label_Manager;
    private GameObjectManager Generic_Battery_Background_Manager;
    private GameObjectManager Generic_Battery_Indicator_Background_Manager;
    private GameObjectManager Generic_Battery_Level_Manager;
    private GameObjectManager Generic_Battery_Level_Label_Manager;
    private GameObjectManager Generic_Button_Label_Manager;
    private GameObjectManager Generic_Machine_Button_Manager;
    private GameObjectManager Generic_Power_Indicator_Background_Manager;
    private GameObjectManager Generic_Power_Level_Manager;
    private GameObjectManager Generic_Power_Level_Label_Manager;
    private GameObjectManager Generic_Tab_Button_Label_Manager;
    private GameObjectManager Generic_Tab_Button_Off_Manager;
    private GameObjectManager Generic_Tab_Button_On_Manager;
    private GameObjectManager Generic_Machine_Icon_Manager;
    private GameObjectManager Generic_Machine_Icon_Radial_Fill_Manager;
    private GameObjectManager Generic_Machine_Icon_Background_Manager;

    private GameObjectManager Generic_Machine_Icon2x_Manager;
    private GameObjectManager Generic_Machine_Icon_Radial_Fill2x_Manager;
    private GameObjectManager Generic_Machine_Icon_Background2x_Manager;


    /// <summary>
    /// Tags each UI piece with the template it belongs to. ClearWindow reads it from the object's
    /// GenericMachineEntryScript to choose the manager that takes the object back. Every value here
    /// has exactly one case in that switch, so any new template needs a value, a manager and a
    /// case. Appending new values at the end keeps the numbers of existing ones unchanged.
    /// </summary>
    public enum GenericMachineEntry
    {
        OneLine_FullWidth_Background,
        OneLine_HalfWidth_Background,
        TwoLine_FullWidth_Background,
        TwoLine_HalfWidth_Background,
        ThreeLine_FullWidth_Background,
        ThreeLine_HalfWidth_Background,

        OneLine_FullWidth_Label,
        OneLine_HalfWidth_Label,
        TwoLine_FullWidth_Label,
        TwoLine_HalfWidth_Label,
        ThreeLine_FullWidth_Label,
        ThreeLine_HalfWidth_Label,

        Generic_Battery_Background,
        Generic_Battery_Indicator_Background,
        Generic_Battery_Level,
        Generic_Battery_Level_Label,

        Generic_Button_Label,
        Generic_Machine_Button,

        Generic_Machine_Icon,
        Generic_Machine_Icon_Background,

        Generic_Power_Indicator_Background,
        Generic_Power_Level,
        Generic_Power_Level_Label,

        Generic_Tab_Button_Label,
        Generic_Tab_Button_Off,
        Generic_Tab_Button_On,

        Big_Font_Label,
        Huge_Font_Label,

        Generic_Machine_Icon_Radial_Fill,
        Generic_Machine_Icon2x,
        Generic_Machine_Icon_Background2x,
        Generic_Machine_Icon_Radial_Fill2x

    };

    /// <summary>
    /// Chooses among the six label templates in AddLabel and, when a background is requested, the
    /// background template of the same line count and width.
    /// </summary>
    public enum LabelType
    {
        OneLineHalfWidth,
        OneLineFullWidth,
        TwoLineHalfWidth,
        TwoLineFullWidth,
        ThreeLineHalfWidth,
        ThreeLineFullWidth
    };


    /// <summary>
    /// GrabReferences has to run before any Add helper is used, since those helpers call the
    /// managers it creates. FillWindows only needs the collections created above.
    /// </summary>
    public GenericMachineManager(GenericMachinePanelScript script)
    {
        this.script = script;

        windows = new Dictionary<eSegmentEntity, BaseMachineWindow>();

        mWindowContents = new List<GameObject>();
        mWindowLookup = new Dictionary<string, GameObject>();

        GrabReferences();
        FillWindows();
    }

    /// <summary>
    /// Finds each template by child name under the script's holders and wraps it in a manager
    /// together with the holder where its objects will live. Several child names start with a digit
    /// ("1Line_..."), even though the fields spell the count out. Backgrounds, bars, buttons and
    /// tabs are parented to Content_Holder, text pieces to Label_Holder, and all icons to
    /// Content_Icon_Holder.
    /// </summary>
    private void GrabReferences()
    {
        OneLine_FullWidth_Background = FindChildren.FindChild(script.Source_Holder, "1Line_FullWidth_Background");
        OneLine_HalfWidth_Background = FindChildren.FindChild(script.Source_Holder, "1Line_HalfWidth_Background");
        TwoLine_FullWidth_Background = FindChildren.FindChild(script.Source_Holder, "2Line_FullWidth_Background");
        TwoLine_HalfWidth_Background = FindChildren.FindChild(script.Source_Holder, "2Line_HalfWidth_Background");
        ThreeLine_FullWidth_Background =FindChildren.FindChild(script.Source_Holder, "3Line_FullWidth_Background");
        ThreeLine_HalfWidth_Background = FindChildren.FindChild(script.Source_Holder, "3Line_HalfWidth_Background");

        Big_Font_Label = FindChildren.FindChild(script.Source_Holder, "Big_Font_Label");
        Huge_Font_Label = FindChildren.FindChild(script.Source_Holder, "Huge_Font_Label");
        OneLine_FullWidth_Label = FindChildren.FindChild(script.Source_Holder, "1Line_FullWidth_Label");
        OneLine_HalfWidth_Label = FindChildren.FindChild(script.Source_Holder, "1Line_HalfWidth_Label");
        TwoLine_FullWidth_Label = FindChildren.FindChild(script.Source_Holder, "2Line_FullWidth_Label");
        TwoLine_HalfWidth_Label = FindChildren.FindChild(script.Source_Holder, "2Line_HalfWidth_Label");
        ThreeLine_FullWidth_Label =FindChildren.FindChild(script.Source_Holder, "3Line_FullWidth_Label");
        ThreeLine_HalfWidth_Label = FindChildren.FindChild(script.Source_Holder, "3Line_HalfWidth_Label");
        Generic_Battery_Background = FindChildren.FindChild(script.Source_Holder, "Generic_Battery_Background");
        Generic_Battery_Indicator_Background = FindChildren.FindChild(script.Source_Holder, "Generic_Battery_Indicator_Background");
        Generic_Battery_Level = FindChildren.FindChild(script.Source_Holder, "Generic_Battery_Level");
        Generic_Battery_Level_Label = FindChildren.FindChild(script.Source_Holder, "Generic_Battery_Level_Label");
        Generic_Button_Label = FindChildren.FindChild(script.Source_Holder, "Generic_Button_Label");
        Generic_Machine_Button = FindChildren.FindChild(script.Source_Holder, "Generic_Machine_Button");
        Generic_Power_Indicator_Background = FindChildren.FindChild(script.Source_Holder, "Generic_Power_Indicator_Background");
        Generic_Power_Level = FindChildren.FindChild(script.Source_Holder, "Generic_Power_Level");
        Generic_Power_Level_Label =FindChildren.FindChild(script.Source_Holder, "Generic_Power_Level_Label");
        Generic_Tab_Button_Label = FindChildren.FindChild(script.Source_Holder, "Generic_Tab_Button_Label");
        Generic_Tab_Button_Off = FindChildren.FindChild(script.Source_Holder, "Generic_Tab_Button_Off");
        Generic_Tab_Button_On = FindChildren.FindChild(script.Source_Holder, "Generic_Tab_Button_On");

        // Icon templates are looked up under Icon_Holder, not Source_Holder.
        Generic_Machine_Icon   = FindChildren.FindChild(script.Icon_Holder, "Generic_Machine_Icon");
        Generic_Machine_Icon_Radial_Fill = FindChildren.FindChild(script.Icon_Holder, "Generic_Machine_Icon_Radial_Fill");
        Generic_Machine_Icon_Background = FindChildren.FindChild(script.Icon_Holder, "Generic_Machine_Icon_Background");
        Generic_Machine_Icon2x = FindChildren.FindChild(script.Icon_Holder, "Generic_Machine_Icon2x");
        Generic_Machine_Icon_Radial_Fill2x = FindChildren.FindChild(script.Icon_Holder, "Generic_Machine_Icon_Radial_Fill2x");
        Generic_Machine_Icon_Background2x = FindChildren.FindChild(script.Icon_Holder, "Generic_Machine_Icon_Background2x");

        // Each manager gets a template and a parent. Every manager's objects come from that
        // template and are placed under that holder.
        OneLine_FullWidth_Background_Manager = new GameObjectManager(OneLine_FullWidth_Background, script.Content_Holder);
        OneLine_HalfWidth_Background_Manager = new GameObjectManager(OneLine_HalfWidth_Background, script.Content_Holder);
        TwoLine_FullWidth_Background_Manager = new GameObjectManager(TwoLine_FullWidth_Background, script.Content_Holder);
        TwoLine_HalfWidth_Background_Manager = new GameObjectManager(TwoLine_HalfWidth_Background, script.Content_Holder);
        ThreeLine_FullWidth_Background_Manager = new GameObjectManager(ThreeLine_FullWidth_Background, script.Content_Holder);
        ThreeLine_HalfWidth_Background_Manager = new GameObjectManager(ThreeLine_HalfWidth_Background, script.Content_Holder);

        // The text pieces of bars, buttons and tabs go under Label_Holder, apart from their
        // graphics under Content_Holder.
        Big_Font_Label_Manager = new GameObjectManager(Big_Font_Label, script.Label_Holder);
        Huge_Font_Label_Manager = new GameObjectManager(Huge_Font_Label, script.Label_Holder);
        OneLine_FullWidth_Label_Manager= new GameObjectManager(OneLine_FullWidth_Label, script.Label_Holder);
        OneLine_HalfWidth_Label_Manager = new GameObjectManager(OneLine_HalfWidth_Label, script.Label_Holder);
        TwoLine_FullWidth_Label_Manager = new GameObjectManager(TwoLine_FullWidth_Label, script.Label_Holder);
        TwoLine_HalfWidth_Label_Manager = new GameObjectManager(TwoLine_HalfWidth_Label, script.Label_Holder);
        ThreeLine_FullWidth_Label_Manager = new GameObjectManager(ThreeLine_FullWidth_Label, script.Label_Holder);
        ThreeLine_HalfWidth_Label_Manager = new GameObjectManager(ThreeLine_HalfWidth_Label, script.Label_Holder);
        Generic_Battery_Background_Manager = new GameObjectManager(Generic_Battery_Background, script.Content_Holder );
        Generic_Battery_Indicator_Background_Manager = new GameObjectManager(Generic_Battery_Indicator_Background, script.Content_Holder);
        Generic_Battery_Level_Manager = new GameObjectManager(Generic_Battery_Level, script.Content_Holder);
        Generic_Battery_Level_Label_Manager = new GameObjectManager(Generic_Battery_Level_Label, script.Label_Holder);
        Generic_Button_Label_Manager = new GameObjectManager(Generic_Button_Label, script.Label_Holder);
        Generic_Machine_Button_Manager = new GameObjectManager(Generic_Machine_Button, script.Content_Holder);
        Generic_Power_Indicator_Background_Manager = new GameObjectManager(Generic_Power_Indicator_Background, script.Content_Holder);
        Generic_Power_Level_Manager = new GameObjectManager(Generic_Power_Level, script.Content_Holder);
        Generic_Power_Level_Label_Manager = new GameObjectManager(Generic_Power_Level_Label, script.Label_Holder);
        Generic_Tab_Button_Label_Manager = new GameObjectManager(Generic_Tab_Button_Label, script.Label_Holder);
        Generic_Tab_Button_Off_Manager = new GameObjectManager(Generic_Tab_Button_Off, script.Content_Holder);
        Generic_Tab_Button_On_Manager = new GameObjectManager(Generic_Tab_Button_On, script.Content_Holder);
        // All six icon managers share Content_Icon_Holder as parent.
        Generic_Machine_Icon_Manager = new GameObjectManager(Generic_Machine_Icon, script.Content_Icon_Holder);
        Generic_Machine_Icon_Radial_Fill_Manager = new GameObjectManager(Generic_Machine_Icon_Radial_Fill, script.Content_Icon_Holder);
        Generic_Machine_Icon_Background_Manager = new GameObjectManager(Generic_Machine_Icon_Background, script.Content_Icon_Holder);

        Generic_Machine_Icon2x_Manager = new GameObjectManager(Generic_Machine_Icon2x, script.Content_Icon_Holder);
        Generic_Machine_Icon_Radial_Fill2x_Manager = new GameObjectManager(Generic_Machine_Icon_Radial_Fill2x, script.Content_Icon_Holder);
        Generic_Machine_Icon_Background2x_Manager = new GameObjectManager(Generic_Machine_Icon_Background2x, script.Content_Icon_Holder);

    }

    /// <summary>
    /// Registers the machine types that have a custom window. Any other eSegmentEntity has no entry
    /// in windows.
    /// </summary>
    private void FillWindows()
    {
        AddWindowType(eSegmentEntity.OreExtractor, new ExtractorMachineWindow());
        AddWindowType(eSegmentEntity.OreSmelter, new SmelterMachineWindow());
        AddWindowType(eSegmentEntity.StorageCrate, new StorageCrateWindow());
        AddWindowType(eSegmentEntity.LaserPowerTransmitter, new EnergyTransmitterWindow());
        AddWindowType(eSegmentEntity.Teleporter, new TeleporterWindow());
        AddWindowType(eSegmentEntity.Laboratory, new LaboratoryWindow());
        AddWindowType(eSegmentEntity.MB_Ore_Extractor_Motor, new MBExtractorMachineWindow());
    }

    /// <summary>
    /// Gives the window a back reference so its own code can call the Add, Update and SetTitle
    /// helpers here, then stores it under its entity type.
    /// </summary>
    private void AddWindowType(eSegmentEntity type, BaseMachineWindow window)
    {
        window.manager = this;
        windows.Add(type, window);
    }

    /// <summary>
    /// Clearing first empties mWindowLookup. Without that, SpawnWindow re-adding the same names
    /// would throw on the duplicate keys. The current window then rebuilds all its parts for the
    /// script's target entity.
    /// </summary>
    public void RedrawWindow()
    {
        ClearWindow();
        script.currentWindow.SpawnWindow(script.targetEntity);
    }

    /// <summary>
    /// Returns every recorded object to the manager that matches its entry type. This relies on
    /// each object carrying a GenericMachineEntryScript whose type names the manager it came from.
    /// An object whose type matched no case would stay out of every manager, but each
    /// GenericMachineEntry value has a case here.
    /// </summary>
    public void ClearWindow()
    {
        foreach( GameObject obj in mWindowContents )
        {
            GenericMachineEntryScript entryScript = obj.GetComponent<GenericMachineEntryScript>();

            // The switch is keyed by enum name, so the order of the cases and of the enum values
            // does not matter.
            switch( entryScript.type )
            {
                case GenericMachineEntry.Generic_Power_Indicator_Background:   Generic_Power_Indicator_Background_Manager.ReleaseObject(obj); break;
                case GenericMachineEntry.Generic_Power_Level:                  Generic_Power_Level_Manager.ReleaseObject(obj);                break;
                case GenericMachineEntry.Generic_Power_Level_Label:            Generic_Power_Level_Label_Manager.ReleaseObject(obj);          break;

                case GenericMachineEntry.Generic_Machine_Button:               Generic_Machine_Button_Manager.ReleaseObject(obj);             break;
                case GenericMachineEntry.Generic_Button_Label:                 Generic_Button_Label_Manager.ReleaseObject(obj);               break;

                case GenericMachineEntry.Generic_Tab_Button_Off:               Generic_Tab_Button_Off_Manager.ReleaseObject(obj);             break;
                case GenericMachineEntry.Generic_Tab_Button_On:                 Generic_Tab_Button_On_Manager.ReleaseObject(obj);              break;
                case GenericMachineEntry.Generic_Tab_Button_Label:             Generic_Tab_Button_Label_Manager.ReleaseObject(obj);           break;

                case GenericMachineEntry.Generic_Machine_Icon:                 Generic_Machine_Icon_Manager.ReleaseObject(obj);               break;
                case GenericMachineEntry.Generic_Machine_Icon_Radial_Fill:     Generic_Machine_Icon_Radial_Fill_Manager.ReleaseObject(obj);   break;
                case GenericMachineEntry.Generic_Machine_Icon_Background:      Generic_Machine_Icon_Background_Manager.ReleaseObject(obj);    break;

                case GenericMachineEntry.Generic_Machine_Icon2x:               Generic_Machine_Icon2x_Manager.ReleaseObject(obj);             break;
                case GenericMachineEntry.Generic_Machine_Icon_Radial_Fill2x:   Generic_Machine_Icon_Radial_Fill2x_Manager.ReleaseObject(obj); break;
                case GenericMachineEntry.Generic_Machine_Icon_Background2x:    Generic_Machine_Icon_Background2x_Manager.ReleaseObject(obj);  break;


                case GenericMachineEntry.Big_Font_Label:                       Big_Font_Label_Manager.ReleaseObject(obj);                     break;
                case GenericMachineEntry.Huge_Font_Label:                      Huge_Font_Label_Manager.ReleaseObject(obj);                    break;

                case GenericMachineEntry.OneLine_FullWidth_Label:              OneLine_FullWidth_Label_Manager.ReleaseObject(obj);            break;
                case GenericMachineEntry.OneLine_FullWidth_Background:         OneLine_FullWidth_Background_Manager.ReleaseObject(obj);       break;
                case GenericMachineEntry.OneLine_HalfWidth_Label:              OneLine_HalfWidth_Label_Manager.ReleaseObject(obj);            break;
                case GenericMachineEntry.OneLine_HalfWidth_Background:         OneLine_HalfWidth_Background_Manager.ReleaseObject(obj);       break;
                case GenericMachineEntry.TwoLine_FullWidth_Label:              TwoLine_FullWidth_Label_Manager.ReleaseObject(obj);            break;
                case GenericMachineEntry.TwoLine_FullWidth_Background:         TwoLine_FullWidth_Background_Manager.ReleaseObject(obj);       break;
                case GenericMachineEntry.TwoLine_HalfWidth_Label:              TwoLine_HalfWidth_Label_Manager.ReleaseObject(obj);            break;
                case GenericMachineEntry.TwoLine_HalfWidth_Background:         TwoLine_HalfWidth_Background_Manager.ReleaseObject(obj);       break;
                case GenericMachineEntry.ThreeLine_FullWidth_Label:            ThreeLine_FullWidth_Label_Manager.ReleaseObject(obj);          break;
                case GenericMachineEntry.ThreeLine_FullWidth_Background:       ThreeLine_FullWidth_Background_Manager.ReleaseObject(obj);     break;
                case GenericMachineEntry.ThreeLine_HalfWidth_Label:            ThreeLine_HalfWidth_Label_Manager.ReleaseObject(obj);          break;
                case GenericMachineEntry.ThreeLine_HalfWidth_Background:       ThreeLine_HalfWidth_Background_Manager.ReleaseObject(obj);     break;

                case GenericMachineEntry.Generic_Battery_Background:           Generic_Battery_Background_Manager.ReleaseObject(obj);           break;
                case GenericMachineEntry.Generic_Battery_Indicator_Background: Generic_Battery_Indicator_Background_Manager.ReleaseObject(obj); break;
                case GenericMachineEntry.Generic_Battery_Level:                Generic_Battery_Level_Manager.ReleaseObject(obj);                break;
                case GenericMachineEntry.Generic_Battery_Level_Label:          Generic_Battery_Level_Label_Manager.ReleaseObject(obj);          break;
            }

        }

        // Both collections are emptied only after the loop, because the foreach would throw if
        // mWindowContents changed while it was being walked.
        mWindowContents.Clear();
        mWindowLookup.Clear();
    }

    /// <summary>
    /// Forwards to the panel script; the title is not one of the pooled parts.
    /// </summary>
    public void SetTitle(string title)
    {
        script.SetTitle(title);
    }

    #region Element Helpers

    /// <summary>
    /// Moves the object relative to the local position it has when handed out, not to an absolute
    /// spot. x is added and y subtracted, so a larger y moves the piece down. Example:
    /// localPosition (10, -20) with x = 5, y = 30 becomes (15, -50).
    /// </summary>
    private void SetPosition( GameObject background, int x, int y )
    {
        Transform trans = background.transform;

        Vector3 newPosition = trans.localPosition;

        newPosition.x += x;
        newPosition.y -= y;

        trans.localPosition = newPosition;
    }

    /// <summary>
    /// Builds a power bar from three stacked pieces that all get the same offset. For name "core"
    /// the indicator becomes "core_indicator" and the label "core_label", the keys UpdatePowerBar
    /// looks up. The background gets no name and no lookup entry, so it is only released by
    /// ClearWindow.
    /// </summary>
    public void AddPowerBar( string name, int x, int y )
    {
        //create
        GameObject background = Generic_Power_Indicator_Background_Manager.GetObject();
        GameObject indicator = Generic_Power_Level_Manager.GetObject();
        GameObject label = Generic_Power_Level_Label_Manager.GetObject();

        SetPosition(background, x, y);
        SetPosition(indicator, x, y);
        SetPosition(label, x, y);

        
        indicator.name = name + "_indicator";
        label.name = name + "_label";
               
        // Insertion order only sets the order of release in ClearWindow, not how the pieces look.
        mWindowContents.Add(background);
        mWindowContents.Add(indicator);
        mWindowContents.Add(label);
        
        mWindowLookup.Add(indicator.name, indicator);
        mWindowLookup.Add(label.name, label);
    }

    /// <summary>
    /// Same layout as AddPowerBar with an extra tick background between frame and level. As with
    /// power bars, only "&lt;name&gt;_indicator" and "&lt;name&gt;_label" go into the lookup for
    /// UpdateBatteryBar.
    /// </summary>
    public void AddBatteryBar( string name, int x, int y )
    {
        //create
        GameObject background = Generic_Battery_Background_Manager.GetObject();
        GameObject indicator = Generic_Battery_Level_Manager.GetObject();
        GameObject tickBackground = Generic_Battery_Indicator_Background_Manager.GetObject();
        GameObject label = Generic_Battery_Level_Label_Manager.GetObject();

        SetPosition(background, x, y);
        SetPosition(indicator, x, y);
        SetPosition(tickBackground, x, y);
        SetPosition(label, x, y);

        indicator.name = name + "_indicator";
        label.name = name + "_label";

        mWindowContents.Add(background);
        mWindowContents.Add(tickBackground);
        mWindowContents.Add(indicator);   
        mWindowContents.Add(label);
                  
        mWindowLookup.Add(indicator.name, indicator);
        mWindowLookup.Add(label.name, label);
    }

    /// <summary>
    /// A button plus a separate text object, both offset alike. The button takes the given name,
    /// but neither piece enters mWindowLookup, so a button's text can't be changed later through
    /// UpdateLabel.
    /// </summary>
    public void AddButton( string name, string label, int x, int y )
    {
        //create
        GameObject button = Generic_Machine_Button_Manager.GetObject();
        GameObject buttonLabel = Generic_Button_Label_Manager.GetObject();

        button.name = name;

        SetPosition(button, x, y);
        SetPosition(buttonLabel, x, y);

        //set label text
        UILabel nglLabel = buttonLabel.GetComponent<UILabel>();
        nglLabel.text = label;

        // Runs after SetPosition so that UIButtonOffset works from the moved position.
        UIButtonOffset offset = button.GetComponent<UIButtonOffset>();
        offset.UpdatePosition();


               
        mWindowContents.Add(button);
        mWindowContents.Add(buttonLabel);        
    }

    /// <summary>
    /// A tab is an always-visible off graphic with an on graphic stacked at the same spot, plus a
    /// label. Only the on graphic is named and entered in the lookup. UpdateTabButton then shows or
    /// hides it to switch the tab's look, leaving the off graphic visible underneath.
    /// </summary>
    public void AddTabButton(string name, string label, bool active, int x, int y)
    {
        //create
        GameObject button_off = Generic_Tab_Button_Off_Manager.GetObject();
        GameObject button_on = Generic_Tab_Button_On_Manager.GetObject();
        GameObject buttonLabel = Generic_Tab_Button_Label_Manager.GetObject();

        SetPosition(button_off, x, y);
        SetPosition(button_on, x, y);
        SetPosition(buttonLabel, x, y);

        button_on.name = name;

        //set label text
        UILabel nglLabel = buttonLabel.GetComponent<UILabel>();
        nglLabel.text = label;

        mWindowContents.Add(button_off);
        mWindowContents.Add(button_on);
        mWindowContents.Add(buttonLabel);

        // An inactive tab starts with its on graphic hidden, so only the off graphic shows.
        if( !active)
        {
            button_on.SetActive(false);
        }

        mWindowLookup.Add(button_on.name, button_on);

    }



    /// <summary>
    /// Icon over a background at the same offset. The background takes the plain name and the icon
    /// takes "&lt;name&gt;_icon". Only the icon enters the lookup, under the key that UpdateIcon
    /// and UpdateIconFill build from the same base name.
    /// </summary>
    public void AddIcon(string name, string initialIcon, Color color, int x, int y)
    {
        //create
        GameObject iconBackground = Generic_Machine_Icon_Background_Manager.GetObject(name);
        GameObject icon = Generic_Machine_Icon_Manager.GetObject(name + "_icon");
        
        SetPosition(iconBackground, x, y);
        SetPosition(icon, x, y);
      
        iconBackground.name = name;
        icon.name = name + "_icon";

        //set icon
        UISprite nglicon = icon.GetComponent<UISprite>();
        Util.SetNGUIIcon( nglicon, initialIcon );
        nglicon.color = color;

        mWindowContents.Add(iconBackground);
        mWindowContents.Add(icon);

        mWindowLookup.Add(icon.name, icon);
    }

    /// <summary>
    /// Radial fill icon without a background. It is keyed "&lt;name&gt;_icon" like AddIcon, so a
    /// window must not use the same base name for both kinds. initialFill sets the sprite's
    /// fillAmount, where 0 shows nothing and 1 the full icon; UpdateIconFill changes it later.
    /// </summary>
    public void AddRadialFillIcon(string name, string initialIcon, float initialFill, Color color, int x, int y)
    {
        //create
        GameObject icon = Generic_Machine_Icon_Radial_Fill_Manager.GetObject();

        SetPosition(icon, x, y);
      
        icon.name = name + "_icon";

        UISprite nglIcon = icon.GetComponent<UISprite>();
        Util.SetNGUIIcon( nglIcon, initialIcon );
        nglIcon.fillAmount = initialFill;
        nglIcon.color = color;

        mWindowContents.Add(icon);
        
        mWindowLookup.Add(icon.name, icon);

    }

    /// <summary>
    /// Double-size version of AddIcon, with the same naming and lookup key, built from the 2x
    /// templates.
    /// </summary>
    public void AddBigIcon(string name, string initialIcon, Color color, int x, int y)
    {
        //create
        GameObject iconBackground = Generic_Machine_Icon_Background2x_Manager.GetObject();
        GameObject icon = Generic_Machine_Icon2x_Manager.GetObject();

        SetPosition(iconBackground, x, y);
        SetPosition(icon, x, y);

        iconBackground.name = name;
        icon.name = name + "_icon";

        //set icon
        UISprite nglicon = icon.GetComponent<UISprite>();
        Util.SetNGUIIcon(nglicon, initialIcon);
        nglicon.color = color;

        mWindowContents.Add(iconBackground);
        mWindowContents.Add(icon);

        mWindowLookup.Add(icon.name, icon);
    }

    /// <summary>
    /// Double-size version of AddRadialFillIcon, keyed "&lt;name&gt;_icon", so UpdateIconFill
    /// reaches it the same way.
    /// </summary>
    public void AddBigRadialFillIcon(string name, string initialIcon, float initialFill, Color color, int x, int y)
    {
        //create       
        GameObject icon = Generic_Machine_Icon_Radial_Fill2x_Manager.GetObject();

        SetPosition(icon, x, y);
        
        icon.name = name + "_icon";


        UISprite nglIcon = icon.GetComponent<UISprite>();
        Util.SetNGUIIcon(nglIcon, initialIcon);
        nglIcon.fillAmount = initialFill;
        nglIcon.color = color;

        mWindowContents.Add(icon);

        mWindowLookup.Add(icon.name, icon);

    }

    /// <summary>
    /// Takes a label from the manager that matches type, sets its text and color, and registers it
    /// under the exact name given, which is the key UpdateLabel uses. type must be one of the six
    /// LabelType values, since only they assign label before it is used.
    /// </summary>
    public void AddLabel(LabelType type, string name, string initialLabel, Color color, bool background, int x, int y)
    {
        GameObject label = null;

        switch (type )
        {
            case LabelType.OneLineFullWidth : label = OneLine_FullWidth_Label_Manager.GetObject(); break;
            case LabelType.OneLineHalfWidth: label = OneLine_HalfWidth_Label_Manager.GetObject(); break;
            case LabelType.TwoLineFullWidth: label = TwoLine_FullWidth_Label_Manager.GetObject(); break;
            case LabelType.TwoLineHalfWidth: label = TwoLine_HalfWidth_Label_Manager.GetObject(); break;
            case LabelType.ThreeLineFullWidth: label = ThreeLine_FullWidth_Label_Manager.GetObject(); break;
            case LabelType.ThreeLineHalfWidth: label = ThreeLine_HalfWidth_Label_Manager.GetObject(); break;
        }

        SetPosition(label, x, y);

        label.name = name;

        UILabel nglLabel = label.GetComponent<UILabel>();
        nglLabel.text = initialLabel;
        nglLabel.color = color;

        mWindowContents.Add(label);

        mWindowLookup.Add(label.name, label);


        // The optional background comes from the background manager of the same line count and
        // width, so the two sizes match. It is recorded only in mWindowContents: ClearWindow
        // returns it, but it can't be looked up.
        if( background )
        {
            GameObject backgroundGameObj = null;

            switch (type)
            {
                case LabelType.OneLineFullWidth: backgroundGameObj = OneLine_FullWidth_Background_Manager.GetObject(); break;
                case LabelType.OneLineHalfWidth: backgroundGameObj = OneLine_HalfWidth_Background_Manager.GetObject(); break;
                case LabelType.TwoLineFullWidth: backgroundGameObj = TwoLine_FullWidth_Background_Manager.GetObject(); break;
                case LabelType.TwoLineHalfWidth: backgroundGameObj = TwoLine_HalfWidth_Background_Manager.GetObject(); break;
                case LabelType.ThreeLineFullWidth: backgroundGameObj = ThreeLine_FullWidth_Background_Manager.GetObject(); break;
                case LabelType.ThreeLineHalfWidth: backgroundGameObj = ThreeLine_HalfWidth_Background_Manager.GetObject(); break;
            }

            SetPosition(backgroundGameObj, x, y);
            mWindowContents.Add(backgroundGameObj);
        }
    }

    /// <summary>
    /// Single label from the Big_Font template, registered under the plain name so UpdateLabel can
    /// change it.
    /// </summary>
    public void AddBigLabel( string name, string initialLabel, Color color, int x, int y)
    {
        //create
        GameObject label = Big_Font_Label_Manager.GetObject();
 
        SetPosition(label, x, y);
    
        label.name = name;

        UILabel nglLabel = label.GetComponent<UILabel>();
        nglLabel.text = initialLabel;
        nglLabel.color = color;
        mWindowContents.Add(label);
        mWindowLookup.Add(label.name, label);
    }

    /// <summary>
    /// Same as AddBigLabel using the Huge_Font template.
    /// </summary>
    public void AddHugeLabel(string name, string initialLabel, Color color, int x, int y)
    {
        //create
        GameObject label = Huge_Font_Label_Manager.GetObject();

        SetPosition(label, x, y);

        label.name = name;

        UILabel nglLabel = label.GetComponent<UILabel>();
        nglLabel.text = initialLabel;
        nglLabel.color = color;
        mWindowContents.Add(label);
        mWindowLookup.Add(label.name, label);
    }

    #endregion

    #region Window Management

    /// <summary>
    /// Finds the two parts AddPowerBar registered under "&lt;name&gt;_indicator" and
    /// "&lt;name&gt;_label". The indexer throws KeyNotFoundException if the bar was never added to
    /// the current window, unlike UpdateIcon's logged return.
    /// </summary>
    public void UpdatePowerBar( string name, float currentPower, float maxPower )
    {
        GameObject indicator = mWindowLookup[name + "_indicator"];
        GameObject label = mWindowLookup[name + "_label"];

        UISprite nglIndicator = indicator.GetComponent<UISprite>();
       
        // Fill is the plain ratio. For example, 250 of 1000 gives 0.25. A maxPower of zero makes
        // float division yield Infinity or NaN rather than throw.
        nglIndicator.fillAmount = currentPower / maxPower;


        UILabel nglLabel = label.GetComponent<UILabel>();
        // N0 rounds to whole numbers with group separators from the current culture. For example,
        // 250.4 and 1000 show as "Power : 250 / 1,000" under an English culture.
        nglLabel.text = "Power : " + string.Format("{0:N0} / {1:N0}", currentPower, maxPower);
       
    }

    /// <summary>
    /// Same lookup and fill rule as UpdatePowerBar, but the label shows only the two rounded
    /// numbers with no "Power : " prefix.
    /// </summary>
    public void UpdateBatteryBar( string name, float currentPower, float maxPower )
    {
        GameObject indicator = mWindowLookup[name + "_indicator"];
        GameObject label = mWindowLookup[name + "_label"];

        UISprite nglIndicator = indicator.GetComponent<UISprite>();
       
        nglIndicator.fillAmount = currentPower / maxPower;

        UILabel nglLabel = label.GetComponent<UILabel>();
        nglLabel.text = string.Format("{0:N0} / {1:N0}", currentPower, maxPower);
    }

    /// <summary>
    /// name is the key AddTabButton stored for the on graphic. Passing false hides it and leaves
    /// the off graphic showing; an unknown name throws.
    /// </summary>
    public void UpdateTabButton( string name, bool active)
    {
        GameObject tabButton = mWindowLookup[name];

        tabButton.SetActive(active);
    }

    /// <summary>
    /// Looks up "&lt;name&gt;_icon", so this works for plain, radial fill and big icons alike. A
    /// missing entry or a destroyed object is logged and skipped, not thrown. Unity's overloaded ==
    /// makes a destroyed object compare equal to null.
    /// </summary>
    public void UpdateIcon(string name, string newIcon, Color color)
    {
        GameObject icon;
        if( !mWindowLookup.TryGetValue(name + "_icon", out icon) || icon == null)
        {
            Debug.LogError("Error, UpdateIcon can't find icon [" + name + "]");
            return;
        }

        UISprite nglIcon = icon.GetComponent<UISprite>();

        Util.SetNGUIIcon(nglIcon, newIcon);
        nglIcon.color = color;
    }

    /// <summary>
    /// Same guarded lookup as UpdateIcon, then sets only fillAmount. This matters for radial fill
    /// icons; on other icons the fill setting may show no visible change.
    /// </summary>
    public void UpdateIconFill( string name, float fill)
    {
        GameObject icon;
        if (!mWindowLookup.TryGetValue(name + "_icon", out icon) || icon == null)
        {
            Debug.LogError("Error, UpdateIcon can't find icon [" + name + "]");
            return;
        }

        UISprite nglIcon = icon.GetComponent<UISprite>();

        nglIcon.fillAmount = fill;
    }

    /// <summary>
    /// name is the exact key from AddLabel, AddBigLabel or AddHugeLabel. No suffix is added, and an
    /// unknown name throws KeyNotFoundException.
    /// </summary>
    public void UpdateLabel(string name, string label, Color color)
    {
        GameObject nameLabel = mWindowLookup[name];

        UILabel nglLabel = nameLabel.GetComponent<UILabel>();

        nglLabel.text = label;
        nglLabel.color = color;
        
    }

    #endregion
}
