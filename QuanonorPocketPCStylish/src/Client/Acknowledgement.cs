using System.Net.Sockets;

namespace Quanonor.PocketPC.Stylish.Client {
	/// <summary>
	/// An Acknowledgement specifies the status of packet
	/// </summary>
	public enum Acknowledgement {
		/// <summary>
		/// Pending - packet is not sent yet
		/// </summary>
		Pending=0,
		/// <summary>
		/// The packet is acknowledged by server
		/// </summary>
		Acknowledged=1,
		/// <summary>
		/// The packet is not acknowledged by server
		/// </summary>
		Unacknowledged=2
	};
}
