/*
 * Runs the UDP link to the desktop side. One shared instance binds port 61000 with broadcast
 * enabled and keeps one asynchronous receive outstanding, re-arming it after each datagram is
 * processed. Incoming type 240 announcements rebuild the neighbor list. Type 241 datagrams settle
 * packets queued by SendPacket and raise PacketAcknowledgement for each one. Connect records the
 * remote endpoint, and after that the send methods write a little-endian header of an int sequence
 * number and a command byte. A send failure closes the socket, and the UdpSocket getter recreates
 * it, rebinds and restarts receiving on next use.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;

namespace Quanonor.PocketPC.Stylish.Client
{
	/// <summary>
	/// Communication endpoint of Stylish Desktop
	/// </summary>
	public class Connector : IDisposable
	{
		public static readonly Connector Default = new Connector();

		public class Neighbor : IComparable
		{
			private string name;
			private IPEndPoint endPoint;
			private DateTime lastSeen;

			public Neighbor(string name, IPEndPoint endPoint, DateTime lastSeen)
			{
				this.name = name;
				this.endPoint = endPoint;
				this.lastSeen = lastSeen;
			}

			public string Name
			{
				get
				{
					return this.name;
				}
			}

			public IPEndPoint EndPoint
			{
				get
				{
					return this.endPoint;
				}
			}

			public DateTime LastSeen
			{
				get
				{
					return this.lastSeen;
				}
			}

			public int CompareTo(object obj)
			{
				if (!(obj is Neighbor))
				{
					// Comparing with anything that is not a Neighbor, null included, throws
					// instead of returning an order.
					throw new InvalidOperationException();
				}
				// Neighbors order by name, then by the numeric IPv4 address value; GetNeighbors
				// relies on this when sorting.
				int compareTo = this.name.CompareTo(((Neighbor) obj).Name);
				if (compareTo != 0) 
				{ return compareTo; }
				return this.EndPoint.Address.Address.CompareTo(((Neighbor) obj).EndPoint.Address.Address);
			}
		}

		private Socket udpSocket;
		private IPEndPoint remoteEndPoint;
		/// <summary>
		/// One counter serves every send method, so the packets queued for acknowledgement can have
		/// gaps where mouse or clear commands took numbers.
		/// </summary>
		private int sequenceNumber;
		/// <summary>
		/// Guarded by its SyncRoot, because the receive callback rewrites the list while
		/// GetNeighbors reads it.
		/// </summary>
		private ArrayList neighbors;
		
		// queue of packets waiting for acknowledgement
		private ArrayList pendingAckPackets = new ArrayList();

		/// <summary>
		/// State of mouse buttons
		/// </summary>
		private byte currentMouseButtonState = 0;

		private Connector()
		{
			this.udpSocket = null;
			this.remoteEndPoint = null;
			this.sequenceNumber = 0;
			this.neighbors = new ArrayList();

			this.InitializeUdpSocket();
		}

		/// <summary>
		/// Initialize UDP socket
		/// </summary>
		private void InitializeUdpSocket()
		{
			this.udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// Broadcast must be enabled before Broadcast sends to the broadcast address.
			this.udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
			this.udpSocket.Bind(new IPEndPoint(IPAddress.Any, 61000));
			this.BeginReceiveFrom();
		}

		/// <summary>
		/// Destroy UDP socket
		/// </summary>
		private void DestroySocket()
		{
			if (this.udpSocket != null)
			{
				this.udpSocket.Close();
				// Nulling the field lets the UdpSocket getter rebuild the socket on next use.
				this.udpSocket = null;
			}
		}

		#region PacketAcknowledgement event

		/// <summary>
		/// PacketAcknowledgement event handler
		/// </summary>
        public event PacketAcknowledgementEventHandler PacketAcknowledgement;

        /// <summary>
        /// OnPacketAcknowledgement
        /// </summary>
		protected virtual void OnPacketAcknowledgement(PacketAcknowledgementEventArgs args)
		{
			if (this.PacketAcknowledgement != null)
			{ this.PacketAcknowledgement(this, args); }
		}
		#endregion

		public Socket UdpSocket
		{
			get
			{
				if (this.udpSocket == null)
				{
					this.InitializeUdpSocket();
				}
				return this.udpSocket;
			}
		}

		public IPEndPoint RemoteEndPoint
		{
			get
			{
				return this.remoteEndPoint;
			}
		}

		public bool IsActive
		{
			get
			{
				return this.remoteEndPoint != null;
			}
		}

		public void Broadcast()
		{
			try
			{
				// The probe is a single byte 0xff. If it comes back to this socket,
				// ProcessDatagram ignores it, since it acts only on types 240 and 241.
				this.UdpSocket.SendTo(new byte[] { 0xff },
					new IPEndPoint(Settings.Default.BroadcastAddress, 61000));
			}
			catch
			{
				this.DestroySocket();
			}
		}

		public void Connect(IPEndPoint remoteEndPoint)
		{
			this.remoteEndPoint = remoteEndPoint;
			// The counter restarts here, so the connect message carries 0 and the next packet sent
			// also takes 0 from GetSequenceNumber.
			this.sequenceNumber = 0;

			// create connection datagram
			byte[] datagram;
			MemoryStream ms = null;
			BinaryWriter bw = null;
			try
			{
				// The connect datagram is 9 bytes: int 0, command byte 16, then the int sequence
				// number. Its leading field differs from the header that SendPacket writes.
				ms = new MemoryStream();
				bw = new BinaryWriter(ms);
				bw.Write(0); // unused ACK sequence number
				bw.Write((byte) 16); // connect message
				bw.Write(this.sequenceNumber);
				datagram = ms.ToArray();
			}
			finally
			{
				if (bw != null)
				{ bw.Close(); }
				if (ms != null)
				{ ms.Close(); }
			}

			// send datagram
			try
			{
				this.UdpSocket.SendTo(datagram, 0, datagram.Length, SocketFlags.None, this.remoteEndPoint);
			}
			catch
			{
				// the connect datagram never left, so there is no connection
				this.remoteEndPoint = null;
				this.DestroySocket();
			}
		}

		public void Close()
		{
			// Only the endpoint is dropped. The socket stays open, so discovery continues, while
			// IsActive turns false and every send becomes a no-op.
			this.remoteEndPoint = null;
		}

		#region IDisposable impl

		public void Dispose()
		{
			this.Dispose(true);
		}

		protected void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.DestroySocket();
			}
		}

		~Connector()
		{
			this.Dispose(false);
		}
		#endregion

		private int GetSequenceNumber()
		{
			// Post-increment returns the current value and then advances, so after Connect the
			// calls yield 0, 1, 2 and so on.
			return this.sequenceNumber++;
		}

		#region Datagram Receive Logic
		private void BeginReceiveFrom()
		{
			// Each receive gets a fresh buffer, which travels with the endpoint in the async state
			// object.
			byte[] buffer = new byte[2048];
			EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
			try
			{
				this.UdpSocket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endPoint, new AsyncCallback(this.EndReceiveFrom), new object[] { buffer, endPoint });
			}
			catch (ObjectDisposedException)
			{
				// A closed socket ends this receive loop. Rebuilding the socket through UdpSocket
				// starts a new loop.
				this.DestroySocket();
			}
		}

		private void EndReceiveFrom(IAsyncResult ar)
		{
			byte[] buffer = (byte[]) ((object[]) ar.AsyncState)[0];
			EndPoint endPoint = (EndPoint) ((object[]) ar.AsyncState)[1];
			int bytesRead = -1;
			try
			{
				// EndReceiveFrom fills endPoint with the sender, which ProcessBroadcast uses as
				// the announcer's address.
				bytesRead = this.UdpSocket.EndReceiveFrom(ar, ref endPoint);
			}
			catch (ObjectDisposedException)
			{
				this.DestroySocket();
				return;
			}
			catch (SocketException)
			{
				// an error on the open socket loses this datagram only
				this.BeginReceiveFrom();
				return;
			}
			// Copying trims the buffer to the bytes received, so the length checks in
			// ProcessDatagram see the real size.
			byte[] datagram = new byte[bytesRead];
			Array.Copy(buffer, 0, datagram, 0, bytesRead);
			try
			{
				this.ProcessDatagram((IPEndPoint) endPoint, datagram);
			}
			catch
			{
				// a malformed datagram is dropped, and reception goes on
			}
			this.BeginReceiveFrom();
		}

		private void ProcessBroadcast(IPEndPoint ep, BinaryReader reader)
		{
			// read server name
			byte[] serverNameBytes = reader.ReadBytes(reader.ReadByte());
			// The name length is a single byte, so a name is at most 255 UTF-8 bytes.
			string serverName = Encoding.UTF8.GetString(serverNameBytes, 0, serverNameBytes.Length);

			// read IP collection
			ArrayList ipAddresses = new ArrayList();
			byte ipCount = reader.ReadByte();
			for (int i = 0; i < ipCount; i++)
			{
				byte ipAddressLength = reader.ReadByte();
				// Entries of any length other than 4 are skipped by reading past their bytes.
				if (ipAddressLength != 4)
				{
					reader.ReadBytes(ipAddressLength);
				}
				else
				{
					// For four bytes sent in network order, ReadUInt32 reads them little-endian
					// and gives the same value as IPAddress.Address, so the result compares
					// directly with ep.Address.Address.
					ipAddresses.Add((long) reader.ReadUInt32());
				}
			}
			bool found = false;
			foreach (long ipAddress in ipAddresses)
			{
				if (ipAddress == ep.Address.Address)
				{
					found = true;
				}
			}
			// The sender's own address is appended once when the announcement omits it.
			if (!found)
			{
				// add announcer address to the collection
				ipAddresses.Add(ep.Address.Address);
			}

			// update neighbor list
			lock (this.neighbors.SyncRoot)
			{
				if (ipAddresses.Count > 0)
				{
					long[] newIpAddresses = (long[]) ipAddresses.ToArray(typeof(long));
					Array.Sort(newIpAddresses);
					// Example: an announcement named PC listing two addresses replaces every
					// existing PC entry with two fresh ones on port 61000, stamped now. Entries
					// with other names are untouched. Matches are collected first and removed
					// afterwards, because removing from an ArrayList while enumerating it throws.
					Queue oldNeighbors = new Queue();
					foreach (Neighbor neighbor in this.neighbors)
					{
						if (neighbor.Name.Equals(serverName))
						{
							oldNeighbors.Enqueue(neighbor);
						}
					}
					while (oldNeighbors.Count > 0)
					{
						this.neighbors.Remove(oldNeighbors.Dequeue());
					}
					foreach (long newAddress in newIpAddresses)
					{
						this.neighbors.Add(new Neighbor(serverName, new IPEndPoint(new IPAddress(newAddress), 61000), DateTime.Now));
					}
				}
			}
		}

		private void ProcessDatagram(IPEndPoint ep, byte[] datagram)
		{
			// An empty datagram has no type byte and is ignored.
			if (datagram.Length < 1)
			{
				return;
			}

			MemoryStream ms = null;
			BinaryReader br = null;
			try
			{
				ms = new MemoryStream(datagram, false);
				br = new BinaryReader(ms);

				// process datagram by message type
				byte messageType = br.ReadByte();
				if (messageType == 240) // broadcast message
				{
					this.ProcessBroadcast(ep, br);
				}
				else if (messageType == 241) // acknowledge message
				{
					int count = br.ReadInt32();
					// The count must fit in the bytes left. In a 13-byte datagram, 8 bytes follow
					// the type and count, so at most 2 numbers are allowed. A larger or negative
					// count drops the datagram before anything is allocated.
					if (count < 0 || count > (datagram.Length - ms.Position) / 4)
					{
						return;
					}
					int[] ackNum = new int[count];
					for (int i = 0; i < ackNum.Length; i++)
					{
						ackNum[i] = br.ReadInt32();
					}
					// Ascending order lets ProcessAcknowledgement settle the pending queue from
					// its front in a single pass.
					Array.Sort(ackNum);
					// SendPacket adds to the pending packets from the UI thread meanwhile
					lock (this.pendingAckPackets.SyncRoot)
					{
						foreach (int ackSeqNum in ackNum)
						{
							this.ProcessAcknowledgement(ackSeqNum);
						}
					}
				}
			}
			finally
			{
				if (br != null)
				{ br.Close(); }
				if (ms != null)
				{ ms.Close(); }
			}
		}

		/// <summary>
		/// SendPacket appends packets as it numbers them. Walking from the front, each packet older
		/// than the acknowledged number is marked Unacknowledged and removed. The matching packet
		/// is marked Acknowledged and removed, and the walk stops there or at the first newer
		/// packet. Example: pending 3, 4, 7 and ack 5 mark 3 and 4 Unacknowledged and leave 7
		/// queued. The event fires on the receive thread while the pending lock is held.
		/// </summary>
		private void ProcessAcknowledgement(int sequenceNumber)
		{
			bool found = false;
			while (this.pendingAckPackets.Count > 0 && !found)
			{
				Packet packet = (Packet) this.pendingAckPackets[0];
				// an acknowledgement older than every pending packet acknowledges none of them
				if (packet.SequenceNumber > sequenceNumber)
				{
					break;
				}
				if (packet.SequenceNumber < sequenceNumber)
				{
					packet.Acknowledgement = Acknowledgement.Unacknowledged;
				}
				else
				{
					packet.Acknowledgement = Acknowledgement.Acknowledged;
					found = true;
				}
				this.OnPacketAcknowledgement(new PacketAcknowledgementEventArgs(packet));
				this.pendingAckPackets.Remove(packet);
			}
		}

		#endregion

		#region Packet Send Logic
		public void SendPacket(Packet packet)
		{
			if (this.IsActive)
			{
				// take care packet acknowledgement status
				packet.Acknowledgement = Acknowledgement.Pending;
				packet.SequenceNumber = GetSequenceNumber();
				lock (this.pendingAckPackets.SyncRoot)
				{
					this.pendingAckPackets.Add(packet);
				}

				// write header and packet data to stream
				byte[] datagram;
				MemoryStream ms = null;
				BinaryWriter bw = null;
				try
				{
					ms = new MemoryStream();
					bw = new BinaryWriter(ms);
					// The header is the int sequence number then Command, followed by the packet's
					// own body from WriteTo.
					bw.Write(packet.SequenceNumber);
					bw.Write(packet.Command);
					packet.WriteTo(bw);

					datagram = ms.ToArray();
				}
				finally
				{
					if (bw != null)
					{ bw.Close(); }
					if (ms != null)
					{ ms.Close(); }
				}

				// send datagram
				try
				{
					this.UdpSocket.SendTo(datagram, 0, datagram.Length, SocketFlags.None, this.remoteEndPoint);
				}
				catch
				{
					this.DestroySocket();
				}
			}
		}

		public Connector.Neighbor[] GetNeighbors()
		{
			Neighbor[] result;
			lock (this.neighbors.SyncRoot)
			{
				// The array is copied under the lock and sorted outside it, so callers get a
				// snapshot ordered by Neighbor.CompareTo.
				result = new Neighbor[this.neighbors.Count];
				this.neighbors.CopyTo(result);
			}
			Array.Sort(result);
			return result;
		}

		public void SendClearWhiteboard()
		{
			if (this.IsActive)
			{
				// write header to stream
				byte[] datagram;
				MemoryStream ms = null;
				BinaryWriter bw = null;
				try
				{
					ms = new MemoryStream();
					bw = new BinaryWriter(ms);
					// This datagram is 5 bytes and, unlike SendPacket, is not tracked for
					// acknowledgement.
					bw.Write(this.GetSequenceNumber());
					bw.Write((byte) 65); // clear whiteboard command
					datagram = ms.ToArray();
				}
				finally
				{
					if (bw != null)
					{ bw.Close(); }
					if (ms != null)
					{ ms.Close(); }
				}

				// send datagram
				try
				{
					this.UdpSocket.SendTo(datagram, 0, datagram.Length, SocketFlags.None, this.remoteEndPoint);
				}
				catch
				{
					this.DestroySocket();
				}
			}
		}
		#endregion

		#region Mouse Input Logic
		public void SendMouseInput(bool isAbsolute, int dx, int dy)
		{
			if (this.IsActive)
			{
				// write header and mouse data to stream
				byte[] datagram;
				MemoryStream ms = null;
				BinaryWriter bw = null;
				try
				{
					ms = new MemoryStream();
					bw = new BinaryWriter(ms);
					// The mouse datagram is 15 bytes: int sequence, byte 48, the button-state
					// byte, the bool absolute flag, then dx and dy as ints. It is not tracked for
					// acknowledgement.
					bw.Write(this.GetSequenceNumber());
					bw.Write((byte) 48); // mouse input command
					bw.Write(this.currentMouseButtonState);
					bw.Write(isAbsolute);
					bw.Write(dx);
					bw.Write(dy);
					datagram = ms.ToArray();
				}
				finally
				{
					if (bw != null)
					{ bw.Close(); }
					if (ms != null)
					{ ms.Close(); }
				}

				// send datagram
				try
				{
					this.UdpSocket.SendTo(datagram, 0, datagram.Length, SocketFlags.None, this.remoteEndPoint);
				}
				catch
				{
					this.DestroySocket();
				}
			}
		}

		private void SendMouseButton(byte mouseButton, bool down)
		{
			// Buttons 1, 2 and 3 map to left, middle and right. Any other value leaves the state
			// unchanged but still sends it.
			switch (mouseButton)
			{
				case 1:
					this.IsLeftMouseButtonDown = down;
					break;
				case 2:
					this.IsMiddleMouseButtonDown = down;
					break;
				case 3:
					this.IsRightMouseButtonDown = down;
					break;
			}
			// A zero relative move carries only the updated button state.
			this.SendMouseInput(false, 0, 0);
		}

		public void SendMouseDown(byte mouseButton)
		{
			this.SendMouseButton(mouseButton, true);
		}

		public void SendMouseUp(byte mouseButton)
		{
			this.SendMouseButton(mouseButton, false);
		}

		private bool IsLeftMouseButtonDown
		{
			get
			{
				return (this.currentMouseButtonState & 0x01) != 0;
			}
			set
			{
				// Setting the bit first turns the subtraction into a clear. For example, state
				// 0x05 with left set false becomes 0x05 after the OR, then 0x04.
				this.currentMouseButtonState |= 0x01;
				if (!value)
				{ this.currentMouseButtonState -= 0x01; }
			}
		}

		private bool IsMiddleMouseButtonDown
		{
			get
			{
				return (this.currentMouseButtonState & 0x02) != 0;
			}
			set
			{
				this.currentMouseButtonState |= 0x02;
				if (!value)
				{ this.currentMouseButtonState -= 0x02; }
			}
		}

		private bool IsRightMouseButtonDown
		{
			get
			{
				return (this.currentMouseButtonState & 0x04) != 0;
			}
			set
			{
				this.currentMouseButtonState |= 0x04;
				if (!value)
				{ this.currentMouseButtonState -= 0x04; }
			}
		}
		#endregion
	}
}
