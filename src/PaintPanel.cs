/*
 * Edits the local player's paint colour as three 4-bit channels (0–15) and keeps a five-slot
 * history with the most recent colour first. The current channels can be set in three ways: by
 * moving a slider, by SetCurrentColor with a packed value, or by ClickedHue from a history swatch.
 * Each path passes the channels to the player's painter and then calls UpdateHues to repaint the
 * indicator and the five swatches. SelectColor, called from SetCurrentColor and Close, moves the
 * current colour to the front of the history. The ignoreSliders flag stops slider values written
 * by code from feeding back through OnSliderChange.
 */
using System;
using UnityEngine;

public class PaintPanel : MonoBehaviour
{

	// Static singleton property
	public static PaintPanel instance;

	// Flat properties
	public GameObject HueIndicator;

	// UI Elements
	public GameObject sliderRed;
	public GameObject sliderGreen;
	public GameObject sliderBlue;

	public GameObject previous1;
	public GameObject previous2;
	public GameObject previous3;
	public GameObject previous4;
	public GameObject previous5;

	private byte currentRed;
	private byte currentGreen;
	private byte currentBlue;

	private byte[] previousRed = new byte[5];
	private byte[] previousGreen = new byte[5];
	private byte[] previousBlue = new byte[5];

	private bool inited;
	private bool ignoreSliders;

	void Awake()
	{
		// PreviousHueSelectClick reaches the panel through this static; the last PaintPanel to
		// wake replaces any earlier one.
		PaintPanel.instance = this;

		// Every channel and history slot starts at 0x0F, the top of the 4-bit range.
		this.currentRed = this.currentGreen = this.currentBlue = 0x0F;
		for (int i = 0; i < 5; ++i)
		{
			this.previousRed[i] = 0x0F;
			this.previousGreen[i] = 0x0F;
			this.previousBlue[i] = 0x0F;
		}
	}
	void Update()
	{
		// One-time setup on the first frame: the sliders go to full, which matches the 0x0F
		// defaults, and the swatches are painted. SetCurrentColor also sets inited, so if it runs
		// first this reset is skipped.
		if (this.inited == false)
		{
			sliderRed.GetComponent<UISlider>().sliderValue = 1f;
			sliderGreen.GetComponent<UISlider>().sliderValue = 1f;
			sliderBlue.GetComponent<UISlider>().sliderValue = 1f;

			this.UpdateHues();
			this.inited = true;
		}
	}
	private void UpdateHues()
	{
		Color newColor = PlayerPainter.FromRGB(this.currentRed, this.currentGreen, this.currentBlue);
		Debug.Log("Set color to " + newColor.r + ", " + newColor.g + ", " + newColor.b);
		HueIndicator.GetComponent<UISprite>().color = newColor;

		newColor = PlayerPainter.FromRGB(this.previousRed[0], this.previousGreen[0], this.previousBlue[0]);
		previous1.GetComponent<UISprite>().color = newColor;

		newColor = PlayerPainter.FromRGB(this.previousRed[1], this.previousGreen[1], this.previousBlue[1]);
		previous2.GetComponent<UISprite>().color = newColor;

		newColor = PlayerPainter.FromRGB(this.previousRed[2], this.previousGreen[2], this.previousBlue[2]);
		previous3.GetComponent<UISprite>().color = newColor;

		newColor = PlayerPainter.FromRGB(this.previousRed[3], this.previousGreen[3], this.previousBlue[3]);
		previous4.GetComponent<UISprite>().color = newColor;

		newColor = PlayerPainter.FromRGB(this.previousRed[4], this.previousGreen[4], this.previousBlue[4]);
		previous5.GetComponent<UISprite>().color = newColor;
	}
	void OnEnable()
	{
	}
	/// <summary>
	/// Unpacks a 12-bit colour with red in bits 8–11, green in bits 4–7 and blue in bits 0–3. For
	/// example, 0x5A3 gives red 5, green 10 and blue 3; the masks drop any bits above bit 11.
	/// </summary>
	public void SetCurrentColor(UInt16 lValue)
	{
		// Sync sliders
		byte redValue = (byte)((lValue >> 8) & 0xF);
		byte greenValue = (byte)((lValue >> 4) & 0xF);
		byte blueValue = (byte)((lValue >> 0) & 0xF);

		this.currentRed = redValue;
		this.currentGreen = greenValue;
		this.currentBlue = blueValue;

		// Held true while the sliders are written, so OnSliderChange returns early instead of
		// re-reading them. Each slider gets n/15, so a channel of 10 becomes about 0.667.
		this.ignoreSliders = true;

		sliderRed.GetComponent<UISlider>().sliderValue = ((float)this.currentRed / 0xF);
		sliderGreen.GetComponent<UISlider>().sliderValue = ((float)this.currentGreen / 0xF);
		sliderBlue.GetComponent<UISlider>().sliderValue = ((float)this.currentBlue / 0xF);

		this.ignoreSliders = false;

		// Set color
		WorldScript.instance.localPlayerInstance.mPainter.SetColor(this.currentRed, this.currentGreen, this.currentBlue);

		// Pushes the new colour to the front of the history and repaints the swatches. Setting
		// inited stops Update's first-frame reset from overwriting these slider values.
		this.SelectColor();
		this.inited = true;
	}
	/// <summary>
	/// Maps each slider's 0..1 value onto 0..15 by truncating the product, so 0.99 gives 14 and
	/// only a full 1.0 gives 15.
	/// </summary>
	private void OnSliderChange()
	{
		// Setup current color
		if (this.ignoreSliders)
		{
			return;
		}
		UISlider red = sliderRed.GetComponent<UISlider>();
		byte redValue = (byte)(red.sliderValue * 0xF);

		UISlider green = sliderGreen.GetComponent<UISlider>();
		byte greenValue = (byte)(green.sliderValue * 0xF);

		UISlider blue = sliderBlue.GetComponent<UISlider>();
		byte blueValue = (byte)(blue.sliderValue * 0xF);

		// The channels are stored before the world checks. With no world or local player, the
		// values are kept but neither the painter nor the swatches are updated.
		this.currentRed = redValue;
		this.currentGreen = greenValue;
		this.currentBlue = blueValue;

		if (WorldScript.instance == null)
		{
			return;
		}
		if (WorldScript.instance.localPlayerInstance == null)
		{
			return;
		}
		WorldScript.instance.localPlayerInstance.mPainter.SetColor(redValue, greenValue, blueValue);

		// Update color display
		this.UpdateHues();
	}
	/// <summary>
	/// Searches the history from slot 4 down to slot 0 for the current colour. If it is not found,
	/// firstIndex stays 4 and the oldest entry is dropped. The entries below firstIndex shift up by
	/// one and the current colour goes into slot 0. For example, with history A,B,C,D,E and current
	/// C, firstIndex is 2 and the result is C,A,B,D,E.
	/// </summary>
	private void SelectColor()
	{
		int firstIndex = 4;
		for (int i = 4; i >= 0; --i)
		{
			if (this.previousRed[i] == this.currentRed && this.previousGreen[i] == this.currentGreen && this.previousBlue[i] == this.currentBlue)
			{
				firstIndex = i;
				break;
			}
		}

		for (; firstIndex > 0; --firstIndex)
		{
			this.previousRed[firstIndex] = this.previousRed[firstIndex - 1];
			this.previousGreen[firstIndex] = this.previousGreen[firstIndex - 1];
			this.previousBlue[firstIndex] = this.previousBlue[firstIndex - 1];
		}
		this.previousRed[0] = this.currentRed;
		this.previousGreen[0] = this.currentGreen;
		this.previousBlue[0] = this.currentBlue;

		this.UpdateHues();
	}
	/// <summary>
	/// Records the current colour in the history before UIManager closes the panel.
	/// </summary>
	public void Close()
	{
		this.SelectColor();
		UIManager.instance.ClosePaintPanel();
	}
	/// <summary>
	/// Reads the digits after the last '#' in the swatch's object name as a 1-based slot, so a name
	/// ending in '#3' selects index 2. If parsing throws, number stays 0 and the newest slot is
	/// used.
	/// </summary>
	public void ClickedHue(string name)
	{
		int number = 0;
		try
		{
			int colon = name.LastIndexOf('#');
			number = int.Parse(name.Substring(colon + 1)) - 1;
		}
		catch (Exception)
		{
		}

		Debug.Log("Clicked on previous hue " + number);
		// Unlike SelectColor, this path leaves the history order unchanged; only the current
		// colour changes.
		this.currentRed = this.previousRed[number];
		this.currentGreen = this.previousGreen[number];
		this.currentBlue = this.previousBlue[number];

		// Set color
		WorldScript.instance.localPlayerInstance.mPainter.SetColor(this.currentRed, this.currentGreen, this.currentBlue);

		this.ignoreSliders = true;
		sliderRed.GetComponent<UISlider>().sliderValue = ((float)this.currentRed / 0xF);
		sliderGreen.GetComponent<UISlider>().sliderValue = ((float)this.currentGreen / 0xF);
		sliderBlue.GetComponent<UISlider>().sliderValue = ((float)this.currentBlue / 0xF);
		this.ignoreSliders = false;

		this.UpdateHues();
	}
}
