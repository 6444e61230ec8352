/*
 * Watches a fixed list of worker thread classes for crashes by reading, through reflection, a
 * public static System.Exception field named ThreadCrashException on each. Init registers each
 * class with a player-facing message and resolves the fields once. CheckThreadCrashes must then be
 * polled, and it reports each new non-null exception object only once. A crash shows a
 * confirmation panel, restricting input while in game, and logs a crash report that is sent at
 * most once per manager. Closing the panel can open the folder holding the log, then returns to
 * the main menu or pauses the game.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

public class CrashDetectionManager
{
    /// <summary>
    /// Singleton created by Instantiate; it stays null until then.
    /// </summary>
    public static CrashDetectionManager instance;
    public const string ExceptionFieldName = "ThreadCrashException";

    /// <summary>
    /// threadClasses and fields are parallel: fields[i] belongs to threadClasses[i].
    /// </summary>
    public List<Type> threadClasses = new List<Type>();
    public Dictionary<Type, string> messageDict = new Dictionary<Type, string>();
    /// <summary>
    /// A slot stays null when its class lacks a usable field.
    /// </summary>
    public FieldInfo[] fields;

    Type crashClass;
    System.Exception crashException;

    bool mbSentReport = false;

    /// <summary>
    /// Exceptions already reported, so a field that keeps holding the same exception triggers
    /// HandleCrash only once.
    /// </summary>
    HashSet<System.Exception> handledExceptions = new HashSet<System.Exception>();

    private CrashDetectionManager()
    {
        Init();
    }

    /// <summary>
    /// Creates the manager on the first call only; later calls keep the existing instance.
    /// </summary>
    public static void Instantiate()
    {
        if (instance == null)
            instance = new CrashDetectionManager();
    }

    private void Init ()
    {
        AddClass(typeof(DiskThread), "The disk thread crashing means that world data will no longer be saved or loaded.");
        AddClass(typeof(LowFrequencyThread), "The low frequency game thread crashing means that gameplay related machines and objects will no longer be updated.");
        AddClass(typeof(RaycastManager), "The raycast manager crashing means that mobs and other things requiring raycasts will no longer move or function.");
        AddClass(typeof(MobUpdateThread), "The mob update thread crashing means mobs will no longer move or update.");
        AddClass(typeof(MainMenuNetworkThread), "The main menu network thread crashing means the game status of stored servers will no longer update.");
        AddClass(typeof(NetworkClientThread), "The network client thread crashing means you're disconnected from the server.");
        AddClass(typeof(NetworkServerThread), "The network server thread crashing means you are no longer hosting a game.");
        AddClass(typeof(FluidManager), "The fluid manager crashing means fluids will no longer update.");
        AddClass(typeof(SegmentMeshRenderer), "The segment mesh renderer crashing means that terrain changes and new areas reached will no longer load graphics.");
        AddClass(typeof(SegmentManagerThread), "The segment manager thread crashing means that terrain will no longer load when moving or teleporting.");
        AddClass(typeof(TerrainGenThread), "The terrain gen thread crashing means that new terrain will no longer be generated.");

        LocateCrashExceptions();
    }

    /// <summary>
    /// Registering the same type twice makes Dictionary.Add throw.
    /// </summary>
    void AddClass(Type type, string message)
    {
        threadClasses.Add(type);
        messageDict.Add(type, message);
    }

    /// <summary>
    /// Type.GetField with only a name finds public fields. A field that is missing, non-static or
    /// of another declared type is logged and leaves its slot null. The declared type must be
    /// exactly System.Exception, not a subclass.
    /// </summary>
    void LocateCrashExceptions()
    {
        fields = new FieldInfo[threadClasses.Count];

        for (int i = 0; i < fields.Length; i++)
        {
            Type type = threadClasses[i];
            FieldInfo info = type.GetField(ExceptionFieldName);

            if (info != null)
            {
                if (!info.IsStatic)
                {
                    Debug.LogError("CrashDetectionManager: " + type.FullName + ".ThreadCrashException is not static");
                    continue;
                }
                else if (info.FieldType != typeof(System.Exception))
                {
                    Debug.LogError("CrashDetectionManager: " + type.FullName + ".ThreadCrashException is not a System.Exception");
                    continue;
                }
                else
                    fields[i] = info;
            }
            else
            {
                Debug.LogError("CrashDetectionManager: " + type.FullName + " does not contain a public static Exception ThreadCrashException");
                continue;
            }
        }
    }

    /// <summary>
    /// Reads each static field with a null target. HashSet.Add returns false for an exception
    /// already handled, which skips it.
    /// </summary>
    public void CheckThreadCrashes ()
    {
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo info = fields[i];
            object val = info.GetValue(null);
            if (val != null)
            {
                System.Exception exception = val as System.Exception;
                if (exception != null && handledExceptions.Add(exception))
                    HandleCrash(threadClasses[i], exception);
            }
        }
    }

    /// <summary>
    /// Stores the crash for SendCrashReport and shows the panel. On the main menu it uses the menu
    /// camera's panel; in game it first adds the "Crash" UI rules that ConfirmationPanelClosed
    /// removes. A headless server also prints the message and inner exception to the console in
    /// red.
    /// </summary>
    void HandleCrash (Type type, System.Exception e)
    {
        crashClass = type;
        crashException = e;

        string header = type.Name + " crashed!";
        string mess = messageDict[type];
        mess += "\nError message: " + e.Message;

        if (GameState.State == GameStateEnum.MainMenu)
            MainMenuCamScript.instance.ConfirmationPanel.Show(header, mess, "View Log", "Ignore", ConfirmationPanelClosed);
        else
        {
            UIManager.AddUIRules("Crash",
                                 UIRules.RestrictMovement |
                                 UIRules.RestrictLooking |
                                 UIRules.RestrictBuilding |
                                 UIRules.RestrictInteracting |
                                 UIRules.ShowCursor |
                                 UIRules.SetUIUpdateRate);

            UIManager.instance.mConfirmationPanel.Show(header, mess, "View Log", "Ignore", ConfirmationPanelClosed);
        }

        if (PersistentSettings.mbHeadlessServer)
        {
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine(" ******************************************************************** ");
            System.Console.WriteLine(e.Message + "\n" + e.InnerException);
            System.Console.WriteLine(" ******************************************************************** ");
        }

        SendCrashReport();
    }

    /// <summary>
    /// When doViewLog is set, builds the path of output_log.txt inside Application.dataPath and
    /// passes it to FileExplore.OpenInFileBrowser. It then returns to the main menu, or in game
    /// removes the "Crash" rules and pauses.
    /// </summary>
    void ConfirmationPanelClosed (bool doViewLog)
    {
        if (doViewLog)
        {
            string path = Application.dataPath + System.IO.Path.DirectorySeparatorChar + "output_log.txt";
            FileInfo info = new FileInfo(path);
            string dictory = info.FullName;
            FileExplore.OpenInFileBrowser(dictory);
        }

        if (GameState.State == GameStateEnum.MainMenu)
            MainMenuCamScript.instance.GotoMainMenu();
        else
        {
            UIManager.RemoveUIRules("Crash");
            UIManager.instance.PauseGame(true);
        }
    }

    /// <summary>
    /// Runs once per manager: after the first crash, later ones still show the panel but are not
    /// reported again. The report goes to ErrorReporter when one exists and is echoed to the log.
    /// </summary>
    void SendCrashReport()
    {
        if (mbSentReport)
            return;

        mbSentReport = true;

        Debug.LogWarning("**** CRASH **** CRASH **** CRASH **** CRASH **** CRASH **** CRASH **** CRASH **** CRASH **** CRASH ****");
        string info = "";
        info += "Exception in " + crashClass.Name;
        info += " " + crashException.GetType().Name + ": " + crashException.Message;

        if (ErrorReporter.instance != null)
            ErrorReporter.instance.HandleLog(info, crashException.StackTrace, LogType.Exception);

        Debug.LogWarning("Sending Crash report! Contents to follow:");
        Debug.LogWarning("Game Version : " + HUDManager.Version);
        Debug.LogWarning("CrashMessage : " + info);
        Debug.LogWarning("StackTrace : " + crashException.StackTrace);
        Debug.LogWarning("NO OTHER DATA WAS SENT");
    }
}
