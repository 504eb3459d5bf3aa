using System;

namespace TimeScale
{
	/// <summary>
	/// A time tag. Such a tag will be created at a pixel position with a corresponding date/time and it may be labeled with text.
	/// </summary>
	public struct Tag
	{
		/// <summary>
		/// Pixel offset.
		/// </summary>
		public int pixel;
		/// <summary>
		/// Date/time at which to place tag.
		/// </summary>
		public DateTime dt;
		/// <summary>
		/// Initialize a Tag.
		/// </summary>
		/// <param name="px">Pixel offset.</param>
		/// <param name="dt">Date/time at which to place tag.</param>
		public Tag(int px, DateTime dt)
		{
			// The pixel is absolute within the time scale, and its dt is the exact tag time.
			pixel = px;
			this.dt = dt;
		}
	}
}
