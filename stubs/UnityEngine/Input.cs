// Stand-in for the engine's part: UnityEngine.Input with no input device attached: nothing is pressed,
// every axis reads 0, no text is typed and the mouse rests at the origin.
namespace UnityEngine
{
	public static class Input
	{
		public static bool GetKey(KeyCode key) { return false; }
		public static bool GetKeyDown(KeyCode key) { return false; }
		public static bool GetKeyUp(KeyCode key) { return false; }
		public static bool GetButton(string buttonName) { return false; }
		public static bool GetButtonDown(string buttonName) { return false; }
		public static bool GetButtonUp(string buttonName) { return false; }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
		public static float GetAxis(string axisName) { return 0f; }
		public static float GetAxisRaw(string axisName) { return 0f; }
		public static string inputString { get { return ""; } }
		public static Vector3 mousePosition { get { return Vector3.zero; } }
	}
}
