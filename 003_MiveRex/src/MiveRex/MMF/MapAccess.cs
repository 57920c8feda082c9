namespace MiveRex.MMF
{
	public enum MapAccess
	{
		FileMapCopy = 0x01,
		FileMapWrite = 0x02,
		FileMapRead = 0x04,
		/// <summary>
		/// FileMapAllAccess sets bits beyond the three named flags.
		/// </summary>
		FileMapAllAccess = 0x1F
	}//end of definition segment
}//end of namespace segment
