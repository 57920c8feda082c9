using System;

namespace MiveRex.MMF
{
	[Flags()]
	public enum MapProtection
	{
		PageNone = 0x00,
		PageReadOnly = 0x02,
		PageReadWrite = 0x04,
		PageWriteCopy = 0x08,
		/// <summary>
		/// The Sec values sit in high bits, apart from the Page values, so both can be combined.
		/// </summary>
		SecImage = 0x1000000,
		SecReserve = 0x4000000,
		SecCommit = 0x8000000,
		SecNoCache = 0x10000000
	}//end of definition segment
}//end of namespace segment
