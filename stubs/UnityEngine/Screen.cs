// Stand-in for the engine's part: UnityEngine.Screen, a fixed 1920x1080 screen (nothing is drawn).
namespace UnityEngine
{
	public static class Screen
	{
		public static int width { get { return 1920; } }
		public static int height { get { return 1080; } }
		public static bool lockCursor;
	}
}
