/*
 * Builds one checkbox, label and highlight row per behaviour value by cloning three hidden
 * template objects, then lays the rows out in a fixed column on every frame and feeds the workshop
 * preview mesh into a preview object. Configure runs once, on the first Update, and every later
 * Update relies on the arrays it fills. The checkbox clones are named after their behaviour so
 * that scripts on them can map back to it.
 */
using UnityEngine;

public class BehaviourPanel : MonoBehaviour
{
    /// <summary>
    /// False until Configure has filled the row arrays, so the first frame builds the rows and
    /// every later frame only positions them.
    /// </summary>
    private bool mbConfigured = false;

    /// <summary>
    /// Parallel arrays indexed by behaviour value: entry i of each array holds the clones for
    /// (eCustomObjectBehaviours)i.
    /// </summary>
    private GameObject[] maCheckBoxes = null;
    private GameObject[] maLabels = null;
    private GameObject[] maHighlights = null;

    private GameObject MeshPreview = null;

    /// <summary>
    /// Finds the templates and the preview object by name, and GameObject.Find skips inactive
    /// objects, so they must still be active when this runs.
    /// </summary>
    private void Configure()
    {
        GameObject CheckBoxRef = GameObject.Find("Behaviour_Filter_Checkbox");

        if (CheckBoxRef == null)
            Debug.LogError("Unable to find Behaviour_Filter_Checkbox; was this disabled?");
        
        GameObject LabelRef = GameObject.Find("Behaviour_Filter_Label");

        if (LabelRef == null)
            Debug.LogError("Unable to find Behaviour_Filter_Label; was this disabled?");
        
        GameObject HighlightRef = GameObject.Find("Behaviour_Filter_Highlight");

        if (HighlightRef == null)
            Debug.LogError("Unable to find Behaviour_Filter_Highlight; was this disabled?");
        
        MeshPreview = GameObject.Find("Behaviour Detail Block Preview Mesh");

        if (MeshPreview == null)
            Debug.LogError("Unable to find Behaviour Detail Block Preview Mesh; was this disabled?");

        // The templates are deactivated before cloning, so each clone starts inactive and gets its
        // name before SetActive(true) runs its OnEnable; FlipBehaviourButton parses that name to
        // pick its behaviour and skips the template by its unchanged name.
        HighlightRef.SetActive(false);
        LabelRef.SetActive(false);
        CheckBoxRef.SetActive(false);

        maCheckBoxes = new GameObject[29];
        maLabels = new GameObject[29];
        maHighlights = new GameObject[29];

        for (int i = 0; i < 29; i++)
        {
            maCheckBoxes[i] = (GameObject)GameObject.Instantiate(CheckBoxRef);
            maCheckBoxes[i].name = ((eCustomObjectBehaviours)i).ToString();
            maCheckBoxes[i].SetActive(true);
            maCheckBoxes[i].transform.parent = gameObject.transform;

            maLabels[i] = (GameObject)GameObject.Instantiate(LabelRef);
            maLabels[i].SetActive(true);
            maLabels[i].transform.parent = gameObject.transform;
            maLabels[i].GetComponent<UILabel>().text = ((eCustomObjectBehaviours)i).ToString();
            maLabels[i].name = "Behaviour_Filter_Label_" + ((eCustomObjectBehaviours)i).ToString();

            maHighlights[i] = (GameObject)GameObject.Instantiate(HighlightRef);
            maHighlights[i].SetActive(true);
            maHighlights[i].transform.parent = gameObject.transform;
            maHighlights[i].name = "Behaviour_Filter_Highlight" + ((int)i).ToString();

            // Links each checkbox to its own highlight sprite, so the highlight in row i is what
            // shows that checkbox's checked state.
            maCheckBoxes[i].GetComponent<UICheckbox>().checkSprite = maHighlights[i].GetComponent<UISprite>();
        }

        mbConfigured = true;
    }


	void Start ()
    {
	    	
	}
	
	// Update is called once per frame
	void Update ()
    {
        if (mbConfigured == false)
            Configure();
        else
        {
            // Rows are placed again every frame, 26 units apart starting at y 239.5: row 0 sits at
            // 239.5 and row 28 at 239.5 - 28 * 26 = -488.5, with checkbox and highlight near x 281
            // and the label at 418.3.
            float rSpaceBetweenLines = 26.0f;

            for (int i = 0; i < 29; i++)
            {
                maCheckBoxes[i].transform.localPosition = new Vector3(281.04f, 239.5f - (float)i * rSpaceBetweenLines, 0.0f);
                maCheckBoxes[i].transform.localScale = new Vector3(30.0f, 28.0f, 1.0f);

                maLabels[i].transform.localPosition = new Vector3(418.3f, 239.5f - (float)i * rSpaceBetweenLines, 0.0f);
                maLabels[i].transform.localScale = new Vector3(40.0f, 40.0f, 1.0f);

                maHighlights[i].transform.localPosition = new Vector3(281.3f, 239.8f- (float)i * rSpaceBetweenLines, 0.0f);
                maHighlights[i].transform.localScale = new Vector3(18.0f, 18.0f, 1.0f);
            }

            if (WorldScript.mLocalPlayer.mWorkshop != null && WorldScript.instance.localPlayerInstance.workshopPreviewMeshes != null)
            {
                // Each pass overwrites the same MeshFilter and MeshRenderer, so after the loop the
                // preview holds the last mesh and the material at the same index.
                for (int i = 0; i < WorldScript.instance.localPlayerInstance.workshopPreviewMeshes.Length; i++)
                {
                    if (WorldScript.instance.localPlayerInstance.workshopPreviewMeshes == null)
                        continue;

                    Mesh mesh = WorldScript.instance.localPlayerInstance.workshopPreviewMeshes[i];
                    Material mat = WorldScript.instance.localPlayerInstance.workshopPreviewMaterials[i];

                    MeshPreview.GetComponent<MeshFilter>().mesh = mesh;
                    MeshPreview.GetComponent<MeshRenderer>().material = mat;

                    // Preview scale follows the panel's alpha: alpha 0.5 gives a scale of 50 on
                    // every axis, and alpha 0 shrinks the mesh to nothing as the panel fades.
                    float r = gameObject.GetComponent<UIPanel>().alpha;

                    MeshPreview.transform.localScale = new Vector3(r * 100.0f, r * 100.0f, r * 100.0f);
                }
            }
        }
	}
}
