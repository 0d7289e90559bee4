/*
 * Abstract base for outgoing messages: each packet holds a command byte fixed at construction,
 * plus an acknowledgement state and sequence number that callers may change later. Subclasses
 * supply the bytes through WriteTo.
 */
using System.IO;

namespace Quanonor.PocketPC.Stylish.Client {
	public abstract class Packet {
		private Acknowledgement acknowledgement;
		private byte command;
		private int sequenceNumber;

		/// <summary>
		/// New packets start out Pending with a sequence number of 0.
		/// </summary>
		public Packet(byte command) {
			this.acknowledgement = Acknowledgement.Pending;

			this.command = command;

			this.sequenceNumber = 0;
		}

		public Acknowledgement Acknowledgement {
			get {
				return acknowledgement;
			}

			set {
				acknowledgement = value;
			}
		}

		/// <summary>
		/// Read-only, so the command cannot change after construction.
		/// </summary>
		public byte Command {
			get {
				return command;
			}
		}

		public int SequenceNumber {
			get {
				return sequenceNumber;
			}

			set {
				sequenceNumber = value;
			}
		}

		public abstract void WriteTo(BinaryWriter writer);
	}
}
