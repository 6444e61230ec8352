/*
 * Holds a world's settings and player physics values, and lets console commands change four of
 * those values. SetWorldParametersConsole splits the command and prints usage and current values
 * when no tokens remain. Otherwise it sends the first token to one setter and then saves the world
 * settings. Each setter needs exactly a name and a value, parses the value as a float, and logs
 * either the new value or a parse error. InitNewWorld stamps the version and draws a seed for a
 * new world.
 */
using System;
using System.Runtime.CompilerServices;

public class WorldData
{
    public enum eCaveType
    {
        eNone,
        eSmall,
        eMedium,
        eLarge,
        eInsane
    }

    public enum eTreeLevel
    {
        eDisable,
        eNone,
        eFew,
        eNormal,
        eMany,
        eForest
    }

    public const int WORLD_VERSION = 2;
    public const int SHARED_RESEARCH = 0;
    public const int SEPARATE_RESEARCH = 1;

    public string mPath;
    public string mName;
    public int mnVersion;
    public int mnWorldSeed;
    public eGameMode meGameMode;
    public int mnResourceLevel;
    public int mnPowerLevel;
    public int mnConveyorLevel;
    public DifficultySettings.DeathEffect meDeathEffect;
    public float mrWorldTimePlayed;
    public int mnSharedResearchMode;
    public float mrCurrentTimeOfDay;
    /// <summary>
    /// Static, so the cave type and tree level are shared by every WorldData rather than stored per
    /// world.
    /// </summary>
    public static eCaveType meCaveType;
    public static eTreeLevel meTreeLevel = eTreeLevel.eNone;
    public bool mbRushMode;

    public long mCPHCoordX, mCPHCoordY, mCPHCoordZ;

    public float mrGravity = 0.3f;
    public float mrMaxFallingSpeed = 50;
    public float mrMovementSpeed = 6;
    public float mrJumpSpeed = 3;
    public string mInjectionSet = "Basic";
    public int mnDayLevel = 1;
    public int mnMobLevel = 1;
    /// <summary>
    /// Spawn coordinates start at the same constant that the terrain code subtracts from segment
    /// heights.
    /// </summary>
    public long mSpawnX = 0x3FFFFFFFE0000000L;
    public long mSpawnY = 0x3FFFFFFFE0000000L;
    public long mSpawnZ = 0x3FFFFFFFE0000000L;
    public bool mbIntroCompleted = true;
    public bool mbTutorialCompleted = true;
    public float mrRushTimer = -1;



    public void InitNewWorld()
    {
        mnVersion = WORLD_VERSION;

        // The seed comes from WorldScript.random, so it follows that generator's state.
        mnWorldSeed = WorldScript.random.Next();

    }

    public static void SetWorldParametersConsole(string parameters)
    {

        // Split() with no arguments splits on whitespace; Filter then decides which tokens remain.
        string[] lParametersList = parameters.Split();
        lParametersList = ConsoleHelper.Filter(lParametersList);

        // Changes go to the data of the live WorldScript instance, which must already exist.
        WorldData data = WorldScript.instance.mWorldData;

        // With no tokens, the usage and current values are reported and the method returns without
        // saving.
        if (lParametersList.Length == 0)
        {
            Console.LogTargetFunction("world parameter usage: gravity movementspeed maxfallspeed jumpspeed", ConsoleMessageType.Log);
            Console.LogTargetFunction("Gravity: " + data.mrGravity, ConsoleMessageType.Log);
            Console.LogTargetFunction("Movement Speed: " + data.mrMovementSpeed, ConsoleMessageType.Log);
            Console.LogTargetFunction("Maximum Fall Speed: " + data.mrMaxFallingSpeed, ConsoleMessageType.Log);
            Console.LogTargetFunction("Jump Speed: " + data.mrJumpSpeed, ConsoleMessageType.Log);
            return;
        }

        // Matching ignores case, so "Gravity 0.5" sets mrGravity to 0.5.
        switch (lParametersList[0].ToLower())
        {

            case "gravity":
                {

                    SetGravity(data, lParametersList);

                    break;
                }
            case "movementspeed":
                {

                    SetMovementSpeed(data, lParametersList);

                    break;
                }

            case "maxfallspeed":
                {
                    SetMaxFallSpeed(data, lParametersList);
                    break;
                }

            case "jumpspeed":
                {
                    SetJumpSpeed(data, lParametersList);
                    break;
                }


            default:
                {

                    Console.LogTargetFunction("Unknown command " + lParametersList[0], ConsoleMessageType.Error);
                    Console.LogTargetFunction("world parameter usage: gravity movementspeed maxfallspeed jumpspeed", ConsoleMessageType.Log);

                    break;
                }
        }

        // Runs after every branch, including unknown commands and failed parses, so settings are
        // saved even when nothing changed.
        WorldScript.instance.SaveWorldSettings();
    }

    public static void SetGravity(WorldData data, string[] commands)
    {
        // Exactly two tokens are needed; "gravity" alone or with extra values prints usage and
        // changes nothing.
        if (commands.Length != 2)
        {
            Console.LogTargetFunction("usage: gravity <gravity-amount>", ConsoleMessageType.Log);
            return;
        }

        try
        {
            float lrGravity = 0;
            // float.Parse uses the current culture, so the accepted decimal separator depends on
            // it. Any value that parses is stored without a range check, negatives included.
            lrGravity = float.Parse(commands[1]);
            data.mrGravity = lrGravity;
            Console.LogTargetFunction("Gravity set to " + lrGravity, ConsoleMessageType.Log);

        }
        catch
        {
            // On failure the previous value is kept.
            Console.LogTargetFunction("Could not parse " + commands[1], ConsoleMessageType.Error);
        }
    }

    /// <summary>
    /// Same pattern as SetGravity, storing mrMovementSpeed.
    /// </summary>
    public static void SetMovementSpeed(WorldData data, string[] commands)
    {
        if (commands.Length != 2)
        {
            Console.LogTargetFunction("usage: movementspeed <speed-amount>", ConsoleMessageType.Log);
            return;
        }

        try
        {
            float lrSpeed = 0;
            lrSpeed = float.Parse(commands[1]);
            data.mrMovementSpeed = lrSpeed;
            Console.LogTargetFunction("Movement Speed set to " + lrSpeed, ConsoleMessageType.Log);

        }
        catch
        {
            Console.LogTargetFunction("Could not parse " + commands[1], ConsoleMessageType.Error);
        }
    }

    /// <summary>
    /// Same pattern as SetGravity, storing mrMaxFallingSpeed.
    /// </summary>
    public static void SetMaxFallSpeed(WorldData data, string[] commands)
    {
        if (commands.Length != 2)
        {
            Console.LogTargetFunction("usage: maxfallspeed <speed-amount>", ConsoleMessageType.Log);
            return;
        }

        try
        {
            float lrSpeed = 0;
            lrSpeed = float.Parse(commands[1]);
            data.mrMaxFallingSpeed = lrSpeed;
            Console.LogTargetFunction("Maximum falling speed set to " + lrSpeed, ConsoleMessageType.Log);

        }
        catch
        {
            Console.LogTargetFunction("Could not parse " + commands[1], ConsoleMessageType.Error);
        }
    }

    /// <summary>
    /// Same pattern as SetGravity, storing mrJumpSpeed.
    /// </summary>
    public static void SetJumpSpeed(WorldData data, string[] commands)
    {
        if (commands.Length != 2)
        {
            Console.LogTargetFunction("usage: jumpspeed <speed-amount>", ConsoleMessageType.Log);
            return;
        }

        try
        {
            float lrSpeed = 0;
            lrSpeed = float.Parse(commands[1]);
            data.mrJumpSpeed = lrSpeed;
            Console.LogTargetFunction("Jump Speed set to " + lrSpeed, ConsoleMessageType.Log);

        }
        catch
        {
            Console.LogTargetFunction("Could not parse " + commands[1], ConsoleMessageType.Error);
        }
    }




}
