using System;
using System.Collections.Generic;
using System.Threading;

namespace Windows
{
	/// <summary>
	/// Typed lines of the dedicated server's console. A background thread reads standard input a
	/// line at a time, so the frame never waits on the keyboard; Update hands the lines read so far
	/// to OnInputText on the main thread.
	/// </summary>
	public class ConsoleInput
	{
		public event Action<string> OnInputText;

		Queue<string> mLines = new Queue<string>();
		Thread mReader;

		public void Update()
		{
			if (mReader == null)
			{
				mReader = new Thread(ReadLines);
				mReader.IsBackground = true;
				mReader.Name = "Console input";
				mReader.Start();
			}
			while (true)
			{
				string lLine;
				lock (mLines)
				{
					if (mLines.Count == 0)
						return;
					lLine = mLines.Dequeue();
				}
				if (OnInputText != null)
					OnInputText(lLine);
			}
		}

		/// <summary>
		/// Ends when standard input is closed.
		/// </summary>
		void ReadLines()
		{
			string lLine;
			while ((lLine = System.Console.In.ReadLine()) != null)
			{
				lLine = lLine.Trim();
				if (lLine.Length == 0)
					continue;
				lock (mLines)
					mLines.Enqueue(lLine);
			}
		}

		/// <summary>
		/// Blanks the line the cursor is on and returns to its start, so a log line is not written
		/// after other text.
		/// </summary>
		public void ClearLine()
		{
			int lnWidth = System.Console.CursorLeft;
			System.Console.Write("\r" + new string(' ', lnWidth) + "\r");
		}

		/// <summary>
		/// The line being typed is kept and echoed by the terminal itself until Return, not by this
		/// class, so there is nothing of it to draw again.
		/// </summary>
		public void RedrawInputLine()
		{
		}
	}
}
