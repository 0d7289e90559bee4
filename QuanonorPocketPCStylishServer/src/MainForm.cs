/*
 * Runs the server's whiteboard window and tray icon. The window starts minimized, is hidden once
 * its handle exists, and is then shown or hidden on Receiver.Default's open and close events.
 * Whiteboard.Default's Updated event invalidates the changed area, and OnPaint redraws the logo,
 * strokes, close button and border into an off-screen bitmap. A timer sends acknowledgements every
 * 250 ms, and the mouse handlers drive a hand-drawn close button.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Collections;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Resources;

namespace Quanonor.PocketPC.Stylish.Server
{
	/// <summary>
	/// Carries the changed area in fractions of the window size; Whiteboard_Updated multiplies it
	/// by Width and Height.
	/// </summary>
	public class UpdatedEventArgs : EventArgs
	{
		public readonly RectangleF Rectangle;
		public UpdatedEventArgs(RectangleF rectangle)
		{
			Rectangle = rectangle;
		}
	}

	public class MainForm : System.Windows.Forms.Form
	{
		private NotifyIcon notifyIcon;
		private ContextMenu notifyIconContextMenu;
		private MenuItem activeMenuItem;
		private MenuItem exitMenuItem;
		private Timer sendAcknowledgementTimer;
		private ImageList closeButtonImageList;
		private MenuItem hideServerMenuItem;
		private MenuItem menuItemSeparator1;
		private MenuItem menuItemSeparator2;
		private MenuItem viewBlockedClientsMenuItem;

		/// <summary>
		/// Off-screen bitmap the size of the form, drawn through the graphics field. DestroyBuffer
		/// frees both, together with the cached logo, so OnPaint rebuilds them.
		/// </summary>
		private Bitmap buffer = null;
		private Graphics graphics = null;
		private System.Drawing.Bitmap logoBuffer = null;
		private enum ButtonState
		{
			Normal = 0,
			Hover,
			Pushed
		}
		private ButtonState closeButtonState = ButtonState.Normal;
		private System.ComponentModel.IContainer components;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			Receiver.Default.OpenWhiteboardWindow += new EventHandler(Receiver_OpenWhiteboardWindow);
			Receiver.Default.CloseWhiteboardWindow += new EventHandler(Receiver_CloseWhiteboardWindow);

			Whiteboard.Default.Updated += new UpdatedEventHandler(Whiteboard_Updated);

			HandleCreated += new EventHandler(MainForm_HandleCreated);

			Rectangle screenBounds = Screen.GetBounds(this);
			// The window takes 80% of the screen and is centred: on a 1024x768 screen it is
			// 819x614 at (102, 77).
			Rectangle bounds = new Rectangle(
				0,
				0, 
				(int)Math.Round(screenBounds.Width * 0.8f), 
				(int)Math.Round(screenBounds.Height * 0.8f));
			bounds.X = (screenBounds.Width - bounds.Width) / 2;
			bounds.Y = (screenBounds.Height - bounds.Height) / 2;
			Bounds = bounds;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
				notifyIcon.Dispose();
				DestroyBuffer();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.notifyIconContextMenu = new System.Windows.Forms.ContextMenu();
			this.activeMenuItem = new System.Windows.Forms.MenuItem();
			this.hideServerMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItemSeparator1 = new System.Windows.Forms.MenuItem();
			this.viewBlockedClientsMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItemSeparator2 = new System.Windows.Forms.MenuItem();
			this.exitMenuItem = new System.Windows.Forms.MenuItem();
			this.closeButtonImageList = new System.Windows.Forms.ImageList(this.components);
			this.sendAcknowledgementTimer = new System.Windows.Forms.Timer(this.components);
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.notifyIconContextMenu;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "Stylish";
			this.notifyIcon.Visible = true;
			// 
			// notifyIconContextMenu
			// 
			this.notifyIconContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								   this.activeMenuItem,
																								   this.hideServerMenuItem,
																								   this.menuItemSeparator1,
																								   this.viewBlockedClientsMenuItem,
																								   this.menuItemSeparator2,
																								   this.exitMenuItem});
			// 
			// activeMenuItem
			// 
			this.activeMenuItem.Index = 0;
			this.activeMenuItem.Text = "Active";
			this.activeMenuItem.Click += new System.EventHandler(this.activeMenuItem_Click);
			// 
			// hideServerMenuItem
			// 
			this.hideServerMenuItem.Index = 1;
			this.hideServerMenuItem.Text = "&Hide server";
			this.hideServerMenuItem.Click += new System.EventHandler(this.hideServerMenuItem_Click);
			// 
			// menuItemSeparator1
			// 
			this.menuItemSeparator1.Index = 2;
			this.menuItemSeparator1.Text = "-";
			// 
			// viewBlockedClientsMenuItem
			// 
			this.viewBlockedClientsMenuItem.Index = 3;
			this.viewBlockedClientsMenuItem.Text = "View blocked clients";
			this.viewBlockedClientsMenuItem.Click += new System.EventHandler(this.viewBlockedClientsMenuItem_Click);
			// 
			// menuItemSeparator2
			// 
			this.menuItemSeparator2.Index = 4;
			this.menuItemSeparator2.Text = "-";
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Index = 5;
			this.exitMenuItem.Text = "E&xit";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// closeButtonImageList
			// 
			this.closeButtonImageList.ImageSize = new System.Drawing.Size(64, 28);
			this.closeButtonImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("closeButtonImageList.ImageStream")));
			this.closeButtonImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// sendAcknowledgementTimer
			// 
			this.sendAcknowledgementTimer.Enabled = true;
			this.sendAcknowledgementTimer.Interval = 250;
			this.sendAcknowledgementTimer.Tick += new System.EventHandler(this.sendAcknowledgementTimer_Tick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(632, 445);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "MainForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MainForm";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseDown);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseUp);
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseMove);
		}
		#endregion

		private void MainForm_Closed(object sender, System.EventArgs e)
		{
			Receiver.Default.Dispose();
		}

		#region NotifyIcon & ContextMenu

		private void activeMenuItem_Click(object sender, System.EventArgs e)
		{
			// The check mark is flipped first because SetActive reads it to decide whether to
			// start or dispose the receiver.
			activeMenuItem.Checked = !activeMenuItem.Checked;
			SetActive();
		}

		private void SetActive()
		{
			if (activeMenuItem.Checked)
				Receiver.Default.Start();
			else
				Receiver.Default.Dispose();
		}

		private void exitMenuItem_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void hideServerMenuItem_Click(object sender, System.EventArgs e)
		{
			hideServerMenuItem.Checked = !hideServerMenuItem.Checked;
			Receiver.Default.HonorBroadcast = !hideServerMenuItem.Checked;
		}

		#endregion

		private void MainForm_HandleCreated(object sender, EventArgs e)
		{
			// Checked must be set before SetActive, which starts the receiver only when it is
			// checked.
			activeMenuItem.Checked = true;
			// posted, so that it runs after Application.Run has shown the window
			BeginInvoke(new MethodInvoker(Hide));
			SetActive();
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// The Graphics is released before the bitmap it draws on. Nulling each field makes OnPaint
		/// and DrawLogo create them again.
		/// </summary>
		private void DestroyBuffer()
		{
			if (logoBuffer != null)
			{
				logoBuffer.Dispose();
				logoBuffer = null;
			}
			if (graphics != null)
			{
				graphics.Dispose();
				graphics = null;
			}
			if (buffer != null)
			{
				buffer.Dispose();
				buffer = null;
			}
		}

		private void DrawLogo(Graphics g, int x, int y)
		{
			if (logoBuffer == null)
			{
				System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Quanonor.PocketPC.Stylish.Server.logo.gif");
				// a copy, since an image read from a stream needs that stream for as long as it lives
				Image image = Bitmap.FromStream(stream);
				logoBuffer = new Bitmap(image);
				image.Dispose();
				stream.Close();
			}
			g.DrawImageUnscaled(logoBuffer, x, y, logoBuffer.Width, logoBuffer.Height);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (buffer != null)
			{
				if (buffer.Width != Width || buffer.Height != Height)
				{
					DestroyBuffer();
				}
			}

			if (buffer == null)
			{
				buffer = new Bitmap(Width, Height);
				graphics = Graphics.FromImage(buffer);
			}

			graphics.Clear(Color.White);

			// Places a 227x80 area 16 pixels from the bottom-right corner; on an 819x614 window it
			// starts at (576, 518).
			DrawLogo(graphics, Width - 227 - 16, Height - 80 - 16);

			graphics.SmoothingMode = SmoothingMode.HighQuality;

			PointF[] strokes = Whiteboard.Default.GetStrokes();

			// Strokes arrive as one array in which (-1, -1) ends a stroke; a point counts as a
			// separator when either coordinate is -1.
			PointF emptyPoint = new PointF(-1, -1);

			Pen pen = new Pen(Color.Black, Width / 320f);
			ArrayList currentStrokePoints = new ArrayList();
			foreach (PointF point in strokes)
			{
				// Kept points are scaled from fractions to pixels: (0.5, 0.25) on an 819x614
				// window becomes (409.5, 153.5).
				if (point.X != emptyPoint.X && point.Y != emptyPoint.Y)
				{
					// Scale point
					currentStrokePoints.Add(new PointF(point.X * Width, point.Y * Height));
				}
				else
				{
					// DrawLines needs at least two points, so a stroke of one point is skipped.
					if (currentStrokePoints.Count > 1)
						graphics.DrawLines(pen, (PointF[])currentStrokePoints.ToArray(typeof(PointF)));
					currentStrokePoints.Clear();
				}
			}
			pen.Dispose();

			DrawCloseButton(graphics);

			// Paint handlers get the buffer's Graphics, so anything they draw is copied to the
			// screen with the rest, under the border drawn next.
			base.OnPaint(new PaintEventArgs(graphics, e.ClipRectangle));
			using (Pen borderPen = new Pen(Color.DarkGray, 2.0f))
			{
				graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
			}
			// The finished frame reaches the screen in one copy, and OnPaintBackground paints
			// nothing, so the window is never first erased to blank.
			e.Graphics.DrawImage(buffer, 0, 0);
		}

		private void DrawCloseButton(Graphics g)
		{
			int imageIndex;

			if (closeButtonState == ButtonState.Hover)
			{
				imageIndex = 1;
			}
			else if (closeButtonState == ButtonState.Pushed)
			{
				imageIndex = 2;
			}
			else
			{
				imageIndex = 0;
			}

			Image image = closeButtonImageList.Images[imageIndex];

			g.DrawImageUnscaled(image, GetCloseButtonBounds());
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// Paint nothing. That's done in OnPaint.
		}

		private void Whiteboard_Updated(object sender, UpdatedEventArgs e)
		{
			// Scales the changed area to pixels, rounding outward and adding one on the right and
			// bottom. Left 0.1 to Right 0.2 on width 819 becomes columns 81 to 165.
			Invalidate(Rectangle.FromLTRB(
				(int)Math.Floor(e.Rectangle.Left * Width),
				(int)Math.Floor(e.Rectangle.Top * Height),
				(int)Math.Ceiling(e.Rectangle.Right * Width) + 1,
				(int)Math.Ceiling(e.Rectangle.Bottom * Height) + 1));
		}

		private void sendAcknowledgementTimer_Tick(object sender, EventArgs e)
		{
			// Runs every 250 ms while the form exists, whether or not the receiver has been
			// started.
			Receiver.Default.SendAcknowledgement();
		}

		private void Receiver_OpenWhiteboardWindow(object sender, EventArgs e)
		{
			Show();
			BringToFront();
			WindowState = FormWindowState.Normal;
		}

		private void Receiver_CloseWhiteboardWindow(object sender, EventArgs e)
		{
			Hide();
			WindowState = FormWindowState.Minimized;
		}

		private ButtonState CloseButtonState
		{
			get
			{
				return closeButtonState;
			}
			set
			{
				// Only a real change repaints the button, so mouse moves that keep the same state
				// cause no redraw.
				if (closeButtonState != value)
				{
					closeButtonState = value;
					Invalidate(GetCloseButtonBounds());
				}
				else
				{
					closeButtonState = value;
				}
			}
		}

		private Rectangle GetCloseButtonBounds()
		{
			return new Rectangle(Width - 16 - 64, 16, 64, 28);
		}

		private void MainForm_MouseDown(object sender, MouseEventArgs e)
		{
			if (GetCloseButtonBounds().Contains(e.X, e.Y))
			{
				CloseButtonState = ButtonState.Pushed;
			}
		}

		private void MainForm_MouseMove(object sender, MouseEventArgs e)
		{
			if (closeButtonState != ButtonState.Pushed)
			{
				if (GetCloseButtonBounds().Contains(e.X, e.Y))
				{
					CloseButtonState = ButtonState.Hover;
				}
				else
				{
					CloseButtonState = ButtonState.Normal;
				}
			}
		}

		private void MainForm_MouseUp(object sender, MouseEventArgs e)
		{
			// The form closes only when both the press and the release land on the button; the
			// state returns to Normal either way.
			if (closeButtonState == ButtonState.Pushed)
			{
				if (GetCloseButtonBounds().Contains(e.X, e.Y))
				{
					closeButton_Click(sender, EventArgs.Empty);
				}
			}

			CloseButtonState = ButtonState.Normal;
		}

		private void viewBlockedClientsMenuItem_Click(object sender, System.EventArgs e)
		{
			BlockedClientsForm.Show();
		}
	}
}
