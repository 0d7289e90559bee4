using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the program's forms from the test thread: the forms run on their own UI thread, as
/// EntryPoint.Main starts them, and the test reaches them through Invoke and reflection.
/// </summary>
static class Ui
{
	const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

	static readonly BlockingCollection<Action> Mains = new BlockingCollection<Action>();
	static Thread mainsThread;

	/// <summary>
	/// Runs a program's Main on a UI thread of its own, or on the one that all such runs share;
	/// the handle is set when Main returns without an exception. Mono's
	/// WindowsFormsSynchronizationContext only serves the first thread that used it, so a program
	/// that posts to it must share.
	/// </summary>
	public static ManualResetEvent Start(Action main, bool shared)
	{
		ManualResetEvent ended = new ManualResetEvent(false);
		Action run = () =>
		{
			try
			{
				main();
				ended.Set();
			}
			catch (Exception)
			{
				// Main ended in an exception: the handle stays unset, and the shared thread goes on
			}
		};
		if (shared)
		{
			Mains.Add(run);
			if (mainsThread != null)
				return ended;
			run = () =>
			{
				foreach (Action next in Mains.GetConsumingEnumerable())
					next();
			};
		}
		Thread thread = new Thread(() => run());
		thread.SetApartmentState(ApartmentState.STA);
		thread.IsBackground = true;
		thread.Start();
		if (shared)
			mainsThread = thread;
		return ended;
	}

	/// <summary>Polls until the value is there (not null, not false), for up to five seconds.</summary>
	public static T Wait<T>(Func<T> value, string what)
	{
		for (DateTime end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(20))
		{
			try
			{
				T result = value();
				if (result != null && !result.Equals(false))
					return result;
			}
			catch (InvalidOperationException)
			{
				// a collection that the UI thread changed meanwhile
			}
		}
		throw new TimeoutException(what);
	}

	/// <summary>The first open form that matches, or null.</summary>
	public static Form Find(Predicate<Form> match)
	{
		Form[] forms = new Form[Application.OpenForms.Count];
		((ICollection)Application.OpenForms).CopyTo(forms, 0);
		return Array.Find(forms, match);
	}

	public static bool IsOpen(Type type)
	{
		return Find(type.IsInstanceOfType) != null;
	}

	/// <summary>The open form of that type, once it is shown.</summary>
	public static T Form<T>() where T : Form
	{
		return (T)Wait(() => Find(form => form is T && form.Visible && form.IsHandleCreated), typeof(T).Name);
	}

	/// <summary>
	/// Runs on the control's UI thread and waits for the result. The test thread's context does
	/// not flow along, so the action sees the UI thread's SynchronizationContext, as it would in
	/// an event.
	/// </summary>
	public static object Do(Control control, Func<object> action)
	{
		using (ExecutionContext.SuppressFlow())
			return control.Invoke(action);
	}

	public static void Do(Control control, Action action)
	{
		Do(control, () =>
		{
			action();
			return null;
		});
	}

	/// <summary>
	/// Runs on the UI thread without waiting, for actions that open a modal dialog; the handle is
	/// set once the action has returned.
	/// </summary>
	public static ManualResetEvent Post(Control control, Action action)
	{
		ManualResetEvent done = new ManualResetEvent(false);
		using (ExecutionContext.SuppressFlow())
			control.BeginInvoke((Action)(() =>
			{
				action();
				done.Set();
			}));
		return done;
	}

	public static void Returns(ManualResetEvent done)
	{
		Assert.True(done.WaitOne(5000), "the action returned");
	}

	public static object Call(object target, string method, params object[] args)
	{
		return target.GetType().GetMethod(method, Members).Invoke(target, args);
	}

	public static T Get<T>(object target, string field)
	{
		return (T)target.GetType().GetField(field, Members).GetValue(target);
	}

	public static void Click(Control control, string button)
	{
		Click(Get<Button>(control, button));
	}

	[DllImport("libX11.so.6")]
	static extern IntPtr XOpenDisplay(IntPtr name);

	[DllImport("libX11.so.6")]
	static extern int XCloseDisplay(IntPtr display);

	[DllImport("libXtst.so.6")]
	static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);

	[DllImport("libXtst.so.6")]
	static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);

	/// <summary>
	/// Moves the X pointer to that point of the control and clicks there if asked, as a user
	/// would. A modal dialog that a handler opens or closes needs such real input: Mono's modal
	/// loop only notices that its dialog closed after a real event.
	/// </summary>
	public static void Pointer(Control control, int x, int y, bool click)
	{
		Point point = (Point)Do(control, () => control.PointToScreen(new Point(x, y)));
		IntPtr display = XOpenDisplay(IntPtr.Zero);
		XTestFakeMotionEvent(display, -1, point.X, point.Y, UIntPtr.Zero);
		if (click)
		{
			XTestFakeButtonEvent(display, 1, true, UIntPtr.Zero);
			XTestFakeButtonEvent(display, 1, false, UIntPtr.Zero);
		}
		XCloseDisplay(display);
	}

	/// <summary>
	/// Clicks the middle of the control once the pointer is seen there: a window that has just
	/// been shown may not be mapped yet, and a click before that lands elsewhere.
	/// </summary>
	public static void Click(Control control)
	{
		ManualResetEvent reached = new ManualResetEvent(false);
		MouseEventHandler moved = (sender, e) => reached.Set();
		Do(control, () => control.MouseMove += moved);
		int nudge = 0;
		Wait(() =>
		{
			Pointer(control, control.Width / 2 + (nudge ^= 1), control.Height / 2, false);
			return reached.WaitOne(50);
		}, "pointer over " + control.Name);
		Do(control, () => control.MouseMove -= moved);
		Pointer(control, control.Width / 2, control.Height / 2, true);
	}

	/// <summary>What the form paints, as OnPaint draws it.</summary>
	public static Bitmap Paint(Form form)
	{
		return (Bitmap)Do(form, () =>
		{
			Bitmap bitmap = new Bitmap(form.Width, form.Height);
			using (Graphics g = Graphics.FromImage(bitmap))
				Call(form, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, form.Width, form.Height)));
			return bitmap;
		});
	}

	/// <summary>Ends the program's Main by closing its main form.</summary>
	public static void Close(ManualResetEvent ended, Form form)
	{
		if (!ended.WaitOne(0))
			Post(form, form.Close);
		ended.WaitOne(5000);
	}
}

/// <summary>
/// The other end of the conversation: a UDP socket on this machine's loopback.
/// </summary>
class Peer : IDisposable
{
	public readonly UdpClient Socket;

	public Peer() : this(IPAddress.Loopback)
	{
	}

	public Peer(IPAddress address)
	{
		Socket = new UdpClient(new IPEndPoint(address, 0));
	}

	public IPEndPoint EndPoint
	{
		get { return (IPEndPoint)Socket.Client.LocalEndPoint; }
	}

	public void Send(IPEndPoint to, params byte[] datagram)
	{
		Socket.Send(datagram, datagram.Length, to);
	}

	/// <summary>The next datagram, or null when none comes within the time.</summary>
	public byte[] Receive(int milliseconds = 5000)
	{
		Socket.Client.ReceiveTimeout = milliseconds;
		try
		{
			IPEndPoint from = null;
			return Socket.Receive(ref from);
		}
		catch (SocketException)
		{
			return null;
		}
	}

	public void Dispose()
	{
		Socket.Close();
	}
}
