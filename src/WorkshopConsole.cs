/*
 * Handles the workshop console command for the local player's current workshop. The first word
 * picks a subcommand, case-insensitively, and the remaining words are its arguments. The name and
 * behaviour subcommands edit the Workshop object directly and then call MarkDirtyDelayed, so the
 * change goes out as a network update. Slot selection and deletion are handed to the workshop
 * manager.
 */
using System;
using System.Text;

public class WorkshopConsole
{
    public WorkshopConsole()
	{
	}

    public void ParseCommand(string parameters)
    {
        // Every subcommand acts on the workshop the local player is in, so with no workshop the
        // command is refused before parsing.
        Workshop workshop = WorldScript.mLocalPlayer.mWorkshop;
        if (workshop == null)
        {
            Console.LogTargetFunction("workshop command only works inside a workshop", ConsoleMessageType.Error);
            return;
        }

        // An empty separator array makes Split break on whitespace, which can leave empty entries
        // for repeated spaces before filtering.
        string[] commands = parameters.Split(new char[0]);
        commands = ConsoleHelper.Filter(commands);
        if (commands.Length == 0)
        {
            Console.LogTargetFunction("usage: setname setbehaviour clearbehaviour import selectslot delete", ConsoleMessageType.Log);
            return;
        }

        // Lower-casing only the subcommand word keeps argument text, such as a name, in its
        // original case.
        switch (commands[0].ToLower())
        {
            case "setname":
                SetName(workshop, commands, parameters);
                break;

            case "setbehaviour":
                SetBehaviour(workshop, commands);
                break;

            case "clearbehaviour":
                ClearBehaviour(workshop, commands);
                break;

            case "import":
                Import(workshop, commands, parameters);
                break;

            case "selectslot":
                SelectSlot(workshop, commands);
                break;

            case "delete":
                DeleteWorkshop(workshop, commands);
                break;

            default:
                Console.LogTargetFunction("Unknown command " + commands[0], ConsoleMessageType.Error);
                Console.LogTargetFunction("usage: setname setbehaviour clearbehaviour import selectslot delete", ConsoleMessageType.Error);
                break;
        }
    }

    void SetName(Workshop workshop, string[] commands, string parameters)
    {
        // The name is cut from the raw parameter string instead of the split words, so inner
        // spaces survive: "  setname My Ship " becomes "My Ship".
        string str = parameters.Trim();
        str = str.Substring(commands[0].Length).Trim();

        workshop.mName = str;
        workshop.MarkDirtyDelayed();
        Console.LogTargetFunction("Design name changed to \"" + str + "\"", ConsoleMessageType.Log);
    }

    void SetBehaviour(Workshop workshop, string[] commands)
    {
        // With no behaviour named, this lists every enum value below Num, comma-separated, and
        // changes nothing.
        if (commands.Length == 1)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < (int)eCustomObjectBehaviours.Num; i++)
            {
                builder.Append(((eCustomObjectBehaviours)i).ToString());
                if (i < (int)eCustomObjectBehaviours.Num - 1)
                {
                    builder.Append(", ");
                }
            }
            Console.LogTargetFunction("Available behaviours: " + builder.ToString(), ConsoleMessageType.Log);
            return;
        }

        string requestedBehaviour = commands[1].ToLower();
        float size = 1.0f;
        float speed = 1.0f;

        // Num acts as the not-found marker, since the search only covers values below it; names
        // match case-insensitively.
        eCustomObjectBehaviours eBehaviour = eCustomObjectBehaviours.Num;
        for (int i = 0; i < (int)eCustomObjectBehaviours.Num; i++)
        {
            if (requestedBehaviour.Equals(((eCustomObjectBehaviours)i).ToString().ToLower()))
            {
                eBehaviour = (eCustomObjectBehaviours)i;
                break;
            }
        }
        if (eBehaviour == eCustomObjectBehaviours.Num)
        {
            Console.LogTargetFunction("Unknown behaviour " + commands[1], ConsoleMessageType.Error);
            return;
        }
        // Size and speed stay at 1.0 when only the behaviour name is given; extra words are
        // parsed, and a parse failure aborts the whole command.
        if (commands.Length > 2 && !ParseSizeAndSpeed(commands, eBehaviour, out size, out speed))
        {
            return;
        }

        // An existing behaviour of this kind is updated in place, so the workshop never holds two
        // of the same kind through this command.
        CustomObjectBehaviour cob = workshop.GetBehaviour(eBehaviour);
        if (cob == null)
        {
            cob = new CustomObjectBehaviour();
            cob.mBehaviour = eBehaviour;
            cob.mSize = size;
            cob.mSpeed = speed;
            workshop.AddBehaviour(cob);
            Console.LogTargetFunction("Behaviour " + eBehaviour.ToString() + " added", ConsoleMessageType.Log);
        }
        else
        {
            cob.mBehaviour = eBehaviour;
            cob.mSize = size;
            cob.mSpeed = speed;
            Console.LogTargetFunction("Behaviour " + eBehaviour.ToString() + " updated", ConsoleMessageType.Log);
        }
        workshop.MarkDirtyDelayed();
    }

    bool ParseSizeAndSpeed(string[] commands, eCustomObjectBehaviours eBehaviour, out float size, out float speed)
    {
        // Arguments are used in order, starting after the behaviour name, and only for the stats
        // the behaviour has. For a behaviour with speed but no size, "setbehaviour x 2.5" sets
        // speed to 2.5.
        int index = 2;
        size = 1.0f;
        speed = 1.0f;

        try
        {
            if (CustomObjectBehaviour.HasSizeStat(eBehaviour))
            {
                size = float.Parse(commands[index]);
                index++;
            }
            if (CustomObjectBehaviour.HasSpeedStat(eBehaviour))
            {
                speed = float.Parse(commands[index]);
                index++;
            }
            return true;
        }
        catch (FormatException)
        {
            Console.LogTargetFunction("size and/or speed parameter could not be parsed", ConsoleMessageType.Error);
            return false;
        }
        catch (IndexOutOfRangeException)
        {
            Console.LogTargetFunction("Missing size or speed parameter", ConsoleMessageType.Error);
            return false;
        }
    }

    void ClearBehaviour(Workshop workshop, string[] commands)
    {
        if (commands.Length == 1)
        {
            Console.LogTargetFunction("usage: clearbehaviour <behaviour>", ConsoleMessageType.Log);
            return;
        }

        string requestedBehaviour = commands[1].ToLower();
        eCustomObjectBehaviours eBehaviour = eCustomObjectBehaviours.Num;
        for (int i = 0; i < (int)eCustomObjectBehaviours.Num; i++)
        {
            if (requestedBehaviour.Equals(((eCustomObjectBehaviours)i).ToString().ToLower()))
            {
                eBehaviour = (eCustomObjectBehaviours)i;
                break;
            }
        }
        if (eBehaviour == eCustomObjectBehaviours.Num)
        {
            Console.LogTargetFunction("Unknown behaviour " + commands[1], ConsoleMessageType.Error);
            return;
        }

        // The presence check exists only to report a clear error, since RemoveBehaviour does
        // nothing silently when the kind is absent.
        CustomObjectBehaviour cob = workshop.GetBehaviour(eBehaviour);
        if (cob == null)
        {
            Console.LogTargetFunction("Design does not have behaviour " + eBehaviour.ToString(), ConsoleMessageType.Error);
            return;
        }

        workshop.RemoveBehaviour(eBehaviour);
        workshop.MarkDirtyDelayed();
        Console.LogTargetFunction("Behaviour " + eBehaviour.ToString() + " removed", ConsoleMessageType.Log);
    }

    void Import(Workshop workshop, string[] commands, string parameters)
    {
        if (commands.Length == 1)
        {
            Console.LogTargetFunction("usage: import <library design path>", ConsoleMessageType.Log);
            return;
        }

        string str = parameters.Trim();
        str = str.Substring(commands[0].Length).Trim();

        Console.LogTargetFunction("Import not finished yet", ConsoleMessageType.Error);
    }

    void SelectSlot(Workshop workshop, string[] commands)
    {
        if (commands.Length == 1)
        {
            Console.LogTargetFunction("usage: selectslot <slot number>", ConsoleMessageType.Log);
            return;
        }

        ushort slot = 0;
        try
        {
            // Any parse failure, including a number out of the ushort range, is reported as one
            // error.
            slot = ushort.Parse(commands[1]);
        }
        catch (Exception)
        {
            Console.LogTargetFunction("failed to parse slot number", ConsoleMessageType.Error);
            return;
        }

        // Only slot numbers that CubeHelper treats as custom are accepted before the manager is
        // called.
        if (!CubeHelper.IsCustom(slot))
        {
            Console.LogTargetFunction("slot number not a custom!", ConsoleMessageType.Error);
            return;
        }

        // Slot selection is handed to the workshop manager with the player's frustrum.
        WorldFrustrum playerFrustrum = WorldScript.instance.mPlayerFrustrum;
        CustomObjectManager.instance.mWorkshopManager.HandleSlotSelect(playerFrustrum, workshop, slot);
        Console.LogTargetFunction("Buildable slot " + slot + " selected", ConsoleMessageType.Log);
    }

    void DeleteWorkshop(Workshop workshop, string[] commands)
    {
        // Deletion is left to the workshop manager, and no extra arguments are read.
        CustomObjectManager.instance.mWorkshopManager.DeleteWorkshop(workshop);
        Console.LogTargetFunction("Workshop deleted", ConsoleMessageType.Log);
    }
}
