using System;
using System.IO;
using System.Drawing;

namespace Quanonor.PocketPC.Stylish.Client {
	//
	// Summary:
	//     Paket for whiteboard drawing
	internal class WhiteboardPacket:Packet {
		//
		// Summary:
		//     Array of Points
		public readonly PointF[] Points;

		//
		// Summary:
		//     Constructor
		//
		// Parameters:
		//   points:
		//     The point array
		public WhiteboardPacket(PointF[] points):base(64) {
			// The array is stored as given, not copied.
			this.Points = points;
		}

		//
		// Summary:
		//     Writes packet's content in BinaryWriter
		//
		// Parameters:
		//   writer:
		//     BinaryWriter to write in
        public override void WriteTo(BinaryWriter writer) {
			// Layout is the point count, then X and Y as 4-byte floats for each point; 3 points
			// make 4 + 24 = 28 bytes.
			writer.Write(Points.Length);
			foreach(PointF point in Points) {
				writer.Write(point.X);
				writer.Write(point.Y);
			}
        }
	}
}
