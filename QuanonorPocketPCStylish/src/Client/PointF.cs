/*
 * A two-float point with settable X and Y, used for whiteboard points.
 */
namespace Quanonor.PocketPC.Stylish.Client {
	public struct PointF {
		private float x;
		private float y;

		public PointF(float x, float y) {
			this.x = x;
			this.y = y;
		}

		public float X {
			get { return x; }

			set { x = value; }
		}

		public float Y {
			get { return y; }

			set { y = value; }
		}
	}
}
