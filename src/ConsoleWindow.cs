using System;
using System.IO;

namespace Windows
{
	/// <summary>
	/// The dedicated server's text console: the terminal the process was started from. Output goes
	/// straight to standard output, flushed at every write and shared safely by the server's
	/// threads.
	/// </summary>
	public class ConsoleWindow
	{
		TextWriter mOldOutput;

		public void Initialize()
		{
			mOldOutput = System.Console.Out;
			StreamWriter lWriter = new StreamWriter(System.Console.OpenStandardOutput());
			lWriter.AutoFlush = true;
			System.Console.SetOut(TextWriter.Synchronized(lWriter));
		}

		/// <summary>
		/// Only a terminal has a title; output sent to a file or pipe is left alone.
		/// </summary>
		public void SetTitle(string title)
		{
			if (!System.Console.IsOutputRedirected)
				System.Console.Title = title;
		}

		public void Shutdown()
		{
			if (mOldOutput == null)
				return;
			System.Console.Out.Flush();
			System.Console.SetOut(mOldOutput);
			mOldOutput = null;
		}
	}
}
