// Stand-in for the engine's part: the immediate-mode GUI (GUI, GUISkin, GUIStyle). Nothing is drawn and no
// input arrives: buttons are never clicked, fields and sliders return the value they were given.
namespace UnityEngine
{
	public class GUIStyle
	{
	}

	public class GUISkin : Object
	{
		public GUIStyle FindStyle(string styleName) { return null; }
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);

		public static Color color = Color.white;
		public static Matrix4x4 matrix;

		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, string text, GUIStyle style) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void DrawTexture(Rect position, Texture image) { }
		public static bool Button(Rect position, string text) { return false; }
		public static string TextArea(Rect position, string text) { return text; }
		public static string TextArea(Rect position, string text, GUIStyle style) { return text; }
		public static string TextField(Rect position, string text) { return text; }
		public static string TextField(Rect position, string text, int maxLength) { return text; }
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }
		public static void BringWindowToFront(int windowID) { }
		public static void FocusWindow(int windowID) { }
		public static void DragWindow() { }
		public static void BeginGroup(Rect position) { }
		public static void EndGroup() { }
	}
}
