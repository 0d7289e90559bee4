using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Quanonor.PocketPC.Stylish;
using Quanonor.PocketPC.Stylish.Client;
using Xunit;

/// <summary>
/// The client, started through EntryPoint.Main with its probes pointed at this machine.
/// </summary>
class Client : IDisposable
{
	public readonly ManualResetEvent Ended;
	public MainForm Form;

	public Client(bool firstStart = false)
	{
		Settings.Default.BroadcastAddress = IPAddress.Loopback;
		Settings.Default.ShowDisclaimer = firstStart;
		Settings.Default.ShowWelcomeScreen = firstStart;
		Connector.Default.Close();
		Ended = Ui.Start(() => EntryPoint.Main(new string[0]), false);
		if (!firstStart)
			Form = Ui.Form<MainForm>();
	}

	public void Tap(int x, int y)
	{
		Stroke(new Point(x, y));
	}

	/// <summary>Down on the first point, moves to the others, up on the last, in one go.</summary>
	public void Stroke(params Point[] points)
	{
		Ui.Do(Form, () =>
		{
			Ui.Call(Form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, points[0].X, points[0].Y, 0));
			for (int i = 1; i < points.Length; i++)
				Ui.Call(Form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, points[i].X, points[i].Y, 0));
			Point last = points[points.Length - 1];
			Ui.Call(Form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, last.X, last.Y, 0));
		});
	}

	/// <summary>Raises OnKeyDown or OnKeyUp on the form.</summary>
	public void Key(string onEvent, Keys key)
	{
		Ui.Do(Form, () => Ui.Call(Form, onEvent, new KeyEventArgs(key)));
	}

	/// <summary>
	/// Taps an icon whose action opens a modal dialog; the handle is set once the action has
	/// returned.
	/// </summary>
	public ManualResetEvent TapToOpen(int x, int y)
	{
		ManualResetEvent done = new ManualResetEvent(false);
		MouseEventHandler returned = null;
		returned = (sender, e) =>
		{
			Form.MouseDown -= returned;
			done.Set();
		};
		Ui.Do(Form, () => Form.MouseDown += returned);
		Ui.Pointer(Form, x, y, true);
		return done;
	}

	public void Dispose()
	{
		Connector.Default.Close();
		if (Form != null)
			Ui.Close(Ended, Form);
	}
}
