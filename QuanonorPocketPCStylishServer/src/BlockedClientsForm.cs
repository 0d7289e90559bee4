/*
 * Shows the blocked clients held by Receiver.Default, one row per client with its address and the
 * seconds left until it is unblocked. The rows are a snapshot taken on Load and are not refreshed
 * while the dialog is open. The static Show creates the form, waits in ShowDialog until it closes,
 * then disposes it.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Quanonor.PocketPC.Stylish.Server
{
	public class BlockedClientsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label rejectedClientLabel;
		private System.Windows.Forms.ListView rejectedClientsListView;
		private System.Windows.Forms.ColumnHeader ipAddressColumnHeader;
		private System.Windows.Forms.ColumnHeader timeToUnblockColumnHeader;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public BlockedClientsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
			this.rejectedClientLabel = new System.Windows.Forms.Label();
			this.rejectedClientsListView = new System.Windows.Forms.ListView();
			this.ipAddressColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.timeToUnblockColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// rejectedClientLabel
			// 
			this.rejectedClientLabel.Location = new System.Drawing.Point(8, 7);
			this.rejectedClientLabel.Name = "rejectedClientLabel";
			this.rejectedClientLabel.Size = new System.Drawing.Size(272, 22);
			this.rejectedClientLabel.TabIndex = 0;
			this.rejectedClientLabel.Text = "Following is the list of rejected clients:";
			// 
			// rejectedClientsListView
			// 
			this.rejectedClientsListView.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.rejectedClientsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																									   this.ipAddressColumnHeader,
																									   this.timeToUnblockColumnHeader});
			this.rejectedClientsListView.Location = new System.Drawing.Point(8, 22);
			this.rejectedClientsListView.Name = "rejectedClientsListView";
			this.rejectedClientsListView.Size = new System.Drawing.Size(274, 214);
			this.rejectedClientsListView.TabIndex = 1;
			this.rejectedClientsListView.View = System.Windows.Forms.View.Details;
			// 
			// ipAddressColumnHeader
			// 
			this.ipAddressColumnHeader.Text = "IP Address";
			this.ipAddressColumnHeader.Width = 150;
			// 
			// timeToUnblockColumnHeader
			// 
			this.timeToUnblockColumnHeader.Text = "Time to unblock";
			this.timeToUnblockColumnHeader.Width = 100;
			// 
			// BlockedClientsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(290, 243);
			this.Controls.Add(this.rejectedClientsListView);
			this.Controls.Add(this.rejectedClientLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BlockedClientsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Blocked Clients";
			this.Load += new System.EventHandler(this.BlockedClientsForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void BlockedClientsForm_Load(object sender, System.EventArgs e)
		{
			// BeginUpdate and EndUpdate hold off redrawing while the list is cleared and refilled.
			rejectedClientsListView.BeginUpdate();
			rejectedClientsListView.Items.Clear();

			ArrayList list = Receiver.Default.GetBlockedClients();
			// The foreach casts each element, so every entry returned must be a
			// Receiver.BlockedClient.
			foreach (Receiver.BlockedClient blockedClient in list)
				rejectedClientsListView.Items.Add(CreateBlockedClientListViewItem(blockedClient));

			rejectedClientsListView.EndUpdate();
		}

		private static ListViewItem CreateBlockedClientListViewItem(Receiver.BlockedClient client)
		{
			// Remaining time is LastBlock plus BlockDelay minus now. A client blocked at 10:00:00
			// with a five-minute delay and viewed at 10:03:20 shows 100 seconds. Once the delay
			// has passed, the value goes negative.
			return new ListViewItem(
				new string[] {
								client.Address.ToString(),
								String.Format("{0:F0} seconds", (client.LastBlock + Receiver.BlockDelay - DateTime.Now).TotalSeconds)});
		}

		public static void Show()
		{
			BlockedClientsForm blockedClientsForm = new BlockedClientsForm();
			blockedClientsForm.ShowDialog();
			blockedClientsForm.Dispose();
		}
	}
}
