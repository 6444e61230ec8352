/*
 * Starts a web request in Start and polls it each frame. When it is done, its text is logged (also
 * to the console on a headless server) and stored as PersistentSettings.IPAddress.
 */
using UnityEngine;

public class IPGrabber : MonoBehaviour {
    public IPGrabber()
    {

    }

    WWW Motd;

    void Awake()
    {

    }
    // Use this for initialization
    void Start () {

        string motdURL = "http://queryip.net/ip/";

        Motd = new WWW(motdURL);
    }

    string MOTDString;
    int mnUpdates;

    // Update is called once per frame
    void Update () {

        mnUpdates++;

        if (Motd != null)
        {
            if (Motd.isDone)
            {
                MOTDString = Motd.text;      

                Debug.LogWarning("IP is [" + MOTDString + "]");

                if (PersistentSettings.mbHeadlessServer)
                {
                    System.Console.WriteLine("Server IP is [" + MOTDString + "]");
                }

                PersistentSettings.IPAddress = MOTDString;

                // Clearing the request ends the polling, so the address is stored only once.
                Motd = null;
            }
        }

    }
}
