using System;
using System.IO.MemoryMappedFiles;

namespace MiveRex.MMF
{
	/// <summary>
	/// A named block of shared memory; the parent opens the same name to talk to this helper.
	/// </summary>
	public class MemoryMappedFile
	{
		private System.IO.MemoryMappedFiles.MemoryMappedFile m_map = null;

		public void Create(uint size, string name)
		{
			m_map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(name, size);
		}

		public MapViewStream MapView(MapAccess access, long offset, uint size)
		{
			MemoryMappedFileAccess mode = MemoryMappedFileAccess.ReadWrite;
			if (MapAccess.FileMapRead == access) mode = MemoryMappedFileAccess.Read;
			else if (MapAccess.FileMapCopy == access) mode = MemoryMappedFileAccess.CopyOnWrite;
			return new MapViewStream(m_map.CreateViewStream(offset, size, mode));
		}
	}//end of definition segment
}//end of namespace segment
