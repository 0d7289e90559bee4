using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Quanonor.PocketPC.Stylish.Server
{
	/// <summary>
	/// Receives the client's datagrams on UDP port 61000. Each datagram is handed to the
	/// SynchronizationContext that Start captured, so all of its work, the events and AcceptForm
	/// run on the UI thread.
	/// </summary>
	public class Receiver : IDisposable
	{
		public static readonly Receiver Default = new Receiver();

		/// <summary>
		/// How long a blocked address's connects are ignored.
		/// </summary>
		public static TimeSpan BlockDelay = TimeSpan.FromMinutes(5);

		public class BlockedClient
		{
			public readonly IPAddress Address;
			public DateTime LastBlock;

			public BlockedClient(IPAddress address, DateTime lastBlock)
			{
				Address = address;
				LastBlock = lastBlock;
			}
		}

		private const int MOUSEEVENTF_MOVE = 0x0001;
		private const int MOUSEEVENTF_LEFTDOWN = 0x0002;
		private const int MOUSEEVENTF_LEFTUP = 0x0004;
		private const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
		private const int MOUSEEVENTF_RIGHTUP = 0x0010;
		private const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
		private const int MOUSEEVENTF_MIDDLEUP = 0x0040;
		private const int MOUSEEVENTF_ABSOLUTE = 0x8000;

		[DllImport("user32.dll")]
		private static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, IntPtr dwExtraInfo);

		private Socket socket = null;
		private SynchronizationContext context = null;
		private bool honorBroadcast = true;
		private IPEndPoint client = null;
		private byte mouseButtonState = 0;
		private bool isWhiteboardWindowOpen = false;
		// sequence numbers of the whiteboard packets that arrived since the last acknowledgement
		private ArrayList acknowledgements = new ArrayList();
		private ArrayList blockedClients = new ArrayList();
		// addresses whose AcceptForm is open
		private ArrayList prompts = new ArrayList();

		public event EventHandler OpenWhiteboardWindow;
		public event EventHandler CloseWhiteboardWindow;

		private Receiver()
		{
		}

		/// <summary>
		/// False keeps the server from answering discovery probes.
		/// </summary>
		public bool HonorBroadcast
		{
			get
			{
				return honorBroadcast;
			}
			set
			{
				honorBroadcast = value;
			}
		}

		public void Start()
		{
			if (socket != null)
				return;

			context = SynchronizationContext.Current;
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Any, 61000));
			BeginReceiveFrom(socket);
		}

		public void Dispose()
		{
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
		}

		public ArrayList GetBlockedClients()
		{
			return blockedClients;
		}

		/// <summary>
		/// Sends the sequence numbers of the whiteboard packets that arrived since the last call to
		/// the connected client, nothing when none arrived.
		/// </summary>
		public void SendAcknowledgement()
		{
			if (socket == null || client == null || acknowledgements.Count == 0)
				return;

			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write((byte)241);
			writer.Write(acknowledgements.Count);
			foreach (int sequenceNumber in acknowledgements)
				writer.Write(sequenceNumber);
			acknowledgements.Clear();
			socket.SendTo(stream.ToArray(), client);
		}

		#region Datagram Receive Logic

		private void BeginReceiveFrom(Socket receiveSocket)
		{
			byte[] buffer = new byte[2048];
			EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
			try
			{
				receiveSocket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endPoint, new AsyncCallback(EndReceiveFrom), new object[] { receiveSocket, buffer });
			}
			catch (ObjectDisposedException)
			{
				// Dispose closed the socket
			}
		}

		private void EndReceiveFrom(IAsyncResult ar)
		{
			Socket receiveSocket = (Socket)((object[])ar.AsyncState)[0];
			byte[] buffer = (byte[])((object[])ar.AsyncState)[1];
			EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
			int bytesRead;
			try
			{
				bytesRead = receiveSocket.EndReceiveFrom(ar, ref endPoint);
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (SocketException)
			{
				// a closed socket ends the loop; an error on an open one only loses this datagram
				if (receiveSocket != socket)
					return;
				bytesRead = 0;
			}

			if (bytesRead > 0)
			{
				byte[] datagram = new byte[bytesRead];
				Array.Copy(buffer, 0, datagram, 0, bytesRead);
				IPEndPoint sender = (IPEndPoint)endPoint;
				context.Post(delegate { ProcessDatagram(receiveSocket, sender, datagram); }, null);
			}
			BeginReceiveFrom(receiveSocket);
		}

		private void ProcessDatagram(Socket receiveSocket, IPEndPoint sender, byte[] datagram)
		{
			// datagrams still queued from a socket that was closed are dropped
			if (receiveSocket != socket)
				return;

			if (datagram.Length == 1 && datagram[0] == 0xff)
			{
				if (honorBroadcast)
					SendAnnouncement(sender);
				return;
			}

			BinaryReader reader = new BinaryReader(new MemoryStream(datagram, false));
			try
			{
				int sequenceNumber = reader.ReadInt32();
				byte command = reader.ReadByte();

				if (command == 16)
				{
					ProcessConnect(sender);
				}
				else if (sender.Equals(client))
				{
					if (command == 48)
						ProcessMouseInput(reader.ReadByte(), reader.ReadBoolean(), reader.ReadInt32(), reader.ReadInt32());
					else if (command == 64)
						ProcessWhiteboard(sequenceNumber, reader);
					else if (command == 65)
						Whiteboard.Default.Clear();
				}
			}
			catch (EndOfStreamException)
			{
				// a short datagram is ignored
			}
		}

		/// <summary>
		/// Answers a probe with the host's name and its IPv4 addresses.
		/// </summary>
		private void SendAnnouncement(IPEndPoint sender)
		{
			string hostName = Dns.GetHostName();
			byte[] hostNameBytes = Encoding.UTF8.GetBytes(hostName);
			ArrayList addresses = new ArrayList();
			foreach (IPAddress address in Dns.GetHostAddresses(hostName))
			{
				if (address.AddressFamily == AddressFamily.InterNetwork)
					addresses.Add(address);
			}

			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write((byte)240);
			writer.Write((byte)hostNameBytes.Length);
			writer.Write(hostNameBytes);
			writer.Write((byte)addresses.Count);
			foreach (IPAddress address in addresses)
			{
				writer.Write((byte)4);
				writer.Write(address.GetAddressBytes());
			}
			socket.SendTo(stream.ToArray(), sender);
		}

		/// <summary>
		/// Asks the user about a new client; the client already connected needs no prompt, and a
		/// blocked or already prompted address is ignored.
		/// </summary>
		private void ProcessConnect(IPEndPoint sender)
		{
			if (!sender.Equals(client))
			{
				if (IsBlocked(sender.Address) || prompts.Contains(sender.Address))
					return;

				prompts.Add(sender.Address);
				AcceptForm acceptForm = new AcceptForm();
				acceptForm.IPAddress = sender.Address;
				DialogResult result = acceptForm.ShowDialog();
				acceptForm.Dispose();
				prompts.Remove(sender.Address);

				if (result == DialogResult.No)
					Block(sender.Address);
				if (result != DialogResult.Yes)
					return;
				client = sender;
			}
			acknowledgements.Clear();
		}

		private bool IsBlocked(IPAddress address)
		{
			BlockedClient blockedClient = FindBlockedClient(address);
			return blockedClient != null && DateTime.Now - blockedClient.LastBlock < BlockDelay;
		}

		private void Block(IPAddress address)
		{
			BlockedClient blockedClient = FindBlockedClient(address);
			if (blockedClient == null)
				blockedClients.Add(new BlockedClient(address, DateTime.Now));
			else
				blockedClient.LastBlock = DateTime.Now;
		}

		private BlockedClient FindBlockedClient(IPAddress address)
		{
			foreach (BlockedClient blockedClient in blockedClients)
			{
				if (blockedClient.Address.Equals(address))
					return blockedClient;
			}
			return null;
		}

		/// <summary>
		/// Moves the desktop pointer and presses or releases each button whose bit changed: bit 0
		/// left, bit 1 middle, bit 2 right. Absolute coordinates run 0..0xFFFF.
		/// </summary>
		private void ProcessMouseInput(byte buttonState, bool isAbsolute, int dx, int dy)
		{
			if (isWhiteboardWindowOpen)
			{
				isWhiteboardWindowOpen = false;
				if (CloseWhiteboardWindow != null)
					CloseWhiteboardWindow(this, EventArgs.Empty);
			}

			int flags = MOUSEEVENTF_MOVE;
			if (isAbsolute)
				flags |= MOUSEEVENTF_ABSOLUTE;
			flags |= ButtonFlags(buttonState, 0x01, MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP);
			flags |= ButtonFlags(buttonState, 0x02, MOUSEEVENTF_MIDDLEDOWN, MOUSEEVENTF_MIDDLEUP);
			flags |= ButtonFlags(buttonState, 0x04, MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP);
			mouseButtonState = buttonState;

			mouse_event(flags, dx, dy, 0, IntPtr.Zero);
		}

		private int ButtonFlags(byte buttonState, byte bit, int downFlag, int upFlag)
		{
			if ((buttonState & bit) == (mouseButtonState & bit))
				return 0;
			return (buttonState & bit) != 0 ? downFlag : upFlag;
		}

		private void ProcessWhiteboard(int sequenceNumber, BinaryReader reader)
		{
			PointF[] points = new PointF[reader.ReadInt32()];
			for (int i = 0; i < points.Length; i++)
				points[i] = new PointF(reader.ReadSingle(), reader.ReadSingle());

			if (!isWhiteboardWindowOpen)
			{
				isWhiteboardWindowOpen = true;
				if (OpenWhiteboardWindow != null)
					OpenWhiteboardWindow(this, EventArgs.Empty);
			}

			Whiteboard.Default.AddPoints(points);
			acknowledgements.Add(sequenceNumber);
		}

		#endregion
	}
}
