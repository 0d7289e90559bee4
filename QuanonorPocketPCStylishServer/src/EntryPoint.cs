/*
 * Allows one running instance through a named mutex. A second launch shows a message and exits,
 * while the first runs MainForm and releases the mutex when that form closes.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Quanonor.PocketPC.Stylish.Server
{
	public class EntryPoint
	{
		static Mutex mutex = null;

		public static void Main(string[] args)
		{
			bool created;
			mutex = new Mutex(true, "Quanonor.PocketPC.Stylish.Server", out created);

			if (!created)
			{
				MessageBox.Show("Another instance of Stylish is already running", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
				mutex.Close();
				return;
			}

			Application.EnableVisualStyles();
			Application.DoEvents();

			MainForm mainForm = new MainForm();
			mainForm.Closed += new EventHandler(Form_Closed);
			Application.Run(mainForm);
		}

		private static void Form_Closed(object sender, EventArgs e)
		{
			// Closed fires on the thread that created and owns the mutex, which ReleaseMutex
			// requires.
			mutex.ReleaseMutex();
			mutex.Close();
			mutex = null;
		}
	}
}
