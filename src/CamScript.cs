/*
 * Free-fly camera. In manual mode, on from Start, FixedUpdate moves it with WASD at 20 units/s
 * (240 with Left Shift) and with the scroll wheel along its up axis. It also turns the camera by
 * mouse deltas and eases roll back toward zero. F2 toggles manual mode, and F3 restores the
 * position and rotation recorded at Start.
 */
using UnityEngine;

public class CamScript : MonoBehaviour
{
    private Quaternion  mStartRot = new Quaternion();
    private Vector3     mStartPos = new Vector3();
    /// <summary>
    /// Only counts physics steps spent outside manual mode.
    /// </summary>
    private int         mnUpdates = 0;

    private bool        mbManual;

    public float        mrTrackDist = 15f;  // distance behind the player the camera should track
    private float       mrYMod = 0f;

    private void Start()
    {
        mStartPos = transform.position;
        mStartRot = transform.rotation;
        mbManual = true;
    }

    private void Update()
    {
        if ( Input.GetKeyDown( KeyCode.F2 ) )
            mbManual = !mbManual;

        if (Input.GetKeyDown(KeyCode.F3))
        {
            transform.position = mStartPos;
            transform.rotation = mStartRot;
        }
    }

    private void FixedUpdate()
    {
        if (mbManual == true)
        {
            float lrMove = 20;
            if (Input.GetKey(KeyCode.LeftShift))
                lrMove = 240;
            if (Input.GetKey(KeyCode.W))
                transform.position += transform.forward * Time.deltaTime * lrMove;
            if (Input.GetKey(KeyCode.S))
                transform.position -= transform.forward * Time.deltaTime * lrMove;
            if (Input.GetKey(KeyCode.A))
                transform.position -= transform.right * Time.deltaTime * lrMove;
            if (Input.GetKey(KeyCode.D))
                transform.position += transform.right * Time.deltaTime * lrMove;

            // Subtracts along the up axis, so a positive scroll moves the camera down, at 600
            // units per second per unit of scroll axis.
            transform.position -= (transform.up * Time.deltaTime * 600 * Input.GetAxis("Mouse ScrollWheel"));

            Vector3 lRot = Vector3.zero;

            lRot.y += Input.GetAxis("Mouse X") * Time.deltaTime * 1f;
            lRot.x += Input.GetAxis("Mouse Y") * Time.deltaTime * 1f;

            // When roll is between 0 and 180 degrees, it is pulled back by 10% per step: at 30
            // degrees the camera rotates −3. When roll is between 180 and 360, it gets a fixed
            // +0.1 degree per step, wrapping toward 360.
            if (transform.eulerAngles.z > 0)
            if (transform.eulerAngles.z < 180)
                lRot.z = transform.eulerAngles.z * (-0.1f);
            if (transform.eulerAngles.z > 180)
            if (transform.eulerAngles.z < 360)
                lRot.z = 0.1f;

            transform.Rotate(lRot);
        }
        else
        {
            mnUpdates++;
        }

    }
}
