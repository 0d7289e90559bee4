/*
 * Starts the application with MainForm as the main window, and defines the event data carrying a
 * packet whose acknowledgement state was settled.
 */
using System;
using System.Windows.Forms;

namespace Quanonor.PocketPC.Stylish.Client
{
	/// <summary>
	/// Program entry point
	/// </summary>
	public class EntryPoint
	{
		public static void Main(string[] args)
		{
			Application.Run(new MainForm());
		}
	}

	public class PacketAcknowledgementEventArgs : EventArgs
	{
		public readonly Packet Packet;

		public PacketAcknowledgementEventArgs(Packet packet)
		{
			this.Packet = packet;
		}
	}
}
