using System;
using System.IO;

namespace MiveRex.MMF
{
	/// <summary>
	/// A view of the shared memory, read and written as a stream.
	/// </summary>
	public class MapViewStream : Stream
	{
		private Stream m_view;

		/// <summary>
		/// The view is not checked; a null view fails on the first member used.
		/// </summary>
		public MapViewStream(Stream view)
		{
			m_view = view;
		}

		/// <summary>
		/// Every member passes straight to the view, with no buffering or position of its own, so
		/// Position is the view's position.
		/// </summary>
		public override bool CanRead { get { return m_view.CanRead; } }
		public override bool CanSeek { get { return m_view.CanSeek; } }
		public override bool CanWrite { get { return m_view.CanWrite; } }
		public override long Length { get { return m_view.Length; } }
		public override long Position { get { return m_view.Position; } set { m_view.Position = value; } }
		public override void Flush() { m_view.Flush(); }
		public override long Seek(long offset, SeekOrigin origin) { return m_view.Seek(offset, origin); }
		public override void SetLength(long value) { m_view.SetLength(value); }
		public override int Read(byte[] buffer, int offset, int count) { return m_view.Read(buffer, offset, count); }
		public override void Write(byte[] buffer, int offset, int count) { m_view.Write(buffer, offset, count); }
	}//end of definition segment
}//end of namespace segment
