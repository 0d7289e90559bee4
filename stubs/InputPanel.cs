// Stand-in for the Pocket PC soft keyboard (Microsoft.WindowsCE.Forms.InputPanel of the .NET
// Compact Framework), which no package serves for the desktop framework. A desktop has a real
// keyboard, so this only keeps the state that ConnectionsDialog sets.
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		private bool enabled;

		public bool Enabled
		{
			get { return this.enabled; }
			set { this.enabled = value; }
		}
	}
}
