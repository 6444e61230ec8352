using System.IO;
using UnityEngine;

/// <summary>
/// The creative mode schematics tool (copy-paste of structures, stored as CopyPasteEntry files
/// with COPY_PASTE_EXT in the schematics folder). It sits on CopyPaste_Open_Button, which UIManager
/// shows while the laser drill is held in creative: pressing the button turns the tool on and off
/// (not while SuperBuild is on), and its panel shows while it is on. With the tool on, Home marks a
/// corner at the selected block (the first and second corner in turn), End copies the region
/// between the corners into a new entry and saves it, PageUp chooses the next saved entry, and
/// Insert pastes the chosen entry with its lowest corner on the face the player points at.
/// </summary>
public class CopyPasteManager : MonoBehaviour
{
	public const string COPY_PASTE_EXT = ".schematic";

	public static CopyPasteManager instance;

	public bool mbEnabled;

	public SchematicLibraryFolder mLibrary;
	public int mnChosen;
	public long[] maCorners = new long[6];
	int mnCornersMarked;

	void Awake()
	{
		instance = this;
	}

	public static string SchematicsPath
	{
		get { return Application.persistentDataPath + Path.DirectorySeparatorChar + "Schematics"; }
	}

	public void Hide()
	{
		if (!mbEnabled)
			return;
		mbEnabled = false;
		UIManager.instance.CloseCopyPastePanel();
	}

	void OnPress(bool isDown)
	{
		if (isDown || CreativeManager.instance.mbEnabled)
			return;
		mbEnabled = !mbEnabled;
		if (mbEnabled)
		{
			UIManager.instance.OpenCopyPastePanel();
			LoadLibrary();
		}
		else
			UIManager.instance.CloseCopyPastePanel();
		AudioHUDManager.instance.Toggle();
	}

	void LoadLibrary()
	{
		Directory.CreateDirectory(SchematicsPath);
		mLibrary = new SchematicLibraryFolder();
		mLibrary.Load(SchematicsPath, "Schematics");
		UpdatePanel();
	}

	void Update()
	{
		if (!mbEnabled || Console.IsOpen || UIManager.mbEditingTextField || UIManager.GamePaused)
			return;
		PlayerBlockPicker lPicker = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker;
		if (Input.GetKeyDown(KeyCode.Home) && lPicker.selectBlockSegment != null)
		{
			int lnCorner = (mnCornersMarked++ % 2) * 3;
			maCorners[lnCorner] = lPicker.selectBlockX;
			maCorners[lnCorner + 1] = lPicker.selectBlockY;
			maCorners[lnCorner + 2] = lPicker.selectBlockZ;
			UpdatePanel();
		}
		if (Input.GetKeyDown(KeyCode.End) && mnCornersMarked >= 2)
		{
			Copy();
		}
		if (Input.GetKeyDown(KeyCode.PageUp) && mLibrary.maSchematics.Count > 0)
		{
			mnChosen = (mnChosen + 1) % mLibrary.maSchematics.Count;
			UpdatePanel();
		}
		if (Input.GetKeyDown(KeyCode.Insert) && lPicker.selectFaceSegment != null && mnChosen < mLibrary.maSchematics.Count)
		{
			Paste(mLibrary.maSchematics[mnChosen], lPicker.selectFaceX, lPicker.selectFaceY, lPicker.selectFaceZ);
		}
	}

	/// <summary>
	/// Copies the blocks between the two marked corners into a new entry, saves it in the
	/// schematics folder and chooses it.
	/// </summary>
	void Copy()
	{
		long lnX = System.Math.Min(maCorners[0], maCorners[3]), lnY = System.Math.Min(maCorners[1], maCorners[4]), lnZ = System.Math.Min(maCorners[2], maCorners[5]);
		CopyPasteEntry lEntry = new CopyPasteEntry();
		lEntry.Prepare((int)System.Math.Abs(maCorners[0] - maCorners[3]) + 1, (int)System.Math.Abs(maCorners[1] - maCorners[4]) + 1, (int)System.Math.Abs(maCorners[2] - maCorners[5]) + 1);
		lEntry.mName = "Schematic " + (mLibrary.maSchematics.Count + 1);
		WorldFrustrum lFrustrum = WorldScript.instance.localPlayerInstance.mPlayerFrustrum;
		for (int x = 0; x < lEntry.mnX; x++)
			for (int y = 0; y < lEntry.mnY; y++)
				for (int z = 0; z < lEntry.mnZ; z++)
				{
					Segment lSegment = lFrustrum.GetSegment(lnX + x, lnY + y, lnZ + z);
					if (lSegment == null || !lSegment.mbInitialGenerationComplete)
						continue;
					lEntry.maData[x, y, z] = lSegment.GetCube(lnX + x, lnY + y, lnZ + z);
					lEntry.maCubeData[x, y, z] = lSegment.GetCubeData(lnX + x, lnY + y, lnZ + z);
				}
		lEntry.Save(SchematicsPath);
		Debug.Log("Copied " + lEntry.mnX + "x" + lEntry.mnY + "x" + lEntry.mnZ + " into " + lEntry.mName);
		LoadLibrary();
		mnChosen = mLibrary.maSchematics.FindIndex(e => e.mName == lEntry.mName);
		UpdatePanel();
	}

	/// <summary>
	/// Builds the entry's blocks (air and unloaded cells left out) through the player's build
	/// orders, its lowest corner at the given block.
	/// </summary>
	void Paste(CopyPasteEntry lEntry, long lnX, long lnY, long lnZ)
	{
		WorldFrustrum lFrustrum = WorldScript.instance.localPlayerInstance.mPlayerFrustrum;
		for (int x = 0; x < lEntry.mnX; x++)
			for (int y = 0; y < lEntry.mnY; y++)
				for (int z = 0; z < lEntry.mnZ; z++)
				{
					ushort lType = lEntry.maData[x, y, z];
					if (lType > eCubeTypes.Air)
						lFrustrum.BuildOrientation(lnX + x, lnY + y, lnZ + z, lType, lEntry.maCubeData[x, y, z].mValue, lEntry.maCubeData[x, y, z].meFlags);
				}
		AudioHUDManager.instance.CreativeBuild();
	}

	void UpdatePanel()
	{
		GameObject lLabel = GameObject.Find("CopyPaste_Info_Label");
		if (lLabel == null)
			return;
		string lText = "Corners marked: " + System.Math.Min(mnCornersMarked, 2) + "\n";
		for (int i = 0; i < mLibrary.maSchematics.Count; i++)
			lText += (i == mnChosen ? "> " : "  ") + mLibrary.maSchematics[i].mName + "\n";
		lLabel.GetComponent<UILabel>().text = lText;
	}

	/// <summary>
	/// Drawn by HUDManager; the tool's controls are in its NGUI panel, so nothing is drawn here,
	/// as with CreativeManager.
	/// </summary>
	public void ManualGUI(float lrBaseY)
	{
	}
}
