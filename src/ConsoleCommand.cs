/*
 * Runs a console command by reflection. Run parses the typed text with ParseArgument according to
 * meParameterType, then calls the named method on every MonoBehaviour of mTarget that has it with
 * zero or one parameter. A parse failure, an exception thrown by a receiver, or a target with no
 * receiver at all is reported to the console as an error rather than thrown.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// One console command: its name and the method, found by name on the scripts of a GameObject,
/// that runs it. The typed arguments are parsed per the parameter type and passed the way the
/// engine's SendMessage passes its value; a method without parameters is called without it.
/// </summary>
public class ConsoleCommand
{
	public string mCommand;
	public string mDescription;
	public CmdParameterType meParameterType;
	public GameObject mTarget;
	public string mFunctionName;

	public ConsoleCommand(string command, string description, CmdParameterType parameterType, GameObject target, string functionName)
	{
		mCommand = command;
		mDescription = description;
		meParameterType = parameterType;
		mTarget = target;
		mFunctionName = functionName;
	}

	public void Run(string args)
	{
		object lValue;
		if (!ParseArgument(args, out lValue))
		{
			// The error message repeats the command and its description as a usage hint.
			Console.LogTargetFunction("Could not parse '" + args + "' as " + meParameterType + ". usage: " + mCommand + " - " + mDescription, ConsoleMessageType.Error);
			return;
		}

		bool lbReceived = false;
		foreach (MonoBehaviour lScript in mTarget.GetComponents<MonoBehaviour>())
		{
			// Both public and non-public instance methods are found, and every script on the
			// target that has a matching method is called, not only the first one.
			MethodInfo lMethod = lScript.GetType().GetMethod(mFunctionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			// Methods with two or more parameters are skipped and do not count as receivers.
			if (lMethod == null || lMethod.GetParameters().Length > 1)
				continue;
			lbReceived = true;
			try
			{
				// A one-parameter method gets the parsed value, which is null for the None type.
				lMethod.Invoke(lScript, lMethod.GetParameters().Length == 0 ? null : new object[] { lValue });
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				Console.LogTargetFunction(mCommand + " failed: " + e.InnerException.Message, ConsoleMessageType.Error);
			}
		}
		if (!lbReceived)
			Console.LogTargetFunction("Command " + mCommand + " has no receiver " + mFunctionName + " on " + mTarget.name, ConsoleMessageType.Error);
	}

	bool ParseArgument(string args, out object value)
	{
		value = null;
		// Spaces, commas and tabs all separate numbers, so "1, 2,3" gives three parts; empty
		// pieces are dropped.
		string[] lParts = args.Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		float[] lFloats = new float[lParts.Length];
		bool lbFloats = true;
		// Every part is tried as an invariant-culture float up front, and one bad part clears
		// lbFloats for all the float-based types.
		for (int i = 0; i < lParts.Length; i++)
			lbFloats &= float.TryParse(lParts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out lFloats[i]);

		switch (meParameterType)
		{
			case CmdParameterType.None:
				// None ignores whatever text was typed.
				return true;
			case CmdParameterType.String:
				value = args;
				return true;
			case CmdParameterType.Integer:
				int lnValue;
				// Integer parses the whole trimmed text, so "12 3" fails.
				if (!int.TryParse(args.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lnValue)) return false;
				value = lnValue;
				return true;
			case CmdParameterType.Float:
				// Float needs exactly one part, so an empty argument fails because lParts is
				// empty.
				if (!lbFloats || lParts.Length != 1) return false;
				value = lFloats[0];
				return true;
			case CmdParameterType.Vector2:
				if (!lbFloats || lParts.Length != 2) return false;
				value = new Vector2(lFloats[0], lFloats[1]);
				return true;
			case CmdParameterType.Vector3:
				if (!lbFloats || lParts.Length != 3) return false;
				value = new Vector3(lFloats[0], lFloats[1], lFloats[2]);
				return true;
			case CmdParameterType.GameObject:
				// GameObject.Find looks up an active object by name; the command fails when
				// nothing is found.
				value = GameObject.Find(args.Trim());
				return value != null;
		}
		return false;
	}
}
