// Stands in for the engine's PlayerPrefs: string settings kept in the file <persistentDataPath>/prefs, one
// "key<TAB>value" a line (tab, newline and backslash escaped).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class PlayerPrefs
	{
		static Dictionary<string, string> msValues;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "prefs"); } }

		static Dictionary<string, string> Values
		{
			get
			{
				if (msValues != null) return msValues;
				msValues = new Dictionary<string, string>();
				if (File.Exists(FilePath))
					foreach (string lLine in File.ReadAllLines(FilePath))
					{
						int i = lLine.IndexOf('\t');
						if (i > 0) msValues[Unescape(lLine.Substring(0, i))] = Unescape(lLine.Substring(i + 1));
					}
				return msValues;
			}
		}

		public static string GetString(string key)
		{
			lock (typeof(PlayerPrefs)) { string v; return Values.TryGetValue(key, out v) ? v : ""; }
		}

		public static void SetString(string key, string value)
		{
			lock (typeof(PlayerPrefs))
			{
				Values[key] = value;
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<string, string> p in msValues) sb.Append(Escape(p.Key)).Append('\t').Append(Escape(p.Value)).Append('\n');
				// Every SetString rewrites the whole file at once, while Unity keeps changes in
				// memory until PlayerPrefs.Save is called or the player quits.
				File.WriteAllText(FilePath, sb.ToString());
			}
		}

		static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length) { c = s[++i]; c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c; }
				sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
