using UnityEngine;

public class SetMaterialToBeUserAvatar : MonoBehaviour 
{
    private bool mbConfigured = false;
    private bool mbErrorShown = false;

    void Update()
    {
    }//Update()

}//SetMaterialToBeUserAvatar
