// Stand-in for the engine's part: the engine enumerations the scripts name (the values they use, plus
// RuntimePlatform.LinuxPlayer, which the stand-in itself reports).
namespace UnityEngine
{
	public enum KeyCode
	{
		Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, I = 105, J, M = 109, O = 111, Q = 113, S = 115, T, U, W = 119, X, Y, Z,
		Delete = 127, KeypadEnter = 271, Insert = 277, Home, End, PageUp, PageDown,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift, RightControl, LeftControl, LeftAlt = 308
	}

	public enum LogType { Error = 0, Warning = 2, Exception = 4 }

	public enum RuntimePlatform { LinuxPlayer = 13, WindowsEditor = 7, WindowsPlayer = 2 }

	public enum ThreadPriority { Low = 0 }

	public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

	public enum Space { Self = 1 }

	public enum PlayMode { StopAll = 4 }

	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

	public enum LightType { Spot = 0, Point = 2 }

	public enum RenderingPath { DeferredLighting = 2, DeferredShading = 3 }

	public enum CameraClearFlags { Color = 2, SolidColor = 2, Depth = 3 }

	public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

	public enum ShadowProjection { StableFit = 1 }

	public enum RenderTextureFormat { Default = 7 }

	public enum RenderTextureReadWrite { Default = 0 }
}
