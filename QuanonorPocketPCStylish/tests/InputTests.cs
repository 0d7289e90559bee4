using System;
using System.Drawing;
using System.Windows.Forms;
using Quanonor.PocketPC.Stylish.Client;
using Xunit;

/// <summary>
/// The stylus, the keys and the icons, watched from a server socket that the client is
/// connected to.
/// </summary>
public class InputTests
{
	public static void AssertMouse(byte[] datagram, int buttons, bool absolute, int dx, int dy)
	{
		Assert.Equal(new object[] { 48, buttons, absolute, dx, dy }, new object[] { (int)datagram[4], (int)datagram[5], datagram[6] != 0, BitConverter.ToInt32(datagram, 7), BitConverter.ToInt32(datagram, 11) });
	}

	static Peer Connect()
	{
		Peer server = new Peer();
		Connector.Default.Connect(server.EndPoint);
		server.Receive();
		return server;
	}

	[Fact]
	public void TheStylusAndTheKeysSendMouseDatagrams()
	{
		using (Client client = new Client())
		using (Peer server = Connect())
		{
			// relative: a 20 pixel drag to the right, accelerated to 64 and turned to (-y, x);
			// a drag is no click
			client.Stroke(new Point(100, 100), new Point(120, 100));
			AssertMouse(server.Receive(), 0, false, 0, 64);

			// a tap clicks: one down, then one up from the timer
			client.Tap(100, 100);
			AssertMouse(server.Receive(), 1, false, 0, 0);
			AssertMouse(server.Receive(), 0, false, 0, 0);
			Assert.Null(server.Receive(500));

			// absolute: the down goes to its place on the screen, turned and flipped like the drag
			client.Tap(20, 200);
			client.Tap(60, 80);
			AssertMouse(server.Receive(), 0, true, (int)Math.Round((1.0f - 80f / client.Form.Height) * 0xFFFF), (int)Math.Round(60f / client.Form.Width * 0xFFFF));
			AssertMouse(server.Receive(), 1, false, 0, 0);
			AssertMouse(server.Receive(), 0, false, 0, 0);

			// Down, Enter and Up hold the left, middle and right buttons
			foreach (int button in new[] { 1, 2, 4 })
			{
				Keys key = button == 1 ? Keys.Down : button == 2 ? Keys.Enter : Keys.Up;
				client.Key("OnKeyDown", key);
				AssertMouse(server.Receive(), button, false, 0, 0);
				client.Key("OnKeyUp", key);
				AssertMouse(server.Receive(), 0, false, 0, 0);
			}
		}
	}

	[Fact]
	public void TheIconsSwitchModesHideAndClose()
	{
		using (Client client = new Client())
		using (Peer server = Connect())
		{
			// whiteboard, then mouse: each tells the server five times
			client.Tap(216, 176);
			for (int i = 0; i < 5; i++)
				Assert.Equal(new byte[] { 64, 0, 0, 0, 0 }, server.Receive().Skip(4));
			client.Tap(216, 216);
			for (int i = 0; i < 5; i++)
				AssertMouse(server.Receive(), 0, false, 0, 0);

			// absolute, then relative: a drag moves relatively again, and the icon taps click nothing
			client.Tap(20, 200);
			client.Tap(20, 270);
			client.Stroke(new Point(100, 100), new Point(120, 100));
			AssertMouse(server.Receive(), 0, false, 0, 64);

			// a tap on the left strip, then on the right one, hides the icons: the close icon's
			// place is a plain tap then; the same taps show them again
			client.Tap(4, 250);
			client.Tap(236, 250);
			Assert.False(client.Form.IsPopup);
			client.Tap(216, 296);
			AssertMouse(server.Receive(), 1, false, 0, 0);
			AssertMouse(server.Receive(), 0, false, 0, 0);
			client.Tap(4, 250);
			client.Tap(236, 250);
			Assert.True(client.Form.IsPopup);

			client.Tap(216, 296);
			Assert.True(client.Ended.WaitOne(5000));
		}
	}
}

static class Bytes
{
	public static byte[] Skip(this byte[] bytes, int count)
	{
		byte[] rest = new byte[bytes.Length - count];
		Array.Copy(bytes, count, rest, 0, rest.Length);
		return rest;
	}

	public static byte[] Concat(this byte[] bytes, byte[] more)
	{
		byte[] all = new byte[bytes.Length + more.Length];
		bytes.CopyTo(all, 0);
		more.CopyTo(all, bytes.Length);
		return all;
	}
}
