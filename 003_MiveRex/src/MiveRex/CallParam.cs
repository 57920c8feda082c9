namespace MiveRex
{
    /// <summary>
    /// One command from the parent and the key its return code is kept under.
    /// </summary>
    class CallParam
    {
        public string cmd;
        public uint returnCodeKey;
    }
}
