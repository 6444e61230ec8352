/*
 * Shows a rolling chat feed on a TextMesh. MessageReceived filters an incoming message and stores
 * it as the pending nick and text; the next Update appends that as one line and redraws up to
 * eight lines. Only one message is held pending, so a second message arriving before the next
 * frame replaces the first. Update also queues a one-time notice once the IRC user list has more
 * than five users.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class IrcInterface : MonoBehaviour
{
    /// <summary>
    /// Set in Start, so whichever instance started last is the shared one.
    /// </summary>
    public static IrcInterface instance;

    private TextMesh mMesh;

    private string mLastNick;
    private string mLastMessage;

    public List<string> maMessages;
    private bool mbStreamCheck;

    private void Start()
    {
        IrcInterface.instance = this;
        this.mMesh = base.GetComponent<TextMesh>();
        // Placeholder text shown until the first Update, which replaces it with the preset line
        // built from the nick and message set just below.
        this.mMesh.text = "IRC Text\nNick: Message\nNick: Message\nNick: Message\nNick: Message\nNick: Message\nNick: Message";
        this.maMessages = new List<string>();
        this.mLastNick = "Live Twitch.Tv chat";
        this.mLastMessage = "!";
    }

    private void Update()
    {
        // A non-empty nick marks a message as pending, and clearing the nick after use shows each
        // message only once. A message whose sender nick is empty is never shown.
        if (this.mLastNick != string.Empty)
        {
            string text = "\n" + this.mLastNick + ":" + this.mLastMessage;
            this.maMessages.Add(text);
            // Keeps only the eight newest entries by dropping the oldest one; each entry carries
            // its own leading newline.
            if (this.maMessages.Count > 8)
            {
                this.maMessages.RemoveAt(0);
            }
            this.mLastNick = string.Empty;

            //Concate messages into one string
            text = string.Empty;
            for (int i = 0; i < this.maMessages.Count; i++)
            {
                text += this.maMessages[i];
            };

            //Display the result
            this.mMesh.text = text;
        }

        //If we're not streaming, check to see if we are.
        //This only really needs to be done once into streaming, but it's the simplest way to do it.
        if (!mbStreamCheck && IrcGui.instance != null && IrcGui.instance.ircProtocol.users.Length > 5)
        {
            //If we are, put it in the chat
            maMessages.Add("\n");
            // The notice is queued through the pending-nick field, and mbStreamCheck stops it from
            // being queued again.
            mLastNick = "FortressCraft is streaming! Click here!";
            mbStreamCheck = true;
        };
    }

    /// <summary>
    /// Replaces each listed word, ignoring case, with a substitute, then stores the result for the
    /// next Update to show. No pattern is word-bounded, so matches inside longer words are replaced
    /// as well, and the replacements run in the order written.
    /// </summary>
    public void MessageReceived(string lNick, string lMessage)
    {
        //Text filtering!
        lMessage = Regex.Replace( lMessage, "Minecraft", "FortressCraft", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Fuck", "wither", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Shit", "poop", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Bastard", "Quargons", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Piss", "yellow snow", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Nigger", "handsome and successful African-American", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Wank", "Get a girlfriend, Dale", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Bollocks", "amazing game", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Dick", "Weather Staff", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Cock", "Weather Staff", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Bitch", "Baron von Lichenstein", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Cunt", "Baroness von Lichenstein", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Nazi", "Viking", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Dongers", "Morgan", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "Knob", "Penis", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "ripoff", "FortressCraft", RegexOptions.IgnoreCase );
        lMessage = Regex.Replace( lMessage, "clone", "FortressCraft", RegexOptions.IgnoreCase );

        // Any run of three asterisks is replaced with a fixed prompt.
        lMessage = Regex.Replace( lMessage, @"[*][*][*]", "Please swear creatively!", RegexOptions.IgnoreCase );

        this.mLastNick = lNick;
        this.mLastMessage = lMessage;
    }
}
