/*
 * Shows a welcome screen where a pen image moves around a framed picture in a loop, drawn without
 * flicker. The constructor loads two GIF images from embedded resources. A 50 ms timer advances a
 * frame counter and invalidates the form. Each Paint draws the whole scene into an off-screen
 * bitmap sized to the form, then copies it to the screen in one call. Closing stops the timer, and
 * Dispose releases the off-screen bitmap and both images.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Quanonor.PocketPC.Stylish.Client {
    public class WelcomeForm : System.Windows.Forms.Form {

		private Bitmap welcomeBitmap = null;
		private Bitmap welcomePenBitmap = null;
		private static ImageAttributes DefaultImageAttributes;
		private static SolidBrush WhiteBrush;
		private static Pen BlackPen;

		private static readonly string WelcomeCaption = "Welcome to Stylish";
        private static readonly string WelcomeText = "Thanks for choosing Stylish, your indispensable presentation companion!";
        private static readonly string InstructionText = "To let us deliver the best experience with Stylish, please take a few seconds on the short animated tutorial below.";
        private static readonly string SignatureText = "Quanonor Programming Team";
        public static readonly Font CaptionFont;
        public static readonly Font DefaultFont;
        public static readonly Font SignatureFont;
		private System.Windows.Forms.Timer animationTimer;
		public static readonly Brush DefaultFontBrush;
		private Bitmap backBuffer;
		private Graphics backBufferGraphics;
		/// <summary>
		/// Frame counter, which runs from 0 to 99 once the loop is going; starting at -20 adds
		/// twenty idle ticks (one second at 50 ms) to the first cycle only, because negative values
		/// fall into the first branch of the pen-position chain.
		/// </summary>
		private int animationIndex = -20;

		static WelcomeForm() {
			WhiteBrush = new SolidBrush(Color.FromArgb(unchecked((int)0xFFFFFBFF)));
			BlackPen = new Pen(Color.Black);
            CaptionFont = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold);
            DefaultFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
            SignatureFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Bold | FontStyle.Italic);
            DefaultFontBrush = new SolidBrush(Color.Black);
			DefaultImageAttributes = new ImageAttributes();
			// Cyan pixels in the pen image become transparent when it is drawn with these
			// attributes.
			DefaultImageAttributes.SetColorKey(Color.Cyan,Color.Cyan);
		}

		public WelcomeForm() {
			InitializeComponent();
			SetupBitmap();
		}

		protected override void Dispose(bool disposing) {
			if(disposing) {
				DestroyBackBuffer();
				DestroyBitmap();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.animationTimer = new System.Windows.Forms.Timer();

			this.animationTimer.Enabled = true;
			this.animationTimer.Interval = 50;
			this.animationTimer.Tick += new EventHandler(this.animationTimer_Tick);

			this.Text = "Welcome to Stylish";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.WelcomeForm_Closing);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.WelcomeForm_Paint);
		}

		private void SetupBitmap() {
			// The null checks make repeated calls load each embedded image at most once.
			if(welcomeBitmap == null) {
				Stream s;
				s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quanonor.PocketPC.Stylish.Client.welcome1.gif");
				welcomeBitmap = new Bitmap(s);
				s.Close();
			}
			if(welcomePenBitmap == null) {
				Stream s;
				s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quanonor.PocketPC.Stylish.Client.welcome-pen.gif");
				welcomePenBitmap = new Bitmap(s);
				s.Close();
			}
		}

		private void DestroyBitmap() {
			if(welcomeBitmap != null) {
				welcomeBitmap.Dispose();
				welcomeBitmap = null;
			}
			if(welcomePenBitmap != null) {
				welcomePenBitmap.Dispose();
				welcomePenBitmap = null;
			}
		}

		private void SetupBackBuffer() {
			if(backBuffer != null) {
				// The buffer is rebuilt whenever the form size changes, so it always matches Width
				// and Height before drawing.
				if(backBuffer.Width != this.Width || backBuffer.Height != this.Height) {
					DestroyBackBuffer();
				}
			}
			if(backBuffer == null) {
				backBuffer = new Bitmap(this.Width, this.Height);
				backBufferGraphics = Graphics.FromImage(backBuffer);
			}
			// Every frame starts from a white canvas, so nothing from the previous pen position
			// remains.
			backBufferGraphics.Clear(Color.White);
		}

		private void DestroyBackBuffer() {
			if(backBufferGraphics != null) {
				backBufferGraphics.Dispose();
				backBufferGraphics = null;
			}
			if(backBuffer != null) {
				backBuffer.Dispose();
				backBuffer = null;
			}
		}
        
		private void DrawPen(Graphics g,int x,int y) {
			g.DrawImage(
				welcomePenBitmap,
				new Rectangle(x,y,welcomePenBitmap.Width,welcomePenBitmap.Height), // destRect
				0,0,welcomePenBitmap.Width,welcomePenBitmap.Height, // srcRect,
				GraphicsUnit.Pixel,
				DefaultImageAttributes
			);
		}

		private void WelcomeForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
			SetupBackBuffer();

			SizeF sizef = backBufferGraphics.MeasureString(WelcomeCaption, CaptionFont);
			// The caption is centred horizontally: on a form 240 wide, a caption measuring 150
			// gets x = 45.
			backBufferGraphics.DrawString(WelcomeCaption, CaptionFont, DefaultFontBrush, (this.Width - sizef.Width) / 2, 8);

			backBufferGraphics.DrawString(WelcomeText, DefaultFont, DefaultFontBrush, new Rectangle(8,36,this.Width-16,208));

			backBufferGraphics.DrawString(InstructionText, DefaultFont, DefaultFontBrush, new Rectangle(8,68,this.Width-16,208));

			backBufferGraphics.DrawString(SignatureText, SignatureFont, DefaultFontBrush, 80, 260);

			// Draw screen
			backBufferGraphics.DrawImage(
				welcomeBitmap,
				40, // x
				120 // y
			);

			// Draw the lines to make the strokes vanish
			if(animationIndex < 80) {
				// While the counter is below 80, these patches cover the picture's left edge at
				// its top and bottom, so the picture shows whole only during frames 80 to 99.
				backBufferGraphics.FillRectangle(WhiteBrush, 40, 120, 82, 22);
				backBufferGraphics.FillRectangle(WhiteBrush, 40, 216, 85, 24);
			}

			// Draw presentation area
			backBufferGraphics.DrawRectangle(
				BlackPen,
				40, // x
				120, // y
				160, // width
				120  // height
			);

			// The counter selects the pen position: idle at the top right, a short nudge left and
			// back, a pause, a slide down, the same nudge at the bottom, then idle there.
			if(animationIndex < 10) {
				// Draw top-right pen - waiting patiently
				DrawPen(backBufferGraphics, 208, 117);
			}
			else if(animationIndex < 15) {
				int deltaX = animationIndex - 10;
				// The pen moves left 3 px per tick: index 12 gives x = 202, and it reaches 196 at
				// index 14.
				DrawPen(backBufferGraphics, 208-deltaX*3, 117);
			}
			else if(animationIndex < 20) {
				int deltaX = animationIndex - 15;
				// The pen returns from 193 up to 205 at index 19, then snaps back to 208.
				DrawPen(backBufferGraphics, 193+deltaX*3, 117);
			}
			else if(animationIndex < 30) {
				// Draw top-right pen - waiting impatiently
				DrawPen(backBufferGraphics, 208, 117);
			}
			else if(animationIndex < 50) {
				int deltaY = animationIndex-30;
					// The pen slides down 5 px per tick, from y 117 to 212 at index 49; index 50
					// then places it at 220.
					DrawPen(backBufferGraphics, 208, 117+deltaY*5);
			}
			else if(animationIndex < 60) {
				// Draw bottom-right
				DrawPen(backBufferGraphics, 208, 220);
			}
			else if(animationIndex < 65) {
				int deltaX = animationIndex - 60;
				DrawPen(backBufferGraphics, 208-deltaX*3, 220);
			}
			else if(animationIndex < 70) {
				int deltaX = animationIndex - 65;
				DrawPen(backBufferGraphics, 193+deltaX*3, 220);
			}
			else if(animationIndex < 100) {
				// Draw bottom-right pen
				DrawPen(backBufferGraphics, 208, 220);
			}

			// flip backbuffer
			e.Graphics.DrawImage(backBuffer, 0, 0);
		}

		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e) {
			// do nothing - avoid flicker
		}

		private void animationTimer_Tick(object sender, System.EventArgs e) {
			animationIndex++;
			// The counter wraps to 0 rather than -20, so the extra initial wait happens only once;
			// each later cycle lasts 100 ticks, about five seconds.
			if(animationIndex>=100) {
				animationIndex = 0;
			}
			// Invalidate only queues a repaint; the Paint handler draws the next frame.
			this.Invalidate();
		}

		private void WelcomeForm_Closing(object sender, CancelEventArgs e) {
			// Disable the animation timer - avoid null reference exception
			animationTimer.Enabled = false;
		}
	}
}
