// Stands in for the engine's Resources: the player carries no assets, so every load finds nothing.
namespace UnityEngine
{
	public class Resources
	{
		public static Object Load(string path) { return null; }
		public static T Load<T>(string path) where T : Object { return null; }
		public static void UnloadAsset(Object assetToUnload) { }
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { mbDone = true }; }
	}
}
