/*
 * Lets the user choose a desktop computer to connect to. The user can pick one of the neighbors
 * discovered by Connector.Default or type an IP address or host name. The list is filled on load,
 * and the timer adds newly discovered computers to it once a second. Selecting a row copies its
 * address into the text box. When the dialog closes with OK, the Closing handler turns the text
 * box content into the IPAddress property and cancels the close if it cannot. A Cancel close skips
 * that lookup and leaves IPAddress null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using System.Collections;
using System.Net;

namespace Quanonor.PocketPC.Stylish.Client
{
	/// <summary>
	/// Connection dialog
	/// </summary>
	public class ConnectionsDialog : System.Windows.Forms.Form
	{
		private ListView availableComputersListView;
		private Button connectButton;
		private Button cancelButton;
		private MainMenu mainMenu;
		private ColumnHeader nameColumnHeader;
		private ColumnHeader addressColumnHeader;

		private static readonly Font RegularFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
		private static readonly Brush RegularFontBrush = new SolidBrush(Color.Black);
		private static readonly Font BoldFont = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold);
		private static readonly Brush BoldFontBrush = new SolidBrush(Color.Navy);
		private static readonly Brush RulerBrush = new SolidBrush(Color.FromArgb(0x333333));
		private InputPanel inputPanel;
		private System.Windows.Forms.Timer refreshTimer;
		private TextBox computerTextBox;
		private Label computerLabel;
		private IPAddress ipAddress;

		public ConnectionsDialog()
		{
			this.InitializeComponent();
			// OK is the default result, so closing the form any way other than the Cancel button
			// goes through the address lookup in the Closing handler.
			this.DialogResult = DialogResult.OK;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The timer is not held in a components container, so it is disposed explicitly
				// here.
				this.refreshTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.availableComputersListView = new System.Windows.Forms.ListView();
			this.nameColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.addressColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.connectButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.computerTextBox = new System.Windows.Forms.TextBox();
			this.computerLabel = new System.Windows.Forms.Label();
			this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
			this.refreshTimer = new System.Windows.Forms.Timer();
			// 
			// availableComputersListView
			// 
			this.availableComputersListView.Columns.Add(this.nameColumnHeader);
			this.availableComputersListView.Columns.Add(this.addressColumnHeader);
			this.availableComputersListView.FullRowSelect = true;
			this.availableComputersListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.availableComputersListView.Location = new System.Drawing.Point(8, 24);
			this.availableComputersListView.Size = new System.Drawing.Size(224, 104);
			this.availableComputersListView.View = System.Windows.Forms.View.Details;
			this.availableComputersListView.SelectedIndexChanged += new System.EventHandler(this.availableComputersListView_SelectedIndexChanged);
			// 
			// nameColumnHeader
			// 
			this.nameColumnHeader.Text = "Name";
			this.nameColumnHeader.Width = 100;
			// 
			// addressColumnHeader
			// 
			this.addressColumnHeader.Text = "IP Address";
			this.addressColumnHeader.Width = 106;
			// 
			// connectButton
			// 
			this.connectButton.Location = new System.Drawing.Point(72, 160);
			this.connectButton.Size = new System.Drawing.Size(76, 20);
			this.connectButton.Text = "&Connect";
			this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(156, 160);
			this.cancelButton.Size = new System.Drawing.Size(76, 20);
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// computerTextBox
			// 
			this.computerTextBox.Location = new System.Drawing.Point(72, 136);
			this.computerTextBox.Size = new System.Drawing.Size(160, 19);
			this.computerTextBox.Text = "";
			this.computerTextBox.LostFocus += new System.EventHandler(this.computerTextBox_LostFocus);
			this.computerTextBox.GotFocus += new System.EventHandler(this.computerTextBox_GotFocus);
			// 
			// computerLabel
			// 
			this.computerLabel.Location = new System.Drawing.Point(8, 138);
			this.computerLabel.Size = new System.Drawing.Size(64, 20);
			this.computerLabel.Text = "Computer:";
			// 
			// refreshTimer
			// 
			this.refreshTimer.Enabled = true;
			this.refreshTimer.Interval = 1000;
			this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
			// 
			// ConnectionsDialog
			// 
			this.Controls.Add(this.computerLabel);
			this.Controls.Add(this.computerTextBox);
			this.Controls.Add(this.connectButton);
			this.Controls.Add(this.availableComputersListView);
			this.Controls.Add(this.cancelButton);
			this.Menu = this.mainMenu;
			this.MinimizeBox = false;
			this.Text = "Connections";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ConnectionsDialog_Closing);
			this.Load += new System.EventHandler(this.ConnectionsDialog_Load);
			this.Paint += new PaintEventHandler(ConnectionsDialog_Paint);

		}

		private void ConnectionsDialog_Paint(object sender, PaintEventArgs e)
		{
			e.Graphics.DrawString("Available computers", BoldFont, BoldFontBrush, 8, 8);
			e.Graphics.DrawString("Stylish Pocket PC component will probe for Stylish Desktop component via UDP port 61000 every two seconds. You can also specify IP address or hostname for manual connection.", RegularFont, new SolidBrush(Color.FromArgb(unchecked((int)0xFFcc0000))), new RectangleF(8, 192, 224, 72));
		}


		private void connectButton_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void ConnectionsDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// a cancelled dialog connects to nothing, so its computer is not looked up
			if (this.DialogResult == DialogResult.Cancel)
			{
				return;
			}
			try
			{
				this.ipAddress = IPAddress.Parse(this.computerTextBox.Text);
			}
			catch
			{
				try
				{
					this.ipAddress = Dns.Resolve(this.computerTextBox.Text).AddressList[0];
				}
				catch
				{
					// Cancelling the close keeps the dialog open so the user can correct the
					// entry.
					e.Cancel = true;
					MessageBox.Show(string.Format("Unable to resolve host \"{0}\"", this.computerTextBox.Text), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				}
			}
		}

		public IPAddress IPAddress
		{
			get
			{
				return this.ipAddress;
			}
		}

		private void ConnectionsDialog_Load(object sender, System.EventArgs e)
		{
			// build list of neighbors
			Connector.Neighbor[] neighbors = Connector.Default.GetNeighbors();
			
			this.availableComputersListView.BeginUpdate();
			this.availableComputersListView.Items.Clear();
			foreach (Connector.Neighbor neighbor in neighbors)
			{
				this.availableComputersListView.Items.Add(ConnectionsDialog.CreateListViewItem(neighbor));
			}
			this.availableComputersListView.EndUpdate();

			// GetNeighbors returns a sorted array, so the proposed default is the neighbor with
			// the lowest name, and for equal names the lowest address.
			if (neighbors.Length > 0)
			{
				this.computerTextBox.Text = neighbors[0].EndPoint.Address.ToString();
			}
		}

		private string GetSelectedIPAddress() 
		{
			// Returns the address column of the first selected row, or null when no row is
			// selected.
			if (this.availableComputersListView.SelectedIndices.Count > 0 && this.availableComputersListView.SelectedIndices[0] >= 0)
			{
				int index = this.availableComputersListView.SelectedIndices[0];
				return this.availableComputersListView.Items[index].SubItems[1].Text;
			}
			else
			{
				return null;
			}
		}

		private void availableComputersListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.computerTextBox.Text = this.GetSelectedIPAddress();
		}

		private void computerTextBox_GotFocus(object sender, System.EventArgs e)
		{
			this.inputPanel.Enabled = true;
		}

		private void computerTextBox_LostFocus(object sender, System.EventArgs e)
		{
			this.inputPanel.Enabled = false;
		}

		private void refreshTimer_Tick(object sender, System.EventArgs e)
		{
			// build list of neighbors
			ArrayList newNeighbors = new ArrayList(Connector.Default.GetNeighbors());
			// Each address already shown removes the matching neighbor from newNeighbors, so only
			// unseen addresses are appended. Rows are never removed or renamed here.
			foreach (ListViewItem item in this.availableComputersListView.Items)
			{
				foreach (Connector.Neighbor neighbor in newNeighbors)
				{
					if (item.SubItems[1].Text.Equals(neighbor.EndPoint.Address.ToString()))
					{
						newNeighbors.Remove(neighbor);
						// Leaving the inner loop right after Remove is required, because
						// continuing to enumerate a modified ArrayList throws.
						break;
					}
				}
			}
			foreach (Connector.Neighbor neighbor in newNeighbors)
			{
				this.availableComputersListView.Items.Add(ConnectionsDialog.CreateListViewItem(neighbor));
			}
		}

		private static ListViewItem CreateListViewItem(Connector.Neighbor neighbor)
		{
			// Column order must match the headers: name first, address second.
			// GetSelectedIPAddress and the refresh comparison both read the address as
			// SubItems[1].
			string[] items = new string[2];
			items[0] = neighbor.Name;
			items[1] = neighbor.EndPoint.Address.ToString();
			return new ListViewItem(items);
		}
	}
}
