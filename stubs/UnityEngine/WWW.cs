// Stands in for the engine's WWW: an HTTP GET of the URL run in the background; text holds the reply body,
// error what went wrong.
// There is no network beyond this machine: a request for any other host ends at once, as the engine ends one
// with no network (done, with an error and no text), and nothing is sent.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace UnityEngine
{
	public class WWW
	{
		volatile bool mbDone;
		string mText = "";
		string mError;

		public WWW(string url)
		{
			Uri lUri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out lUri) || !lUri.IsLoopback)
			{
				mError = "No network: " + url + " is not on this machine";
				mbDone = true;
				return;
			}
			Thread t = new Thread(() =>
			{
				try
				{
					using (WebResponse r = WebRequest.Create(url).GetResponse())
					using (StreamReader sr = new StreamReader(r.GetResponseStream())) mText = sr.ReadToEnd();
				}
				catch (WebException e)
				{
					mError = e.Message;
					if (e.Response != null)
						try { using (StreamReader sr = new StreamReader(e.Response.GetResponseStream())) mText = sr.ReadToEnd(); } catch (Exception) { }
				}
				catch (Exception e) { mError = e.Message; }
				mbDone = true;
			});
			t.IsBackground = true;
			t.Start();
		}

		public bool isDone { get { return mbDone; } }
		public string text { get { return mbDone ? mText : ""; } }
		public string error { get { return mbDone ? mError : null; } }
	}
}
