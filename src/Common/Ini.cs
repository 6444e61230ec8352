using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.Globalization;


namespace Common
{
	/// <summary>
	/// Sections and keys share one dictionary. A section is a key without ':' whose value is null;
	/// an entry is "section:key". Names containing ':' break this scheme.
	/// </summary>
	public class Ini
	{
		private string filename;
		private StringDictionary dict;
		private string currentsection;
        private CultureInfo ci;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="filename">Path and filename of the ini-file to work on</param>
		public Ini(string filename)
            : this(filename, true)
		{
		}

        public Ini(string filename, bool readonload)
        {
            // en-US is fixed so numbers round-trip with '.' decimals regardless of the machine
            // locale.
            this.ci = new System.Globalization.CultureInfo("en-US");
            dict = new StringDictionary();
            this.filename = filename;
            currentsection = null;
            // With readonload true, a missing file throws. Pass false to start a new empty file.
            if (readonload && FileExists())
                ReadFromDisk();
            else if (readonload)
                throw new IniException("Ini file does not exist");
        }

		/// <summary>
		/// Writes the ini-table to disk
		/// </summary>
		public void WriteToDisk()
		{
			StreamWriter writer;
			try
			{
				// FileMode.Create truncates any existing file before writing.
				writer = new StreamWriter(new FileStream(filename, FileMode.Create, FileAccess.Write));
			}
			catch (Exception e)
			{
				throw new IniException("Could not open file for writing: "+filename, e);
			}
			try
			{
				writeini(writer);
			}
			catch (Exception e)
			{
				throw new IniException("Could not write data to file: "+filename, e);
			}
			writer.Close();
		}

		/// <summary>
		/// Checks if the ini file exists
		/// </summary>
		/// <returns>True if the file exists</returns>
        public bool FileExists()
        {
            return File.Exists(filename);
        }

        /// <summary>
        /// Changed filename of the ini file
        /// </summary>
        /// <param name="newPath"></param>
        public void ChangeFileName(string newPath)
        {
            filename = newPath;
        }

		/// <summary>
		/// Reads the ini-file from disk
		/// </summary>
		public void ReadFromDisk()
		{
			// Existing data is cleared before parsing, so a failed read leaves a partial table.
			dict.Clear();
			currentsection = null;
			StreamReader reader;
            try
            {
                reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
            }
            catch (Exception e)
            {
                throw new IniException("ini file \"" + filename + "\" could not acccessed", e);
            }
			try
			{
				parseini(reader);
			}
			catch (Exception e)
			{
				throw new IniException("Could not read data from ini file: "+filename, e);
			}
			reader.Close();
		}

		/// <summary>
		/// Adds a section to the ini-file, if non-existent, and sets it as default
		/// </summary>
		/// <param name="sectionname">Name of the section</param>
		public void AddSection(string sectionname)
		{
			if (dict.ContainsKey(sectionname))
				return;
			// AddSection only switches the current section when it creates a new one. A duplicate
			// call leaves the current section unchanged.
			dict.Add(sectionname, null);
			currentsection = sectionname;
		}

		/// <summary>
		/// Changes the default section of the ini-file
		/// </summary>
		/// <param name="sectionname"></param>
		public void SetSection(string sectionname)
		{
			if (dict.ContainsKey(sectionname))
				currentsection = sectionname;
			else
                throw new IniException("Section " + sectionname + " does not exist");
		}

		/// <summary>
		/// Checks the ini-file for a specific section
		/// </summary>
		/// <param name="sectionname"></param>
		/// <returns>True if the ini-file contains the given section, else it returns false</returns>
		public bool ContainsSection(string sectionname)
		{
			return dict.ContainsKey(sectionname);
		}

		/// <summary>
		/// Checks the ini-file for a specific key in the default section
		/// </summary>
		/// <param name="keyname"></param>
		/// <returns>True if the default section contains the given key, else it returns false</returns>
		public bool ContainsKey(string keyname)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
			//finding key by combining section and key
			return dict.ContainsKey(currentsection + ":" + keyname);
		}

		/// <summary>
		/// Reads an integer value from the ini-file
		/// </summary>
		/// <param name="key">Key-name</param>
		/// <param name="defaultvalue">Default value if key does not exist</param>
		/// <returns>Outputs defaultvalue if the key does not exist, otherwise the integer data</returns>
		public int GetInteger(string key, int defaultvalue)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
			string constr = currentsection + ":" + key;
			if (dict.ContainsKey(constr))
			{
				try
				{
                    return Convert.ToInt32(dict[constr], ci);
				}
                catch (Exception e)
                {
                    throw new IniException("Value not a valid Int32", e);
                }
			}
			return defaultvalue;
		}

		/// <summary>
		/// Sets an integer value in the ini-file
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void SetInteger(string key, int value)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
			string constr = currentsection + ":" + key;
			if (dict.ContainsKey(constr))
				dict[constr] = string.Empty + value;
			else
				dict.Add(constr, string.Empty + value);
		}

		/// <summary>
		/// Reads an float value from the ini-file
		/// </summary>
		/// <param name="key">Key-name</param>
		/// <param name="defaultvalue">Default value if key does not exist</param>
		/// <returns>Outputs defaultvalue if the key does not exist, otherwise the float data</returns>
		public float GetFloat(string key, float defaultvalue)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
			string constr = currentsection + ":" + key;
			if (dict.ContainsKey(constr))
			{
				try
				{
                    return (float)Convert.ToDouble(dict[constr], ci);
				}
                catch (Exception e)
                {
                    throw new IniException("Value not a valid float/double", e);
                }
			}
			return defaultvalue;
		}

		/// <summary>
		/// Sets an float value in the ini-file
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void SetFloat(string key, float value)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
            string constr = currentsection + ":" + key;
			if (dict.ContainsKey(constr))
				dict[constr] = value.ToString(ci);
            else
				dict.Add(constr, value.ToString(ci));
		}

        /// <summary>
        /// Reads an double value from the ini-file
        /// </summary>
        /// <param name="key">Key-name</param>
        /// <param name="defaultvalue">Default value if key does not exist</param>
        /// <returns>Outputs defaultvalue if the key does not exist, otherwise the double data</returns>
        public double GetDouble(string key, double defaultvalue)
        {
            //if we don't have a section
            if (currentsection == null)
                throw new IniException("No section set");
            string constr = currentsection + ":" + key;
            if (dict.ContainsKey(constr))
            {
                try
                {
                    return Convert.ToDouble(dict[constr], ci);
                }
                catch (Exception e)
                {
                    throw new IniException("Value not a valid float/double", e);
                }
            }
            return defaultvalue;
        }

        /// <summary>
        /// Sets an double value in the ini-file
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetDouble(string key, double value)
        {
            //if we don't have a section
            if (currentsection == null)
                throw new IniException("No section set");
            string constr = currentsection + ":" + key;
            if (dict.ContainsKey(constr))
                dict[constr] = value.ToString(ci);
            else
                dict.Add(constr, value.ToString(ci));
        }

		/// <summary>
		/// Reads an string value from the ini-file
		/// </summary>
		/// <param name="key">Key-name</param>
		/// <param name="defaultvalue">Default value if key does not exist</param>
		/// <returns>Outputs defaultvalue if the key does not exist, otherwise the string data</returns>
		public string GetString(string key, string defaultvalue)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
			string constr = currentsection + ":" + key;
			if (dict.ContainsKey(constr))
			{
				try
				{
					return dict[constr];
				}
                catch (Exception e)
                {
                    throw new IniException("Value not a valid String", e);
                }
			}
			return defaultvalue;
		}

		/// <summary>
		/// Sets an string value in the ini-file
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void SetString(string key, string value)
		{
			//if we don't have a section
			if (currentsection == null)
				throw new IniException("No section set");
			string constr = currentsection + ":" + key;
			if (dict.ContainsKey(constr))
				dict[constr] = string.Empty + value;
			else
				dict.Add(constr, string.Empty + value);
		}

        /// <summary>
        /// Reads an boolean value from the ini-file
        /// </summary>
        /// <param name="key">Key-name</param>
        /// <param name="defaultvalue">Default value if key does not exist</param>
        /// <returns>Outputs defaultvalue if the key does not exist, otherwise the boolean data</returns>
        public bool GetBoolean(string key, bool defaultvalue)
        {
            //if we don't have a section
            if (currentsection == null)
                throw new IniException("No section set");
            string constr = currentsection + ":" + key;
            if (dict.ContainsKey(constr))
            {
                try
                {
                    string val = dict[constr].ToLower();
                    // Any value other than true, on or yes, in any case, reads as false rather
                    // than throwing.
                    return (val.Equals("true") || val.Equals("on") || val.Equals("yes"));
                }
                catch (Exception e)
                {
                    throw new IniException("Value not a valid boolean", e);
                }
            }
            return defaultvalue;
        }

        /// <summary>
        /// Sets an boolean value in the ini-file
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetBoolean(string key, bool value)
        {
            //if we don't have a section
            if (currentsection == null)
                throw new IniException("No section set");
            string constr = currentsection + ":" + key;
            if (dict.ContainsKey(constr))
                if (value)
                    dict[constr] = "true";
                else
                    dict[constr] = "false";
            else
                if (value)
                    dict.Add(constr, "true");
                else
                    dict.Add(constr, "false");
        }


		/// <summary>
		/// Counts the sections in the dictionary
		/// </summary>
		/// <returns>Number of sections</returns>
		private int getsectioncount()
		{
			int count = 0;
			foreach (System.Collections.DictionaryEntry val in dict)
			{
				// Section markers are identified by a null value and the absence of ':'.
				if (val.Value == null && !((string)val.Key).Contains(':'))
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Inspects the dictionary to see if it can find a section based on the counter
		/// </summary>
		/// <param name="index">The dictionary is scanned until this variable is reached</param>
		/// <returns>Sectionname</returns>
		private string getsection(int index)
		{
			// The index follows dictionary enumeration order, which need not match file order.
			int curindex = 0;
			foreach (System.Collections.DictionaryEntry val in dict)
			{
				if (val.Value == null && !((string)val.Key).Contains(':'))
				{
					if (curindex == index)
						return (string)val.Key;
					curindex++;
				}
			}
			throw new IniException("Index exceeds number of sections");
		}

		/// <summary>
		/// Parses the ini-file
		/// </summary>
		/// <param name="reader">Reader, since the readFromDisk uses FileStream</param>
		private void parseini(StreamReader reader)
		{
			string input;
			// Any text after ']' on a section line is ignored.
			Regex rxSection = new Regex(@"^\[([^\]]+)\]");
			// Keys stop at ';' or '#'; a value takes the rest of the line.
			Regex rxKey = new Regex(@"^([^;#]+?)=(.*)");
			Regex rxKeySQ = new Regex(@"^([^;#]+?)=\\s+'([^']+)'");
			Regex rxKeyDQ = new Regex("^([^;#]+?)=\\s+\"([^\"]+)\"");
			while ((input = reader.ReadLine()) != null)
			{
				input = input.Trim();

				if (input.StartsWith("["))
				{
					MatchCollection sections = rxSection.Matches(input);
					// A line starting with '[' but lacking ']' has no match, so indexing it
					// throws. ReadFromDisk wraps that as IniException.
					GroupCollection groups = sections[0].Groups;
					string section = groups[1].Value.Trim();
					AddSection(section);
					currentsection = section;
				}
				else
				{
					MatchCollection ms = rxKey.Matches(input);
					if (ms.Count == 0)
					{
						ms = rxKeySQ.Matches(input);
						if (ms.Count == 0)
						{
							ms = rxKeyDQ.Matches(input);
						}
					}

					// Lines that match no pattern, such as blanks and comments, are skipped
					// silently.
					if (ms.Count > 0)
					{
						if (currentsection == null)
							throw new IniException("Corrupt ini file: entries defined without a section");
						GroupCollection gs = ms[0].Groups;
						string key = gs[1].Value.Trim();
						string value = gs[2].Value.Trim();
						string constr = currentsection + ":" + key;
						// A duplicate key in the same section keeps the last value.
						if (!dict.ContainsKey(constr))
							dict.Add(constr, value);
						else
							dict[constr] = value;
					}
				}
			}
			// An empty file, or one with no sections, is rejected.
			if (dict.Count == 0)
				throw new IniException("Ini file parsed, but no entries found");
		}

		/// <summary>
		/// Writes the ini-table to the file
		/// </summary>
		/// <param name="writer">Writer, since the readFromDisk uses FileStream</param>
		private void writeini(StreamWriter writer)
		{
			int totalsectioncount = getsectioncount();
			for (int c = 0; c < totalsectioncount; c++)
			{
				string section = getsection(c);
				writer.WriteLine("[{0}]", section);
				// The whole dictionary is rescanned for every section, which is quadratic in entry
				// count.
				foreach (System.Collections.DictionaryEntry val in dict)
				{
					string valkey = (string)val.Key;
					if (valkey.StartsWith(section + ":") && val.Value != null)
					{
						// Only the text between the first and second ':' is written as the key.
						string[] curkey = valkey.Split(':');
						writer.WriteLine("{0}={1}", curkey[1], (string)val.Value);
					}
				}
			}
		}
	}

	/// <summary>
	/// Exception to be thrown if something happens in the Ini class
	/// </summary>
	public class IniException : Exception
	{
		/// <summary>
		/// Basic constructor
		/// </summary>
		public IniException() : base() { }

		/// <summary>
		/// Constructor with a specific exception message
		/// </summary>
		/// <param name="message"></param>
		public IniException(string message) : base(message) { }

		/// <summary>
		/// Constructor for serialization purposes
		/// </summary>
		/// <param name="si"></param>
		/// <param name="sc"></param>
		public IniException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
			: base(si, sc) { }

		/// <summary>
		/// Constructor for specific exception message and inherited exception
		/// </summary>
		/// <param name="message"></param>
		/// <param name="e">Inherited exception</param>
		public IniException(string message, Exception e) : base(message, e) { }
	}
}
