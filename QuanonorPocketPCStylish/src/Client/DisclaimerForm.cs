/*
 * Paints the disclaimer text above two buttons and reports the user's choice through DialogResult.
 * Agreeing returns Yes and saves whether to show the disclaimer next time. Disagreeing returns No
 * and saves nothing. With the control box turned off, these buttons are the form's only way to
 * close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quanonor.PocketPC.Stylish.Client
{
	/// <summary>
	/// Disclaimer form.
	/// </summary>
	public class DisclaimerForm : System.Windows.Forms.Form
	{
		private CheckBox doNotShowDisclaimerCheckBox;
		private Button agreeButton;
		private Button disagreeButton;

		public static readonly Font DefaultFont						= new Font(FontFamily.GenericSansSerif, 7, FontStyle.Regular);
		public static readonly Brush DefaultFontBrush				= new SolidBrush(Color.Black);
		public static readonly string Disclaimer					=
			"This program is provided 'AS IS' without warranty of any kind, either expressed implied, "
			+ "including, but not limited to, the implied warranties of merchantability and fitness for "
			+ "a particular purpose. The entire risk as to the quality and performance of the program is "
			+ "with you.\r\n\r\n"
			+ "In no event shall Quanonor Consultant Group be liable to you for any damages, "
			+ "including any lost profits, lost savings or other indirect, incidental or consequential "
			+ "damages arising out of the use or inability to use such program.\r\n\r\n"
			+ "By clicking \"I Agree\" button, you understand that this program serves solely as a tool "
			+ "to control your desktop from your mobile device. You also agree not to intervene operation "
			+ "of any other computers for any purpose.";

		public DisclaimerForm()
		{
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.doNotShowDisclaimerCheckBox = new System.Windows.Forms.CheckBox();
			this.agreeButton = new System.Windows.Forms.Button();
			this.disagreeButton = new System.Windows.Forms.Button();
			// 
			// doNotShowDisclaimerCheckBox
			// 
			this.doNotShowDisclaimerCheckBox.Location = new System.Drawing.Point(8, 248);
			this.doNotShowDisclaimerCheckBox.Size = new System.Drawing.Size(208, 20);
			this.doNotShowDisclaimerCheckBox.Text = "&Do not show disclaimer next time";
			// 
			// agreeButton
			// 
			this.agreeButton.Location = new System.Drawing.Point(8, 224);
			this.agreeButton.Text = "I &Agree";
			this.agreeButton.Click += new System.EventHandler(this.agreeButton_Click);
			// 
			// disagreeButton
			// 
			this.disagreeButton.Location = new System.Drawing.Point(160, 224);
			this.disagreeButton.Text = "I &Disagree";
			this.disagreeButton.Click += new System.EventHandler(this.disagreeButton_Click);
			// 
			// DisclaimerForm
			// 
			this.ControlBox = false;
			this.Controls.Add(this.agreeButton);
			this.Controls.Add(this.doNotShowDisclaimerCheckBox);
			this.Controls.Add(this.disagreeButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "Disclaimer";
			this.Load += new System.EventHandler(this.DisclaimerForm_Load);
			this.Paint += new PaintEventHandler(DisclaimerForm_Paint);
		}

		private void DisclaimerForm_Paint(object sender, PaintEventArgs e)
		{
			// The text wraps inside a 208-pixel-high rectangle that ends above the buttons at y
			// 224, and it uses the form's current width.
			e.Graphics.DrawString(DisclaimerForm.Disclaimer, DisclaimerForm.DefaultFont, DisclaimerForm.DefaultFontBrush, new Rectangle(8, 8, this.Width - 8, 208));
		}


		private void DisclaimerForm_Load(object sender, System.EventArgs e)
		{
		}

		private void agreeButton_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Yes;
			// The stored flag is the inverse of the checkbox, and it is saved at once, before the
			// form closes.
			Settings.Default.ShowDisclaimer = !this.doNotShowDisclaimerCheckBox.Checked;
			Settings.Default.Save();
			this.Close();
		}

		private void disagreeButton_Click(object sender, System.EventArgs e)
		{
			// Settings are left untouched, so the show flag keeps its previous value.
			this.DialogResult = DialogResult.No;
			this.Close();
		}
	}
}
