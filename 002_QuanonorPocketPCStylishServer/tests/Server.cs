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

	/// <summary>Opens the blocked clients' list through the tray menu.</summary>
	public BlockedClientsForm ViewBlockedClients()
	{
		Ui.Post(Form, () => Ui.Get<MenuItem>(Form, "viewBlockedClientsMenuItem").PerformClick());
		return Ui.Form<BlockedClientsForm>();
	}

	public static void Close(Form dialog)
	{
		Ui.Post(dialog, dialog.Close);
		Ui.Wait(() => !dialog.Visible, dialog.Text + " closed");
	}

	/// <summary>Sends a connect from the client and answers the prompt with a click.</summary>
	public AcceptForm Connect(Peer client, string button)
	{
		client.Send(EndPoint, 0, 0, 0, 0, 16, 0, 0, 0, 0);
		AcceptForm acceptForm = Ui.Form<AcceptForm>();
		Assert.Equal(client.EndPoint.Address, acceptForm.IPAddress);
		Ui.Click(acceptForm, button);
		Ui.Wait(() => !acceptForm.Visible, "prompt answered");
		return acceptForm;
	}

	public void Dispose()
	{
		Ui.Close(Ended, Form);
	}
}
