using System;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Quanonor.PocketPC.Stylish.Server;
using Xunit;

/// <summary>
/// The server, started through EntryPoint.Main, and a client socket that talks to it.
/// </summary>
class Server : IDisposable
{
	public static readonly IPEndPoint EndPoint = new IPEndPoint(IPAddress.Loopback, 61000);

	public readonly ManualResetEvent Ended;
	public readonly MainForm Form;

	public Server()
	{
		Fresh(Receiver.Default);
		Fresh(Whiteboard.Default);
		Ended = Ui.Start(() => EntryPoint.Main(new string[0]), true);
		Form = (MainForm)Ui.Wait(() => Ui.Find(form => form is MainForm && form.IsHandleCreated), "server started");
	}

	/// <summary>
	/// Gives a singleton the state of a new process, so that no earlier test's forms stay
	/// subscribed to its events.
	/// </summary>
	static void Fresh(object singleton)
	{
		object fresh = Activator.CreateInstance(singleton.GetType(), true);
		foreach (FieldInfo field in singleton.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
			field.SetValue(singleton, field.GetValue(fresh));
	}

	public void Menu(string item)
	{
		Ui.Do(Form, () => Ui.Get<MenuItem>(Form, item).PerformClick());
	}

	/// <summary>
	/// Opens the blocked clients' list through the tray menu, hands it to the check, closes it
	/// and waits until the menu item's handler has returned: until then, anything sent to the UI
	/// thread runs inside the list's modal loop.
	/// </summary>
	public void ViewBlockedClients(Action<BlockedClientsForm> check)
	{
		ManualResetEvent returned = Ui.Post(Form, () => Ui.Get<MenuItem>(Form, "viewBlockedClientsMenuItem").PerformClick());
		BlockedClientsForm blockedClientsForm = Ui.Form<BlockedClientsForm>();
		try
		{
			check(blockedClientsForm);
		}
		finally
		{
			Ui.Post(blockedClientsForm, blockedClientsForm.Close);
			Ui.Returns(returned);
		}
	}

	/// <summary>Sends a connect from the client and answers the prompt with a click.</summary>
	public AcceptForm Connect(Peer client, string button)
	{
		client.Send(EndPoint, 0, 0, 0, 0, 16, 0, 0, 0, 0);
		AcceptForm acceptForm = Ui.Form<AcceptForm>();
		Assert.Equal(client.EndPoint.Address, acceptForm.IPAddress);
		Ui.Click(acceptForm, button);
		// the Receiver disposes the prompt once its modal loop has ended, and acts on the answer
		Ui.Wait(() => acceptForm.IsDisposed, "prompt answered");
		return acceptForm;
	}

	/// <summary>
	/// Closes what a failed test left open, dialogs first, each once the one before is gone, so
	/// that Main returns and the shared UI thread is free for the next test.
	/// </summary>
	public void Dispose()
	{
		for (Form open; (open = Ui.Find(form => form != Form && form.Visible)) != null; )
		{
			Ui.Post(open, open.Close);
			Ui.Wait(() => open.IsDisposed, open.Text + " closed");
		}
		Ui.Close(Ended, Form);
	}
}
