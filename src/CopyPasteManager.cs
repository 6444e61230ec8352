using UnityEngine;

/// <summary>
/// The creative mode schematics tool (copy-paste of structures, stored as CopyPasteEntry files
/// with COPY_PASTE_EXT). F11 turns it on and off while the laser drill is held and SuperBuild is
/// off; its panel shows while it is on.
/// </summary>
public class CopyPasteManager : MonoBehaviour
{
	public const string COPY_PASTE_EXT = ".schematic";

	public static CopyPasteManager instance;

	public bool mbEnabled;

	void Awake()
	{
		instance = this;
	}

	public void Hide()
	{
		if (!mbEnabled)
			return;
		mbEnabled = false;
		UIManager.instance.CloseCopyPastePanel();
	}

	void Update()
	{
		if (WorldScript.meGameMode != eGameMode.eCreative || !GameState.PlayerSpawned)
			return;
		if (WeaponSelectScript.meActiveWeapon != eWeaponType.eLaserDrill || CreativeManager.instance.mbEnabled)
			return;
		if (Console.IsOpen || UIManager.mbEditingTextField || UIManager.GamePaused)
			return;
		if (Input.GetKeyDown(KeyCode.F11))
		{
			mbEnabled = !mbEnabled;
			if (mbEnabled)
				UIManager.instance.OpenCopyPastePanel();
			else
				UIManager.instance.CloseCopyPastePanel();
			AudioHUDManager.instance.Toggle();
		}
	}

	/// <summary>
	/// Drawn by HUDManager; the tool's controls are in its NGUI panel, so nothing is drawn here,
	/// as with CreativeManager.
	/// </summary>
	public void ManualGUI(float lrBaseY)
	{
	}
}
