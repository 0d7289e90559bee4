/*
 * Each test starts a Server, which resets the Receiver and Whiteboard singletons and runs Main on
 * the shared UI thread, together with one or more Peer sockets. It then sends datagrams, either
 * written byte by byte or built by the two helpers, and checks the replies, the forms, the pointer
 * and the whiteboard's strokes. Every test that sends whiteboard or mouse data first accepts its
 * client through Server.Connect. All of them rely on the using blocks to dispose the Server, so
 * that Main returns before the next test starts.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Quanonor.PocketPC.Stylish.Server;
using Xunit;

public class ServerTests
{
	/// <summary>
	/// BinaryWriter writes little-endian, so Whiteboard(7) gives nine bytes: 7,0,0,0 for the
	/// sequence number, 64 for the type, then 0,0,0,0 for a pair count of zero. Each coordinate
	/// adds four more bytes.
	/// </summary>
	static byte[] Whiteboard(int sequenceNumber, params float[] coordinates)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		writer.Write(sequenceNumber);
		writer.Write((byte)64);
		writer.Write(coordinates.Length / 2);
		foreach (float coordinate in coordinates)
			writer.Write(coordinate);
		return stream.ToArray();
	}

	/// <summary>
	/// Builds a 14-byte datagram: a zero sequence number, type 48, the button byte, one byte for
	/// the absolute flag, then dx and dy as four-byte ints.
	/// </summary>
	static byte[] Mouse(int buttons, bool absolute, int dx, int dy)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		writer.Write(0);
		writer.Write((byte)48);
		writer.Write((byte)buttons);
		writer.Write(absolute);
		writer.Write(dx);
		writer.Write(dy);
		return stream.ToArray();
	}

	[Fact]
	public void TheServerStartsInTheTrayAndItsMenuWorks()
	{
		using (Server server = new Server())
		using (Peer client = new Peer())
		{
			Ui.Wait(() => !server.Form.Visible, "window hidden");
			Assert.True(Ui.Get<NotifyIcon>(server.Form, "notifyIcon").Visible);

			// The probe byte 0xff gets a reply only while the server is active. The first click on
			// activeMenuItem silences it for the 500 ms wait, and the second click restores it.
			client.Send(Server.EndPoint, 0xff);
			Assert.NotNull(client.Receive());
			server.Menu("activeMenuItem");
			client.Send(Server.EndPoint, 0xff);
			Assert.Null(client.Receive(500));
			server.Menu("activeMenuItem");
			client.Send(Server.EndPoint, 0xff);
			Assert.NotNull(client.Receive());

			server.ViewBlockedClients(blockedClientsForm => { });

			// The flag is set by the icon's Disposed event, so it shows that exiting disposed the
			// icon before Main returned.
			bool iconDisposed = false;
			Ui.Get<NotifyIcon>(server.Form, "notifyIcon").Disposed += (sender, e) => iconDisposed = true;
			server.Menu("exitMenuItem");
			Assert.True(server.Ended.WaitOne(5000));
			// left to its finalizer, the icon would be removed after the X connection has closed
			Assert.True(iconDisposed);
		}
	}

	[Fact]
	public void AProbeIsAnsweredWithTheHostsNameAndAddressesUnlessHidden()
	{
		using (Server server = new Server())
		using (Peer client = new Peer())
		{
			MemoryStream expected = new MemoryStream();
			// The expected reply is 240, the name's length as one byte, the UTF-8 host name, and
			// the IPv4 address count. Each address then follows as a length of 4 and its four
			// bytes.
			byte[] name = Encoding.UTF8.GetBytes(Dns.GetHostName());
			expected.WriteByte(240);
			expected.WriteByte((byte)name.Length);
			expected.Write(name, 0, name.Length);
			IPAddress[] addresses = Array.FindAll(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
			expected.WriteByte((byte)addresses.Length);
			foreach (IPAddress address in addresses)
			{
				expected.WriteByte(4);
				expected.Write(address.GetAddressBytes(), 0, 4);
			}

			client.Send(Server.EndPoint, 0xff);
			Assert.Equal(expected.ToArray(), client.Receive());

			server.Menu("hideServerMenuItem");
			client.Send(Server.EndPoint, 0xff);
			Assert.Null(client.Receive(500));
			server.Menu("hideServerMenuItem");
		}
	}

	[Fact]
	public void AConnectIsAcceptedOrBlocked()
	{
		// BlockDelay is static and outlives this test, so it is saved here and put back after the
		// last Connect.
		TimeSpan blockDelay = Receiver.BlockDelay;
		using (Server server = new Server())
		using (Peer client = new Peer())
		using (Peer stranger = new Peer(IPAddress.Parse("127.0.0.2")))
		{
			server.Connect(client, "acceptButton");
			client.Send(Server.EndPoint, Whiteboard(7));
			// The acknowledgement is 241, an int 1, and then the echoed sequence number 7,
			// little-endian.
			Assert.Equal(new byte[] { 241, 1, 0, 0, 0, 7, 0, 0, 0 }, client.Receive());

			// a blocked address is listed with the time left and asks no more until that passes
			server.Connect(stranger, "blockButton");
			server.ViewBlockedClients(blockedClientsForm =>
			{
				ListView list = Ui.Get<ListView>(blockedClientsForm, "rejectedClientsListView");
				ListViewItem item = Ui.Wait(() => (ListViewItem)Ui.Do(list, () => list.Items.Count > 0 ? list.Items[0] : null), "blocked client listed");
				Assert.Equal("127.0.0.2", item.Text);
				// Either 299 or 300 is accepted, because a second may pass between blocking the
				// address and listing it.
				Assert.Matches("^(299|300) seconds$", item.SubItems[1].Text);
			});

			stranger.Send(Server.EndPoint, 0, 0, 0, 0, 16, 0, 0, 0, 0);
			// A prompt that should not appear cannot be waited for, so the test sleeps and then
			// checks that no AcceptForm is visible.
			System.Threading.Thread.Sleep(500);
			Assert.Null(Ui.Find(form => form is AcceptForm && form.Visible));
			// With the delay cut to 500 ms, the test expects the stranger to be prompted again.
			Receiver.BlockDelay = TimeSpan.FromMilliseconds(500);
			server.Connect(stranger, "acceptButton");
			Receiver.BlockDelay = blockDelay;
		}
	}

	[Fact]
	public void MouseDatagramsMoveAndClickThePointer()
	{
		using (Server server = new Server())
		using (Peer client = new Peer())
		{
			server.Connect(client, "acceptButton");
			// The target form is made on the server's UI thread, so its message loop delivers the
			// button events raised by the server.
			Form target = null;
			ArrayList clicks = new ArrayList();
			Ui.Do(server.Form, () =>
			{
				target = new Form();
				target.StartPosition = FormStartPosition.Manual;
				target.Bounds = new Rectangle(100, 100, 200, 200);
				target.MouseDown += (sender, e) => clicks.Add("down " + e.Button);
				target.MouseUp += (sender, e) => clicks.Add("up " + e.Button);
				target.Show();
			});
			Rectangle screen = Screen.PrimaryScreen.Bounds;

			// Absolute positions are scaled to 0x10000 across the screen. On a 1920-pixel-wide
			// screen, 200 becomes 200*65536/1920 = 6826, which the server should map back to pixel
			// 200.
			client.Send(Server.EndPoint, Mouse(0, true, 200 * 0x10000 / screen.Width, 200 * 0x10000 / screen.Height));
			Ui.Wait(() => Cursor.Position == new Point(200, 200), "pointer moved to 200, 200");
			client.Send(Server.EndPoint, Mouse(0, false, 10, -20));
			Ui.Wait(() => Cursor.Position == new Point(210, 180), "pointer moved by 10, -20");

			// Button byte 1 presses the left button and 4 the right, and 0 releases them. At
			// (210,180) the pointer lies inside the target's bounds of 100..300, so all four
			// events reach it in order.
			client.Send(Server.EndPoint, Mouse(1, false, 0, 0));
			client.Send(Server.EndPoint, Mouse(0, false, 0, 0));
			client.Send(Server.EndPoint, Mouse(4, false, 0, 0));
			client.Send(Server.EndPoint, Mouse(0, false, 0, 0));
			Ui.Wait(() => clicks.Count == 4, "four button events");
			Assert.Equal(new[] { "down Left", "up Left", "down Right", "up Right" }, clicks.ToArray());
			Ui.Do(target, target.Close);
		}
	}

	[Fact]
	public void WhiteboardDatagramsOpenDrawAndClearTheWindow()
	{
		using (Server server = new Server())
		using (Peer client = new Peer())
		{
			server.Connect(client, "acceptButton");
			// The two points make a horizontal stroke across the middle, and (-1,-1) ends it. That
			// is why the centre pixel is expected to be dark.
			client.Send(Server.EndPoint, Whiteboard(1, 0.1f, 0.5f, 0.9f, 0.5f, -1, -1));
			// acknowledged once the Receiver has opened the window and added the points
			Assert.Equal(new byte[] { 241, 1, 0, 0, 0, 1, 0, 0, 0 }, client.Receive());
			Assert.True(server.Form.Visible);
			Assert.Equal(new[] { new PointF(0.1f, 0.5f), new PointF(0.9f, 0.5f), new PointF(-1, -1) }, Quanonor.PocketPC.Stylish.Server.Whiteboard.Default.GetStrokes());
			Bitmap drawn = Ui.Paint(server.Form);
			Assert.True(drawn.GetPixel(server.Form.Width / 2, server.Form.Height / 2).GetBrightness() < 0.5f);

			// Type 65 clears the whiteboard. The mouse datagram that follows is expected to close
			// the whiteboard window.
			client.Send(Server.EndPoint, 0, 0, 0, 0, 65);
			Ui.Wait(() => Quanonor.PocketPC.Stylish.Server.Whiteboard.Default.GetStrokes().Length == 0, "whiteboard cleared");
			client.Send(Server.EndPoint, Mouse(0, false, 0, 0));
			Ui.Wait(() => !server.Form.Visible, "whiteboard window closed");

			// the close button shows its normal, hover and pushed images and ends the server; the X
			// pointer is put off the window first, so that no real move resets the button's image
			Ui.Pointer(server.Form, -1, -1, false);
			client.Send(Server.EndPoint, Whiteboard(2));
			// acknowledged once the Receiver has shown and restored the window
			Assert.Equal(new byte[] { 241, 1, 0, 0, 0, 2, 0, 0, 0 }, client.Receive());
			Assert.True(server.Form.Visible);
			Point button = new Point(server.Form.Width - 16 - 32, 30);
			int[] colours = new int[3];
			// The handlers are called directly rather than through a real pointer. Three distinct
			// pixel colours prove that the normal, hover and pushed images differ.
			colours[0] = Ui.Paint(server.Form).GetPixel(button.X, button.Y).ToArgb();
			Ui.Do(server.Form, () => Ui.Call(server.Form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, button.X, button.Y, 0)));
			colours[1] = Ui.Paint(server.Form).GetPixel(button.X, button.Y).ToArgb();
			Ui.Do(server.Form, () => Ui.Call(server.Form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, button.X, button.Y, 0)));
			colours[2] = Ui.Paint(server.Form).GetPixel(button.X, button.Y).ToArgb();
			Assert.Equal(3, new System.Collections.Generic.HashSet<int>(colours).Count);
			Ui.Do(server.Form, () => Ui.Call(server.Form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, button.X, button.Y, 0)));
			// Releasing the button over it ends Main, which signals Ended.
			Assert.True(server.Ended.WaitOne(5000));
		}
	}
}
