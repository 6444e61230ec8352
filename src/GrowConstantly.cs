/*
 * Scales its object uniformly by Size, which changes by GrowRate per second, and destroys the
 * object once Size passes Max: above it when Grow is true, below it otherwise.
 */
using UnityEngine;

public class GrowConstantly : MonoBehaviour
{
    public float Size = 8.0f;
    public float GrowRate = 1.0f;
    public float Max = 64.0f;
    public bool Grow = true;
    public bool mbWaitingForTrigger = false;

    void Update()
    {
        if (!mbWaitingForTrigger)
        {
            // With the defaults, 8 reaches 64 after 56 seconds.
            Size += GrowRate * Time.deltaTime;

            if (Grow)
            {
                if (Size > Max)
                {
                    Destroy(this.gameObject);
                    return;
                }
            }
            else
            {
                if (Size < Max)
                {
                    Destroy(this.gameObject);
                    return;
                }
            }

            gameObject.transform.localScale = new Vector3(Size, Size, Size);
        }
    }

}
