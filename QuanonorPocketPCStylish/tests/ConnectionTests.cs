using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Quanonor.PocketPC.Stylish.Client;
using Xunit;

public class ConnectionTests
{
	static readonly IPEndPoint ClientEndPoint = new IPEndPoint(IPAddress.Loopback, 61000);

	static byte[] Announcement(string name, params string[] addresses)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		writer.Write((byte)240);
		writer.Write((byte)name.Length);
		writer.Write(Encoding.UTF8.GetBytes(name));
		writer.Write((byte)addresses.Length);
		foreach (string address in addresses)
		{
			writer.Write((byte)4);
			writer.Write(IPAddress.Parse(address).GetAddressBytes());
		}
		return stream.ToArray();
	}

	static ConnectionsDialog OpenDialog(Client client, out ManualResetEvent closed)
	{
		closed = client.TapToOpen(216, 256);
		return Ui.Form<ConnectionsDialog>();
	}

	static string Computer(ConnectionsDialog dialog)
	{
		return (string)Ui.Do(dialog, () => Ui.Get<TextBox>(dialog, "computerTextBox").Text);
	}

	static void EnterComputer(ConnectionsDialog dialog, string text)
	{
		Ui.Do(dialog, () => Ui.Get<TextBox>(dialog, "computerTextBox").Text = text);
	}

	/// <summary>
	/// An address whose last octet is 128 or more is announced too: read as a signed int it
	/// would end the client's receive thread.
	/// </summary>
	[Fact]
	public void AnAnnouncementFillsTheNeighborsAndTheConnectionsList()
	{
		using (Client client = new Client())
		using (Peer server = new Peer())
		{
			// a cut-off announcement is dropped, and the client goes on listening
			server.Send(ClientEndPoint, 240, 4, 100);
			server.Send(ClientEndPoint, Announcement("desk", "10.0.0.200"));
			// the announcer's own address joins the announced one
			Ui.Wait(() => string.Join(" ", Array.ConvertAll(Array.FindAll(Connector.Default.GetNeighbors(), n => n.Name == "desk"), n => n.EndPoint.ToString())) == "127.0.0.1:61000 10.0.0.200:61000", "neighbors");

			ManualResetEvent closed;
			ConnectionsDialog dialog = OpenDialog(client, out closed);
			ListView list = Ui.Get<ListView>(dialog, "availableComputersListView");
			int row = (int)Ui.Do(dialog, () =>
			{
				foreach (ListViewItem item in list.Items)
					if (item.Text == "desk" && item.SubItems[1].Text == "10.0.0.200")
						return item.Index;
				return -1;
			});
			Assert.True(row >= 0);

			Ui.Do(dialog, () => list.Items[row].Selected = true);
			Assert.Equal("10.0.0.200", Computer(dialog));

			Ui.Click(dialog, "cancelButton");
			Ui.Returns(closed);
			// left to its finalizer, the dialog would end the program in an exception at exit
			Assert.True(dialog.IsDisposed);
			Assert.False(Connector.Default.IsActive);
		}
	}

	[Fact]
	public void ConnectingThroughTheDialogControlsThatHost()
	{
		using (Client client = new Client())
		{
			Bitmap before = Ui.Paint(client.Form);
			ManualResetEvent closed;
			ConnectionsDialog dialog = OpenDialog(client, out closed);
			EnterComputer(dialog, "localhost");
			Ui.Click(dialog, "connectButton");
			Ui.Returns(closed);

			Assert.Equal(ClientEndPoint, Connector.Default.RemoteEndPoint);
			// the status line now reads "Controlling 127.0.0.1" instead of "Not connected"
			Bitmap after = Ui.Paint(client.Form);
			Assert.True(Differs(before, after, new Rectangle(0, 0, 240, 20)));
		}
	}

	[Fact]
	public void ConnectSendsTheConnectDatagram()
	{
		using (Peer server = new Peer())
		{
			Connector.Default.Connect(server.EndPoint);
			Assert.Equal(new byte[] { 0, 0, 0, 0, 16, 0, 0, 0, 0 }, server.Receive());
			Connector.Default.Close();
		}
	}

	[Fact]
	public void AnUnknownComputerKeepsTheDialogOpen()
	{
		using (Client client = new Client())
		{
			ManualResetEvent closed;
			ConnectionsDialog dialog = OpenDialog(client, out closed);
			EnterComputer(dialog, "no-such-host.invalid");
			Ui.Click(dialog, "connectButton");

			// Mono raises Closing for Close() and again as the modal loop ends: each shows the error
			for (int shown = 0; shown < 2; shown++)
			{
				Form error = Ui.Wait(() => Ui.Find(f => f.Text == "Error" && f.Visible), "error message");
				Assert.Equal("Unable to resolve host \"no-such-host.invalid\"", Ui.Get<string>(error, "msgbox_text"));
				Ui.Click(error.Controls[0]);
				Ui.Wait(() => !error.Visible, "error closed");
			}
			Thread.Sleep(500);
			Assert.True(dialog.Visible);
			Assert.False(Connector.Default.IsActive);

			// Cancel closes it with the unknown name still in the box
			Ui.Click(dialog, "cancelButton");
			Ui.Returns(closed);
			Assert.False(Connector.Default.IsActive);
		}
	}

	public static bool Differs(Bitmap a, Bitmap b, Rectangle area)
	{
		for (int x = area.Left; x < area.Right; x++)
			for (int y = area.Top; y < area.Bottom; y++)
				if (a.GetPixel(x, y) != b.GetPixel(x, y))
					return true;
		return false;
	}
}
