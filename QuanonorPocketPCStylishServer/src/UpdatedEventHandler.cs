namespace Quanonor.PocketPC.Stylish.Server
{
	/// <summary>
	/// Signature for handlers told which part of the whiteboard changed.
	/// </summary>
	public delegate void UpdatedEventHandler(object sender, UpdatedEventArgs e);
}
