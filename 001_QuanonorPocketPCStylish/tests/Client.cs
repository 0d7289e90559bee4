using System;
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
	public readonly Thread Thread;
	public MainForm Form;

	public Client(bool firstStart = false)
	{
		Settings.Default.BroadcastAddress = IPAddress.Loopback;
		Settings.Default.ShowDisclaimer = firstStart;
		Settings.Default.ShowWelcomeScreen = firstStart;
		Connector.Default.Close();
		Thread = Ui.Start(() => EntryPoint.Main(new string[0]));
		if (!firstStart)
			Form = Ui.Form<MainForm>();
	}

	/// <summary>Raises a stylus event on the form: OnMouseDown, OnMouseMove or OnMouseUp.</summary>
	public void Stylus(string onEvent, int x, int y)
	{
		Ui.Do(Form, () => Ui.Call(Form, onEvent, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)));
	}

	public void Tap(int x, int y)
	{
		Stylus("OnMouseDown", x, y);
		Stylus("OnMouseUp", x, y);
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
			Ui.Close(Thread, Form);
	}
}
