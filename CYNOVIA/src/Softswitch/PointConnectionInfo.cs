using System;

namespace CYNOVIA.Softswitch
{
	public class PointConnectionInfo
	{
		public readonly Point peerPoint;

		/// <summary> both input stream and output stream are accociated with stream index </summary>
		public int? StreamIndex { get; set; }
		public MediaDirection direction;

		public PointConnectionInfo(Point peerPoint, MediaDirection direction)
		{
			this.peerPoint = peerPoint;
			this.direction = direction;
		}

		/// <summary>
		/// Equality and the hash both depend only on the peer point, so the stream index and
		/// direction are ignored. Any non-PointConnectionInfo argument makes the cast throw.
		/// </summary>
		public override bool Equals(object obj)
		{
			return peerPoint.Equals(((PointConnectionInfo) obj).peerPoint);
		}

		public override int GetHashCode()
		{
			return peerPoint.GetHashCode();
		}
	}
}
