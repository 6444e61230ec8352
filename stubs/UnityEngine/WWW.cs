// Stands in for the engine's WWW: an HTTP GET of the URL run in the background; text holds the reply body.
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

		public WWW(string url)
		{
			Thread t = new Thread(() =>
			{
				try
				{
					using (WebResponse r = WebRequest.Create(url).GetResponse())
					using (StreamReader sr = new StreamReader(r.GetResponseStream())) mText = sr.ReadToEnd();
				}
				catch (WebException e)
				{
					if (e.Response != null)
						try { using (StreamReader sr = new StreamReader(e.Response.GetResponseStream())) mText = sr.ReadToEnd(); } catch (Exception) { }
				}
				catch (Exception) { }
				mbDone = true;
			});
			t.IsBackground = true;
			t.Start();
		}

		public bool isDone { get { return mbDone; } }
		public string text { get { return mbDone ? mText : ""; } }
	}
}
