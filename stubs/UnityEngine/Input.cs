// Stand-in for the engine's part: UnityEngine.Input with no input device attached: every axis reads 0 and the
// mouse rests at the origin. Nothing is pressed or typed unless a test stands in for the device: the keys (by KeyCode
// name) and buttons it holds read as held and pressed, those it lets go read as released, and what it types is this
// frame's text.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Input
	{
		public static readonly HashSet<string> mHeld = new HashSet<string>(), mReleased = new HashSet<string>();
		public static string mTyped = "";

		public static bool GetKey(KeyCode key) { return mHeld.Contains(key.ToString()); }
		public static bool GetKeyDown(KeyCode key) { return mHeld.Contains(key.ToString()); }
		public static bool GetKeyUp(KeyCode key) { return mReleased.Contains(key.ToString()); }
		public static bool GetButton(string buttonName) { return mHeld.Contains(buttonName); }
		public static bool GetButtonDown(string buttonName) { return mHeld.Contains(buttonName); }
		public static bool GetButtonUp(string buttonName) { return mReleased.Contains(buttonName); }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
		public static float GetAxis(string axisName) { return 0f; }
		public static float GetAxisRaw(string axisName) { return 0f; }
		public static string inputString { get { return mTyped; } }
		public static Vector3 mousePosition { get { return Vector3.zero; } }
	}
}
