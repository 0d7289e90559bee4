/*
 * Turns a full-screen stylus surface into mouse input or whiteboard strokes sent through
 * Connector.Default to a remote host. Stylus events go from the MouseDown/Move/Up handlers to
 * SendRelative, SendAbsolute or SendWhiteboard, depending on inputMode and isAbsolute. Whiteboard
 * points gather in whiteboardPendingPoints and are flushed into packets kept in
 * pendingAckWhiteboardPacket. Each packet is then drawn onto whiteboardBitmap or dropped when its
 * acknowledgement arrives. OnPaint draws everything into a backbuffer, with shortcut icons shown
 * while IsPopup holds, and three timers drive the tap's delayed mouse-up, whiteboard flushing and
 * broadcasts.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Quanonor.PocketPC.Stylish.Client {
    public partial class MainForm : Form {
        /// <summary>
        /// Sentinel for "no point": lastMouseDownPosition holds it when no stylus gesture is in
        /// progress, and the drawing loops use it to break a line.
        /// </summary>
        private static Point NullPoint = new Point(-1, -1);
        /// <summary>
        /// Pen-up marker inside whiteboard point lists; a segment is drawn only between two
        /// consecutive points that are both not this value.
        /// </summary>
        private static PointF NullPointF = new PointF(-1.0f, -1.0f);

        /// <summary>
        /// Off-screen image that OnPaint draws into before copying it to the form in one call;
        /// SetupBackbuffer keeps it the size of the form.
        /// </summary>
        private Bitmap backbuffer = null;
        private Graphics backbufferGraphics = null;

        private bool isPopup = true;
        private bool isFirstRegionClicked = false;
        private bool isClosing = false;
        /// <summary>
        /// False means relative mode (finger-drag deltas) and true means absolute mode (stylus
        /// position as a fraction of the form); only read in Mouse input mode.
        /// </summary>
        private bool isAbsolute = false;

        /// <summary>
        /// Fires once, 150 ms after a tap's mouse-down has been sent, to send the matching
        /// mouse-up.
        /// </summary>
        private System.Windows.Forms.Timer mouseUpTimer;
        private System.Windows.Forms.Timer broadcastTimer;
        private System.Windows.Forms.Timer whiteboardFlushTimer;
        private static Font DefaultFont = new Font("Thin Helv", 11.0f, FontStyle.Regular);
        private static SolidBrush DefaultFontBrush = new SolidBrush(Color.Black);
        /// <summary>
        /// Tap radius in pixels; MainForm_MouseUp compares squared distances against its square.
        /// </summary>
        private static int SingleClickSize = 10;
        /// <summary>
        /// Thin strips on the left (x 0–9) and right (x 230–239) edges, y 210–309; a tap in the
        /// first and then one in the second toggles the popup, and whiteboard points inside them
        /// are ignored.
        /// </summary>
        private static Rectangle FirstRegion = new Rectangle(0, 210, 10, 100);
        private static Rectangle SecondRegion = new Rectangle(230, 210, 10, 100);
        private static Color FirstRegionColor = Color.Chartreuse;
        private static Color SecondRegionColor = Color.Chartreuse;

        private Point lastMousePosition;
        private Point lastMouseDownPosition;

        private bool isMouseDown = false;
        private bool isKeyDown = false;

        /// <summary>
        /// Unsent whiteboard points stored as fractions of the form size in rotated axes (see
        /// SendWhiteboard), with NullPointF marking pen-up; locked while being changed.
        /// </summary>
        private ArrayList whiteboardPendingPoints = new ArrayList();
        /// <summary>
        /// Packets sent but not yet acknowledged; DrawWhiteboard paints them in the pending pen
        /// until AcknowledgeWhiteboardPacket removes them.
        /// </summary>
        private ArrayList pendingAckWhiteboardPacket = new ArrayList();

        private InputMode inputMode = InputMode.Mouse;

        private Bitmap whiteboardBitmap;
        private Graphics whiteboardGraphics;

        public MainForm() {
            InitializeComponent();

            inputMode = InputMode.Mouse;

            InitializeShortcutIcons();

            // Acknowledgements from the connector decide whether sent whiteboard strokes become
            // permanent or vanish.
            Connector.Default.PacketAcknowledgement += new PacketAcknowledgementEventHandler(Connector_PacketAcknowledgement);
        }

        protected override void Dispose(bool disposing) {
            if(disposing) {
                DestroyBackbuffer();

                DeinitializeWhiteboard();
            }

            // Set after the bitmaps are freed so a late acknowledgement does not create a new
            // whiteboard bitmap on a disposed form.
            isClosing = true;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.mouseUpTimer = new System.Windows.Forms.Timer();
            this.whiteboardFlushTimer = new System.Windows.Forms.Timer();
            this.broadcastTimer = new System.Windows.Forms.Timer();

            // 
            // mouseUpTimer
            // 
            this.mouseUpTimer.Interval = 150;
            this.mouseUpTimer.Tick += new EventHandler(mouseUpTimer_Tick);
            // 
            // whiteboardFlushTimer
            // 
            this.whiteboardFlushTimer.Enabled = true;
            this.whiteboardFlushTimer.Tick += new EventHandler(whiteboardFlushTimer_Tick);
            // 
            // broadcastTimer
            // 
            this.broadcastTimer.Enabled = true;
            this.broadcastTimer.Interval = 2000;
            this.broadcastTimer.Tick += new EventHandler(broadcastTimer_Tick);

            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ControlBox = false;
            this.MinimizeBox = false;
            this.Text = "Stylish";
            this.KeyDown += new KeyEventHandler(MainForm_KeyDown);
            this.MouseDown += new MouseEventHandler(MainForm_MouseDown);
            this.Load += new EventHandler(MainForm_Load);
            this.MouseUp += new MouseEventHandler(MainForm_MouseUp);
            this.KeyUp += new KeyEventHandler(MainForm_KeyUp);
            this.MouseMove += new MouseEventHandler(MainForm_MouseMove);
        }

        /// <summary>
        /// Creates the backbuffer on first use and recreates it whenever the form's size no longer
        /// matches, disposing the old bitmap and its Graphics together.
        /// </summary>
        private void SetupBackbuffer() {
            if(backbuffer != null) {
                if(backbuffer.Width != this.Width || backbuffer.Height != this.Height) {
                    backbufferGraphics.Dispose();
                    backbuffer.Dispose();

                    backbuffer = null;
                    backbufferGraphics = null;
                }
            }

            if(backbuffer == null) {
                backbuffer = new Bitmap(this.Width, this.Height);
                backbufferGraphics = Graphics.FromImage(backbuffer);
            }
        }

        private void DestroyBackbuffer() {
            if(backbufferGraphics != null) {
                backbufferGraphics.Dispose();
                backbufferGraphics = null;
            }

            if(backbuffer != null) {
                backbuffer.Dispose();
                backbuffer = null;
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Paint handlers and the drawing below all target the backbuffer; the form itself is
            // touched once, at the end.
            SetupBackbuffer();

            // Passing the backbuffer's Graphics makes any Paint subscribers draw into the
            // backbuffer as well.
            base.OnPaint(new PaintEventArgs(backbufferGraphics, e.ClipRectangle));

            if (inputMode == InputMode.Whiteboard) {
                DrawWhiteboard(backbufferGraphics);
            } else {
                DrawBackground(backbufferGraphics, backbuffer.Width, backbuffer.Height);
            }

            string connectedString;

            if(Connector.Default.IsActive) {
                connectedString = string.Format("Controlling {0}", Connector.Default.RemoteEndPoint.Address.ToString());
            } else {
                connectedString = "Not connected";
            }

            SizeF connectedStringSize = backbufferGraphics.MeasureString(connectedString, DefaultFont);

            // Centres the status text on a 240-pixel-wide layout: a string 100 pixels wide starts
            // at x = (240 - 100) / 2 = 70.
            backbufferGraphics.DrawString(connectedString, DefaultFont, DefaultFontBrush, new RectangleF((240.0f - connectedStringSize.Width) / 2, 2.0f, connectedStringSize.Width, connectedStringSize.Height));

            // Icons are drawn last so they lie on top of the background or whiteboard and the
            // status text.
            if(IsPopup) {
                for(int i = 0; i < shortcutIcons.Length; i++) {
                    // only draw absolute/relative in mouse mode
                    if(inputMode == InputMode.Whiteboard && (i == 4 || i == 5)) {
                        continue;
                    }

                    ShortcutIcon icon = shortcutIcons[i];

                    icon.Draw(backbufferGraphics);
                }
            }

            e.Graphics.DrawImage(backbuffer, 0, 0);
        }

        /// <summary>
        /// Left empty so the form is not erased before OnPaint copies the backbuffer over it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        #region Popup-related

        /// <summary>
        /// Reads true whenever the connector is inactive, so the icons (including connect) stay
        /// reachable while disconnected; setting it repaints at once.
        /// </summary>
        public bool IsPopup {
            get {
                return isPopup || !Connector.Default.IsActive;
            }

            set {
                isPopup = value;

                this.Refresh();
            }
        }

        #endregion

        #region Mouse input

        /// <summary>
        /// Disabling the timer first makes this a one-shot, pairing exactly one mouse-up with the
        /// mouse-down sent in MainForm_MouseUp.
        /// </summary>
        private void mouseUpTimer_Tick(object sender, EventArgs e) {
            // A tap sends one mouse-up only.
            mouseUpTimer.Enabled = false;

            SendMouseUp();
        }

        /// <summary>
        /// A tap on a shown icon runs its action and starts no input; lastMouseDownPosition stays
        /// NullPoint until the stylus goes down outside the icons.
        /// </summary>
        private void MainForm_MouseDown(object sender, MouseEventArgs e) {
            // Reset before the icon check so a tap that hits an icon leaves no gesture for
            // MouseMove and MouseUp to act on.
            lastMouseDownPosition = NullPoint;

            if(IsPopup) {
                for(int i = 0; i < shortcutIcons.Length; i++) {
                    // absolute/relative are neither drawn nor hit in whiteboard mode
                    if(inputMode == InputMode.Whiteboard && (i == 4 || i == 5)) {
                        continue;
                    }

                    if(shortcutIcons[i].Bounds.Contains(e.X, e.Y)) {
                        shortcutIcons[i].Click();
                        return;
                    }
                }
            }

            lastMousePosition = new Point(e.X, e.Y);
            lastMouseDownPosition = lastMousePosition;

            // In relative mode a down sends nothing; movement starts from lastMousePosition on the
            // next MouseMove.
            if(inputMode == InputMode.Whiteboard) {
                SendWhiteboard(e.X, e.Y);
            } else if(isAbsolute) {
                SendAbsolute((float)e.X / this.Width, (float)e.Y / this.Height);
            }
        }

        private void MainForm_MouseMove(object sender, MouseEventArgs e) {
            // Ignores hover moves and moves of a gesture that began on an icon.
            if(e.Button == MouseButtons.None || lastMouseDownPosition == NullPoint) {
                return;
            }

            if(inputMode == InputMode.Whiteboard) {
                SendWhiteboard(e.X, e.Y);
            } else if(isAbsolute) {
                SendAbsolute((float)e.X / this.Width, (float)e.Y / this.Height);
            } else {
                // Relative mode sends the pixel change since the previous event, so
                // lastMousePosition must be updated after every send.
                SendRelative(e.X - lastMousePosition.X, e.Y - lastMousePosition.Y);
            }

            lastMousePosition = new Point(e.X, e.Y);
        }

        /// <summary>
        /// An up less than SingleClickSize pixels from the down is a tap. Taps in the edge strips
        /// are kept for the popup toggle (FirstRegion, then SecondRegion) and click nothing.
        /// </summary>
        private void MainForm_MouseUp(object sender, MouseEventArgs e) {
            if(lastMouseDownPosition == NullPoint) {
                return;
            }

            int dx = e.X - lastMouseDownPosition.X;
            int dy = e.Y - lastMouseDownPosition.Y;
            // Example: an up 6 and 7 pixels away gives 36 + 49 = 85 < 100, a tap; 8 and 6 gives
            // 100, not a tap.
            bool isTap = dx * dx + dy * dy < SingleClickSize * SingleClickSize;
            bool isRegionTap = isTap && (FirstRegion.Contains(lastMouseDownPosition) || SecondRegion.Contains(lastMouseDownPosition));

            if(inputMode == InputMode.Whiteboard) {
                // Ends the stroke with a pen-up marker whether or not the gesture was a tap.
                SendWhiteboard(-1, -1);
            } else if(isTap && !isRegionTap) {
                // In mouse mode only a tap clicks the host: the button goes down now and up when
                // mouseUpTimer fires; drags move the pointer without pressing.
                SendMouseDown();
                mouseUpTimer.Enabled = true;
            }

            // Only taps change the toggle state; any tap outside FirstRegion clears the flag, so
            // the SecondRegion tap must be the next tap.
            if(isTap) {
                if(FirstRegion.Contains(lastMouseDownPosition)) {
                    isFirstRegionClicked = true;
                } else {
                    if(isFirstRegionClicked && SecondRegion.Contains(lastMouseDownPosition)) {
                        // Uses the getter, so while disconnected (getter true) this stores false,
                        // which only takes effect once connected.
                        IsPopup = !IsPopup;
                    }

                    isFirstRegionClicked = false;
                }
            }

            lastMouseDownPosition = NullPoint;
        }

        /// <summary>
        /// Scales the drag with acceleration: the length d becomes max(1, d/2)·7 − 6 along the same
        /// direction. Example: dx = 4, dy = 0 gives d = 4, angle 0, new length 2·7 − 6 = 8, sending
        /// (0, 8); a 1-pixel move stays 1. A zero move sends nothing.
        /// </summary>
        private void SendRelative(int dx, int dy) {
            int r = 7;

            double d = Math.Sqrt(dx * dx + dy * dy);
            double angle;

            if(dx == 0) {
                if(dy > 0) angle =  (Math.PI / 2);
                else if (dy < 0) angle = -(Math.PI / 2);
                else return;
            } else {
                // Atan covers only −π/2..π/2, so leftward moves get π added to point the other
                // way.
                angle = Math.Atan((double)dy / dx);

                if(dx < 0) angle += Math.PI;
            }

            d = (Math.Abs(Math.Max(1, d / 2)) * r) - r + 1;

            double x = Math.Cos(angle) * d;
            double y = Math.Sin(angle) * d;

            // The host's first coordinate is the negated screen y and its second is screen x,
            // matching the rotated axes of SendAbsolute and the whiteboard points.
            Connector.Default.SendMouseInput(false, (int)Math.Round(-y), (int)Math.Round(x));
        }

        private void SendAbsolute(float x, float y) {
            // Maps the 0..1 fractions to 0..65535 with the axes rotated as in SendRelative: x =
            // 0.5, y = 0.25 sends (49151, 32768) after rounding.
            Connector.Default.SendMouseInput(true, (int)Math.Round((1.0f - y) * 0xFFFF), (int)Math.Round(x * 0xFFFF));
        }

        /// <summary>
        /// Suppressed while a hardware key holds a button, so the stylus cannot release or press
        /// over it.
        /// </summary>
        private void SendMouseDown() {
            if(!isKeyDown) {
                isMouseDown = true;

                Connector.Default.SendMouseDown(1);
            }
        }

        #endregion

        #region Whiteboard input

        /// <summary>
        /// Inverse of the storing formula in SendWhiteboard. Example with a 240×320 form: stored
        /// (0.75, 0.25) gives (0.25·240, (1 − 0.75)·320) = (60, 80).
        /// </summary>
        private Point TransformWhiteboardPoint(PointF pt) {
            return new Point((int)Math.Round(pt.Y * this.Width), (int)Math.Round((1.0f - pt.X) * this.Height));
        }

        private void SendWhiteboard(int x, int y) {
            // Points in the edge strips are dropped so the popup-toggle taps leave no marks; the
            // pen-up marker (−1, −1) lies outside both strips and passes.
            if(FirstRegion.Contains(x, y) || SecondRegion.Contains(x, y)) {
                return;
            }

            // Read before adding so the newest segment can be invalidated from the previous point
            // to this one.
            PointF lastPoint;

            if(whiteboardPendingPoints.Count > 0) {
                lastPoint = (PointF)whiteboardPendingPoints[whiteboardPendingPoints.Count - 1];
            } else {
                lastPoint = NullPointF;
            }

            lock(whiteboardPendingPoints) {
                if(x == -1 && y == -1) {
                    whiteboardPendingPoints.Add(NullPointF);
                } else {
                    // Stores the point as (1 − y/height, x/width); for (60, 80) on a 240×320 form
                    // that is (0.75, 0.25).
                    whiteboardPendingPoints.Add(new PointF(1.0f - (float)y / this.Height, (float)x / this.Width));
                }
            }

            // More than 20 waiting points forces a send, in addition to the flush timer.
            if(whiteboardPendingPoints.Count > 20) {
                FlushWhiteboard();
            }

            if (lastPoint.X != -1.0f && lastPoint.Y != -1.0f && x != -1 && y != -1) {
                Point point = TransformWhiteboardPoint(lastPoint);
                // Repaints only the new segment's bounding box, one pixel wider on the right and
                // bottom so the end pixels are included.
                this.Invalidate(Rectangle.FromLTRB(Math.Min(point.X, x), Math.Min(point.Y, y), Math.Max(point.X, x) + 1, Math.Max(point.Y, y) + 1));
            }
        }

        private void FlushWhiteboard() {
            // A single point (the one carried over from the last flush) is not sent alone, so the
            // timer sends nothing while no new points arrive.
            if(whiteboardPendingPoints.Count > 1) {
                PointF[] packetPoints;
                Packet packet;

                PointF lastPoint;

                lock(whiteboardPendingPoints) {
                    // The last point is kept and becomes the first point of the next batch, so the
                    // next packet's first segment joins this one.
                    lastPoint = (PointF)whiteboardPendingPoints[whiteboardPendingPoints.Count - 1];

                    // Each packet ends with a pen-up so its stroke does not join the next packet
                    // when they are drawn one after another.
                    whiteboardPendingPoints.Add(NullPointF);

                    packetPoints = (PointF[])whiteboardPendingPoints.ToArray(typeof(PointF));

                    whiteboardPendingPoints.Clear();
                    whiteboardPendingPoints.Add(lastPoint);
                }

                packet = new WhiteboardPacket(packetPoints);

                lock(pendingAckWhiteboardPacket.SyncRoot) {
                    // Queued before sending so the stroke is still drawn in the pending pen if the
                    // acknowledgement arrives quickly.
                    pendingAckWhiteboardPacket.Add(packet);
                }

                Connector.Default.SendPacket(packet);
            }
        }

        private void whiteboardFlushTimer_Tick(object sender, EventArgs e) {
            FlushWhiteboard();
        }

        private void DeinitializeWhiteboard() {
            if(whiteboardGraphics != null) {
                whiteboardGraphics.Dispose();
                whiteboardGraphics = null;
            }

            if(whiteboardBitmap != null) {
                whiteboardBitmap.Dispose();
                whiteboardBitmap = null;
            }
        }

        #endregion

        #region ACKs

        private void Connector_PacketAcknowledgement(object sender, PacketAcknowledgementEventArgs e) {
            if(e.Packet is WhiteboardPacket) {
                AcknowledgeWhiteboardPacket((WhiteboardPacket)e.Packet);
            }
        }

        #endregion

        #region Drawing

        private void DrawBackground(Graphics g, int width, int height) {
            // The embedded image is loaded on every call and stretched to the given size.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quanonor.PocketPC.Stylish.Client.background.gif");

            Bitmap backgroundBitmap = new Bitmap(stream);

            stream.Close();

            g.DrawImage(backgroundBitmap, new Rectangle(0, 0, width, height), new Rectangle(0, 0, backgroundBitmap.Width, backgroundBitmap.Height), GraphicsUnit.Pixel);

            backgroundBitmap.Dispose();
        }

        private void AcknowledgeWhiteboardPacket(WhiteboardPacket packet) {
            if(isClosing) {
                return;
            }

            // When the form's size has changed, the committed strokes are scaled into a new bitmap
            // of the current size.
            if(whiteboardBitmap != null) {
                if(this.Width != whiteboardBitmap.Width || this.Height != whiteboardBitmap.Height) {
                    // transfer bitmap to another

                    Bitmap newBitmap;
                    Graphics newGraphics;

                    newBitmap = new Bitmap(this.Width, this.Height);

                    newGraphics = Graphics.FromImage(newBitmap);

                    newGraphics.DrawImage(whiteboardBitmap, new Rectangle(0, 0, newBitmap.Width, newBitmap.Height), new Rectangle(0, 0, whiteboardBitmap.Width, whiteboardBitmap.Height), GraphicsUnit.Pixel);

                    whiteboardBitmap.Dispose();

                    whiteboardGraphics.Dispose();

                    whiteboardBitmap = newBitmap;

                    whiteboardGraphics = newGraphics;
                }
            }

            // Created lazily on the first acknowledgement, with the background already painted
            // under the strokes.
            if(whiteboardBitmap == null) {
                whiteboardBitmap = new Bitmap(this.Width, this.Height);
                whiteboardGraphics = Graphics.FromImage(whiteboardBitmap);

                DrawBackground(whiteboardGraphics, whiteboardBitmap.Width, whiteboardBitmap.Height);
            }

            lock(pendingAckWhiteboardPacket.SyncRoot) {
                if(pendingAckWhiteboardPacket.Contains(packet)) {
                    pendingAckWhiteboardPacket.Remove(packet);
                }
            }

            // An acknowledged packet's lines are drawn permanently in black onto whiteboardBitmap,
            // with each segment invalidated so OnPaint shows it.
            if(packet.Acknowledgement == Acknowledgement.Acknowledged) {
                Point lastPoint;
                lastPoint = NullPoint;

                Pen whiteboardPen = new Pen(Color.Black);

                foreach(PointF point in packet.Points) {
                    Point transformedPoint;

                    if(point.X != -1.0f && point.Y != -1.0f) {
                        transformedPoint = TransformWhiteboardPoint(point);

                        if (lastPoint.X != -1 && lastPoint.Y != -1) {
                            whiteboardGraphics.DrawLine(whiteboardPen, lastPoint.X, lastPoint.Y, transformedPoint.X, transformedPoint.Y);

                            this.Invalidate(Rectangle.FromLTRB(Math.Min(lastPoint.X, transformedPoint.X), Math.Min(lastPoint.Y, transformedPoint.Y), Math.Max(lastPoint.X, transformedPoint.X) + 1, Math.Max(lastPoint.Y, transformedPoint.Y) + 1));
                        }
                    } else {
						transformedPoint = NullPoint;
                    }

                    lastPoint = transformedPoint;
                }
            } else if(packet.Acknowledgement == Acknowledgement.Unacknowledged) {
                Point lastPoint;
                lastPoint = NullPoint;

                foreach(PointF point in packet.Points) {
                    Point transformedPoint;

                    if(point.X != -1.0f && point.Y != -1.0f) {
                        transformedPoint = TransformWhiteboardPoint(point);

                        if (lastPoint.X != -1 && lastPoint.Y != -1) {
                            this.Invalidate(Rectangle.FromLTRB(Math.Min(lastPoint.X, transformedPoint.X), Math.Min(lastPoint.Y, transformedPoint.Y), Math.Max(lastPoint.X, transformedPoint.X) + 1, Math.Max(lastPoint.Y, transformedPoint.Y) + 1));
                        }
                    } else {
                        transformedPoint = NullPoint;
                    }

                    lastPoint = transformedPoint;
                }
            }
        }

        /// <summary>
        /// Layers committed strokes, then sent-but-unacknowledged packets, then unsent points, the
        /// last two in the pending pen. lastPoint carries across lists, so the unsent points, which
        /// begin with the carried-over point, continue the last packet's stroke.
        /// </summary>
        private void DrawWhiteboard(Graphics g) {
            Point lastPoint;
            lastPoint = NullPoint;

            Pen pendingPen = new Pen(Color.FromArgb(unchecked((int)0xFF999999)));

            if(whiteboardBitmap != null) {
                g.DrawImage(whiteboardBitmap, 0, 0);
            }

            lock(pendingAckWhiteboardPacket.SyncRoot) {
                if(pendingAckWhiteboardPacket.Count > 0) {
                    foreach(WhiteboardPacket packet in pendingAckWhiteboardPacket) {
                        foreach(PointF point in packet.Points) {
                            Point transformedPoint;

                            if(point.X != -1.0f && point.Y != -1.0f) {
                                transformedPoint = TransformWhiteboardPoint(point);

                                if (lastPoint.X != -1 && lastPoint.Y != -1) {
                                    g.DrawLine(pendingPen, lastPoint.X, lastPoint.Y, transformedPoint.X, transformedPoint.Y);
                                }
                            } else {
                                transformedPoint = NullPoint;
                            }

                            lastPoint = transformedPoint;
                        }
                    }
                }
            }

            if(whiteboardPendingPoints.Count > 0) {
                foreach(PointF point in whiteboardPendingPoints) {
                    Point transformedPoint;

                    if(point.X != -1.0f && point.Y != -1.0f) {
                        transformedPoint = TransformWhiteboardPoint(point);

                        if (lastPoint.X != -1 && lastPoint.Y != -1) {
                            g.DrawLine(pendingPen, lastPoint.X, lastPoint.Y, transformedPoint.X, transformedPoint.Y);
                        }
                    } else {
                        transformedPoint = NullPoint;
                    }

                    lastPoint = transformedPoint;
                }
            }

            pendingPen.Dispose();
        }

        #endregion

        private void SendMouseUp() {
            if(!isKeyDown) {
                isMouseDown = false;

                Connector.Default.SendMouseUp(1);
            }
        }

        /// <summary>
        /// Down, Enter and Up press buttons 1, 2 and 3 on the host; isKeyDown suppresses the stylus
        /// button while one of them is held, and other keys leave it as it is.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e) {
			// Other keys leave the flag unchanged.
			isKeyDown |= e.KeyCode == Keys.Down || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Up;

            if(e.KeyCode == Keys.Down) {
                Connector.Default.SendMouseDown(1);
            } else if(e.KeyCode == Keys.Enter) {
                Connector.Default.SendMouseDown(2);
            } else if(e.KeyCode == Keys.Up) {
                Connector.Default.SendMouseDown(3);
            }
        }

        private void MainForm_KeyUp(object sender, KeyEventArgs e) {
            // Releasing any of the three keys clears the flag, even if another of them is still
            // held.
            isKeyDown &= e.KeyCode != Keys.Down && e.KeyCode != Keys.Enter && e.KeyCode != Keys.Up;

            if(e.KeyCode == Keys.Down) {
                Connector.Default.SendMouseUp(1);
            } else if(e.KeyCode == Keys.Enter) {
                Connector.Default.SendMouseUp(2);
            } else if(e.KeyCode == Keys.Up) {
                Connector.Default.SendMouseUp(3);
            }
        }

        #region Shortcut icons

        /// <summary>
        /// Indices are fixed and used elsewhere: 0 close, 1 connect, 2 mouse, 3 whiteboard, 4
        /// relative, 5 absolute. Only 4 and 5 have selected images.
        /// </summary>
        private void InitializeShortcutIcons() {
            ArrayList icons = new ArrayList();
            
            icons.Add(new ShortcutIcon(new Rectangle(200, 280, 32, 32), "Quanonor.PocketPC.Stylish.Client.close.gif", string.Empty, Color.Black, new EventHandler(CloseIcon_Clicked)));
            
            icons.Add(new ShortcutIcon(new Rectangle(200, 240, 32, 32), "Quanonor.PocketPC.Stylish.Client.connect.gif", string.Empty, Color.FromArgb(unchecked((int)0xFF66CCFF)), new EventHandler(ConnectionsIcon_Clicked)));
            
            icons.Add(new ShortcutIcon(new Rectangle(200, 200, 32, 32), "Quanonor.PocketPC.Stylish.Client.mouse.gif", string.Empty, Color.Fuchsia, new EventHandler(MouseIcon_Clicked)));

            icons.Add(new ShortcutIcon(new Rectangle(200, 160, 32, 32), "Quanonor.PocketPC.Stylish.Client.whiteboard.gif", string.Empty, Color.Peru, new EventHandler(WhiteboardIcon_Clicked)));
            
            icons.Add(new ShortcutIcon(new Rectangle(8, 239, 28, 73), "Quanonor.PocketPC.Stylish.Client.relative.gif", "Quanonor.PocketPC.Stylish.Client.relative2.gif", Color.Chartreuse, new EventHandler(RelativeIcon_Clicked)));

            icons.Add(new ShortcutIcon(new Rectangle(8, 163, 28, 76), "Quanonor.PocketPC.Stylish.Client.absolute.gif", "Quanonor.PocketPC.Stylish.Client.absolute2.gif", Color.Chartreuse, new EventHandler(AbsoluteIcon_Clicked)));

            shortcutIcons = (ShortcutIcon[])icons.ToArray(typeof(ShortcutIcon));

            // Relative is selected at start to match isAbsolute being false.
            shortcutIcons[4].IsSelected = true;
        }

        private void ConnectionsIcon_Clicked(object sender, EventArgs args) {
            ConnectionsDialog dialog = new ConnectionsDialog();

            // The window leaves its maximized state while the dialog is shown and is maximized
            // again afterwards.
            this.WindowState = FormWindowState.Normal;

            if(DialogResult.OK == dialog.ShowDialog()) {
                Connector.Default.Connect(new System.Net.IPEndPoint(dialog.IPAddress, 61000));
            }
            dialog.Dispose();

            this.WindowState = FormWindowState.Maximized;
        }

        private void CloseIcon_Clicked(object sender, EventArgs args) {
            Close();
        }

        private void MouseIcon_Clicked(object sender, EventArgs args) {
            inputMode = InputMode.Mouse;

            // Five zero-length relative moves are sent when switching to mouse mode.
            for (int i = 0; i < 5; i++)
            {
                Connector.Default.SendMouseInput(false, 0, 0);
            }

            // Selection is restored from isAbsolute because whiteboard mode cleared both.
            shortcutIcons[4].IsSelected = !isAbsolute;
            shortcutIcons[5].IsSelected = isAbsolute;

            Invalidate();
        }

        private void WhiteboardIcon_Clicked(object sender, EventArgs args) {
            // Clicking whiteboard while already in it clears the board: five clear commands go to
            // the host, and the local bitmap is repainted with the background.
            if(inputMode == InputMode.Whiteboard) {
                for (int i = 0; i < 5; i++)
                {
                    Connector.Default.SendClearWhiteboard();
                }

                if (whiteboardGraphics != null)
                {
                    DrawBackground(whiteboardGraphics, whiteboardBitmap.Width, whiteboardBitmap.Height);
                    Invalidate();
                }
            } else {
                inputMode = InputMode.Whiteboard;

                for (int i = 0; i < 5; i++)
                {
                    // Entering whiteboard mode sends five empty whiteboard packets.
                    Connector.Default.SendPacket(new WhiteboardPacket(new PointF[0]));
                }
            }

            shortcutIcons[4].IsSelected = false;
            shortcutIcons[5].IsSelected = false;

            Invalidate();
        }

        private void AbsoluteIcon_Clicked(object sender, EventArgs args) {
            if(inputMode == InputMode.Mouse) {
                isAbsolute = true;

                shortcutIcons[4].IsSelected = false;
                shortcutIcons[5].IsSelected = true;

                // Setting IsPopup also repaints, so the new selection appears at once.
                IsPopup = true;
            }
        }

        private void RelativeIcon_Clicked(object sender, EventArgs args) {
            if(inputMode == InputMode.Mouse) {
                isAbsolute = false;

                shortcutIcons[4].IsSelected = true;
                shortcutIcons[5].IsSelected = false;

                IsPopup = true;
            }
        }

        #endregion

        #region Nested class: ShortcutIcon

        /// <summary>
        /// An icon with fixed bounds, a normal and an optional selected image, a background color
        /// and a click handler; MainForm draws and hit-tests it.
        /// </summary>
        private class ShortcutIcon : IDisposable {
            private static ImageAttributes DefaultImageAttributes = new ImageAttributes();
            private static Pen BorderPen = new Pen(Color.DarkGray);

            private Rectangle bounds;
            private Bitmap bitmap;
            private Bitmap selectedBitmap;
            private Color backgroundColor;
            private EventHandler onClicked;
            private bool isSelected;

            static ShortcutIcon() {
                // Cyan pixels in the icon images are drawn transparent.
                DefaultImageAttributes.SetColorKey(Color.Cyan, Color.Cyan);
            }

            public ShortcutIcon(Rectangle bounds, string resourceName, string selectedResourceName, Color backgroundColor, EventHandler onClicked) {
                this.bounds = bounds;
                this.backgroundColor = backgroundColor;
                this.onClicked = onClicked;

                if (resourceName != null && resourceName.Length > 0)
                {
                    Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                    bitmap = new Bitmap(fs);
                    fs.Close();
                } else {
                    bitmap = null;
                }

                if (selectedResourceName != null && selectedResourceName.Length > 0) {
                    Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream(selectedResourceName);
                    selectedBitmap = new Bitmap(fs);
                    fs.Close();
                } else {
                    selectedBitmap = null;
                }

                this.isSelected = false;
            }

            ~ShortcutIcon() {
                Dispose(false);
            }

            #region IDisposable

            public void Dispose() {
                Dispose(true);
            }

            /// <summary>
            /// Only an explicit Dispose frees the bitmaps; the finalizer path leaves them alone.
            /// </summary>
            public virtual void Dispose(bool disposing) {
                if(disposing) {
                    if (bitmap != null)
                    {
                        bitmap.Dispose();
                        bitmap = null;
                    } 
                    if(selectedBitmap != null) {
                        selectedBitmap.Dispose();
                        selectedBitmap = null;
                    }
                }
            }

            #endregion

            public Rectangle Bounds {
                get { return bounds; }
            }

            public virtual bool IsSelected {
                get { return isSelected; }
                set { isSelected = value; }
            }

            public void Click() {
                if(onClicked != null) {
                    onClicked(this, EventArgs.Empty);
                }
            }

            public void Draw(Graphics g) {
                using(SolidBrush backgroundBrush = new SolidBrush(backgroundColor)) {
                    g.FillRectangle(backgroundBrush, bounds);
                }

                // A selected icon uses its selected image, falling back to the normal image, and
                // an icon without any image gets a border instead.
                if(!IsSelected) {
                    if (bitmap != null)
                    {
                        g.DrawImage(bitmap, bounds, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, DefaultImageAttributes);
                    }
                    else
                    {
                        g.DrawRectangle(BorderPen, bounds);
                    }
                } else {
                    if(selectedBitmap != null) {
                        g.DrawImage(selectedBitmap, bounds, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, DefaultImageAttributes);
                    } else if (bitmap != null) {
                        g.DrawImage(bitmap, bounds, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, DefaultImageAttributes);
                    } else {
                        g.DrawRectangle(BorderPen, bounds);
                    }
                }
            }
        }

        #endregion

        public enum InputMode {
            Mouse,
            Whiteboard
        }

        private ShortcutIcon[] shortcutIcons;

        private void MainForm_Load(object sender, EventArgs e) {
            // Answering No to the disclaimer closes the form before it is ever maximized.
            if(Settings.Default.ShowDisclaimer) {
                DisclaimerForm disclaimerForm = new DisclaimerForm();

                if(DialogResult.No == disclaimerForm.ShowDialog()) {
                    disclaimerForm.Dispose();
                    Close();
                    return;
                }

                disclaimerForm.Dispose();
            }

            if(Settings.Default.ShowWelcomeScreen) {
                WelcomeForm welcomeForm = new WelcomeForm();

                welcomeForm.ShowDialog();
                welcomeForm.Dispose();

                // The welcome screen is shown once; the setting is saved as false right away.
                Settings.Default.ShowWelcomeScreen = false;
                Settings.Default.Save();
            }

            this.WindowState = FormWindowState.Maximized;
        }

        private void broadcastTimer_Tick(object sender, EventArgs e) {
            // Called every 2000 ms for as long as the form runs.
            Connector.Default.Broadcast();
        }
    }
}
