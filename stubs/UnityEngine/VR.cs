// Stand-in for the engine's part: UnityEngine.VR with no headset attached: no device is present or loaded.
namespace UnityEngine.VR
{
	public enum VRDeviceType { None = 0, Oculus = 2 }

	public static class VRSettings
	{
		public static VRDeviceType loadedDevice { get { return VRDeviceType.None; } }
		public static float renderScale = 1f;
		public static bool showDeviceView = true;
	}

	public static class VRDevice
	{
		public static bool isPresent { get { return false; } }
	}
}
