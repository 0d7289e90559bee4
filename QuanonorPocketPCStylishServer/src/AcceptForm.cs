/*
 * Asks whether to accept an incoming connection from one IP address. Accept closes the dialog with
 * DialogResult.Yes and Block closes it with No. Block is both AcceptButton and CancelButton, so
 * Enter and Escape both block. The note text is built from Receiver.BlockDelay, and the link opens
 * the blocked-client list as a further modal dialog.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;

namespace Quanonor.PocketPC.Stylish.Server
{
	public class AcceptForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label ipAddressLabel;
		private System.Windows.Forms.Label ipAddressTextLabel;
		private System.Windows.Forms.GroupBox groupBox;
		private System.Windows.Forms.Label notesLabel;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Button acceptButton;
		private System.Windows.Forms.LinkLabel rejectedClientListLinkLabel;
		private System.Windows.Forms.Button blockButton;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private IPAddress ipAddress = null;

		public AcceptForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// {0:F0} shows the delay as a whole number of minutes, so a five-minute BlockDelay
			// reads "5 minutes".
			notesLabel.Text = String.Format("If the connection is rejected, the initiator must wait for {0:F0} minutes before retrying the connection.", Receiver.BlockDelay.TotalMinutes);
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AcceptForm));
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.ipAddressLabel = new System.Windows.Forms.Label();
			this.ipAddressTextLabel = new System.Windows.Forms.Label();
			this.acceptButton = new System.Windows.Forms.Button();
			this.blockButton = new System.Windows.Forms.Button();
			this.groupBox = new System.Windows.Forms.GroupBox();
			this.notesLabel = new System.Windows.Forms.Label();
			this.rejectedClientListLinkLabel = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(264, 15);
			this.label1.TabIndex = 0;
			this.label1.Text = "Do you want to accept the following connection?";
			// 
			// pictureBox
			// 
			this.pictureBox.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox.Image")));
			this.pictureBox.Location = new System.Drawing.Point(16, 37);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(32, 32);
			this.pictureBox.TabIndex = 1;
			this.pictureBox.TabStop = false;
			// 
			// ipAddressLabel
			// 
			this.ipAddressLabel.Location = new System.Drawing.Point(56, 37);
			this.ipAddressLabel.Name = "ipAddressLabel";
			this.ipAddressLabel.Size = new System.Drawing.Size(64, 21);
			this.ipAddressLabel.TabIndex = 2;
			this.ipAddressLabel.Text = "IP Address:";
			this.ipAddressLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// ipAddressTextLabel
			// 
			this.ipAddressTextLabel.Location = new System.Drawing.Point(128, 37);
			this.ipAddressTextLabel.Name = "ipAddressTextLabel";
			this.ipAddressTextLabel.Size = new System.Drawing.Size(136, 21);
			this.ipAddressTextLabel.TabIndex = 3;
			// 
			// acceptButton
			// 
			this.acceptButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.acceptButton.Location = new System.Drawing.Point(112, 66);
			this.acceptButton.Name = "acceptButton";
			this.acceptButton.Size = new System.Drawing.Size(75, 22);
			this.acceptButton.TabIndex = 4;
			this.acceptButton.Text = "&Accept";
			// 
			// blockButton
			// 
			this.blockButton.DialogResult = System.Windows.Forms.DialogResult.No;
			this.blockButton.Location = new System.Drawing.Point(192, 66);
			this.blockButton.Name = "blockButton";
			this.blockButton.Size = new System.Drawing.Size(75, 22);
			this.blockButton.TabIndex = 4;
			this.blockButton.Text = "&Block";
			// 
			// groupBox
			// 
			this.groupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox.Location = new System.Drawing.Point(-1, 96);
			this.groupBox.Name = "groupBox";
			this.groupBox.Size = new System.Drawing.Size(286, 6);
			this.groupBox.TabIndex = 5;
			this.groupBox.TabStop = false;
			// 
			// notesLabel
			// 
			this.notesLabel.Location = new System.Drawing.Point(8, 111);
			this.notesLabel.Name = "notesLabel";
			this.notesLabel.Size = new System.Drawing.Size(272, 29);
			this.notesLabel.TabIndex = 6;
			// 
			// rejectedClientListLinkLabel
			// 
			this.rejectedClientListLinkLabel.Location = new System.Drawing.Point(8, 140);
			this.rejectedClientListLinkLabel.Name = "rejectedClientListLinkLabel";
			this.rejectedClientListLinkLabel.Size = new System.Drawing.Size(152, 22);
			this.rejectedClientListLinkLabel.TabIndex = 7;
			this.rejectedClientListLinkLabel.TabStop = true;
			this.rejectedClientListLinkLabel.Text = "See list of rejected clients";
			this.rejectedClientListLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.rejectedClientListLinkLabel_LinkClicked);
			// 
			// AcceptForm
			// 
			this.AcceptButton = this.blockButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.blockButton;
			this.ClientSize = new System.Drawing.Size(282, 162);
			this.Controls.Add(this.rejectedClientListLinkLabel);
			this.Controls.Add(this.notesLabel);
			this.Controls.Add(this.groupBox);
			this.Controls.Add(this.acceptButton);
			this.Controls.Add(this.ipAddressTextLabel);
			this.Controls.Add(this.ipAddressLabel);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.blockButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AcceptForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Accept Connection - Security Warning";
			this.ResumeLayout(false);

		}
		#endregion

		private void rejectedClientListLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			BlockedClientsForm.Show();
		}

		public IPAddress IPAddress
		{
			get
			{
				return ipAddress;
			}
			set
			{
				ipAddress = value;
				// Calling ToString on a null value throws, so the setter needs a non-null address.
				ipAddressTextLabel.Text = ipAddress.ToString();
			}
		}
	}
}
