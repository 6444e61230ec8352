/*
 * A simpler progress panel: SetProgress writes static text and fill values, and Update copies them
 * to the label and bar each frame with no easing or fading. Start hides the object, so it updates
 * only after Show reactivates it.
 */
using UnityEngine;

public class ProgressBarPanelScript : MonoBehaviour
{

    UISprite Progress_Bar_Highlight;

    UILabel Progress_Bar_Label;

    /// <summary>
    /// Static, so every instance shows the values from the latest SetProgress call.
    /// </summary>
    static float newProgress;
    static string newString = string.Empty;

    void Start()
    {
        Progress_Bar_Highlight = FindChildren.FindChild(gameObject, "Progress_Bar_Highlight").GetComponent<UISprite>();
        Progress_Bar_Label = FindChildren.FindChild(gameObject, "Progress_Bar_Label").GetComponent<UILabel>();
        gameObject.SetActive(false);
    }

    void Update()
    {
        if (!Progress_Bar_Label.text.Equals(newString))
        {
            Progress_Bar_Label.text = newString;
        }
        if (Progress_Bar_Highlight.fillAmount != newProgress)
        {
            Progress_Bar_Highlight.fillAmount = newProgress;
        }
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public static void SetProgress(string text, float progress)
    {
        newString = text;
        newProgress = progress;
    }
}
