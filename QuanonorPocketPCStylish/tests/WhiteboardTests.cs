using System;
using System.Drawing;
using System.IO;
using Quanonor.PocketPC.Stylish.Client;
using Xunit;

public class WhiteboardTests
{
	static readonly int Grey = Color.FromArgb(0x99, 0x99, 0x99).ToArgb();
	static readonly int Black = Color.Black.ToArgb();
	static readonly int White = Color.White.ToArgb();

	/// <summary>The sequence number of a whiteboard datagram, once its points are checked.</summary>
	static int AssertStroke(byte[] datagram, Client client, params Point[] points)
	{
		BinaryReader reader = new BinaryReader(new MemoryStream(datagram));
		int sequenceNumber = reader.ReadInt32();
		Assert.Equal(64, reader.ReadByte());
		// the stroke's points are normalised and turned; (-1, -1) breaks strokes and ends packets
		string expected = "", sent = "", last = "";
		foreach (Point point in points)
			expected += string.Format("({0:F3} {1:F3})", 1.0f - (float)point.Y / client.Form.Height, (float)point.X / client.Form.Width);
		for (int count = reader.ReadInt32(); count > 0; count--)
		{
			last = string.Format("({0:F3} {1:F3})", reader.ReadSingle(), reader.ReadSingle());
			if (last != "(-1.000 -1.000)")
				sent += last;
		}
		Assert.Equal(expected, sent);
		Assert.Equal("(-1.000 -1.000)", last);
		return sequenceNumber;
	}

	static void Acknowledge(Peer server, int sequenceNumber)
	{
		server.Send(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 61000), new byte[] { 241, 1, 0, 0, 0 }.Concat(BitConverter.GetBytes(sequenceNumber)));
	}

	static int Pixel(Client client, int x, int y)
	{
		return Ui.Paint(client.Form).GetPixel(x, y).ToArgb();
	}

	[Fact]
	public void StrokesArePendingGreyBlackOnceAcknowledgedAndGoneWhenSkipped()
	{
		using (Client client = new Client())
		using (Peer server = new Peer())
		{
			Connector.Default.Connect(server.EndPoint);
			server.Receive();
			client.Tap(216, 176);
			for (int i = 0; i < 5; i++)
				server.Receive();

			client.Stroke(new Point(50, 50), new Point(90, 50));
			int first = AssertStroke(server.Receive(), client, new Point(50, 50), new Point(90, 50));
			Assert.Equal(Grey, Pixel(client, 70, 50));
			Acknowledge(server, first);
			Ui.Wait(() => Pixel(client, 70, 50) == Black, "acknowledged stroke drawn black");

			// the acknowledgement of a later packet drops the one that it skipped
			client.Stroke(new Point(50, 100), new Point(90, 100));
			AssertStroke(server.Receive(), client, new Point(50, 100), new Point(90, 100));
			client.Stroke(new Point(50, 150), new Point(90, 150));
			int third = AssertStroke(server.Receive(), client, new Point(50, 150), new Point(90, 150));
			Assert.Equal(Grey, Pixel(client, 70, 100));
			// a repeated acknowledgement of the first packet acknowledges none of the later ones
			Acknowledge(server, first);
			Acknowledge(server, third);
			Ui.Wait(() => Pixel(client, 70, 150) == Black, "acknowledged stroke drawn black");
			Assert.Equal(White, Pixel(client, 70, 100));

			// a second tap on the whiteboard icon clears the board here and on the server
			client.Tap(216, 176);
			for (int i = 0; i < 5; i++)
				Assert.Equal(new byte[] { 65 }, server.Receive().Skip(4));
			Assert.Equal(White, Pixel(client, 70, 50));
		}
	}
}
