/*
 * Defines the callback signature for packet acknowledgement notifications.
 */
namespace Quanonor.PocketPC.Stylish.Client {
	public delegate void PacketAcknowledgementEventHandler(object sender,PacketAcknowledgementEventArgs e);
}
