using System;
using System.Collections;
using System.Drawing;

namespace Quanonor.PocketPC.Stylish.Server
{
	/// <summary>
	/// The strokes drawn from the client, as normalized 0..1 points; (-1,-1) ends a stroke. Used
	/// on the UI thread only, where the Receiver hands on its datagrams.
	/// </summary>
	public class Whiteboard
	{
		public static readonly Whiteboard Default = new Whiteboard();

		private ArrayList points = new ArrayList();

		public event UpdatedEventHandler Updated;

		public PointF[] GetStrokes()
		{
			return (PointF[])points.ToArray(typeof(PointF));
		}

		/// <summary>
		/// Appends the points and reports the rectangle around the real ones.
		/// </summary>
		public void AddPoints(PointF[] newPoints)
		{
			float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;

			foreach (PointF point in newPoints)
			{
				points.Add(point);
				if (point.X != -1 && point.Y != -1)
				{
					left = Math.Min(left, point.X);
					top = Math.Min(top, point.Y);
					right = Math.Max(right, point.X);
					bottom = Math.Max(bottom, point.Y);
				}
			}

			if (left <= right)
				OnUpdated(RectangleF.FromLTRB(left, top, right, bottom));
		}

		public void Clear()
		{
			points.Clear();
			OnUpdated(new RectangleF(0, 0, 1, 1));
		}

		private void OnUpdated(RectangleF rectangle)
		{
			if (Updated != null)
				Updated(this, new UpdatedEventArgs(rectangle));
		}
	}
}
