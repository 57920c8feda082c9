using System;

namespace MiveRex
{
    /// <summary>
    /// State of one PDF/JPG conversion, kept by URL and output type so a fresh output can be reused.
    /// </summary>
    class ReportStatus
    {
        public bool bInProgress = false;
        public string outputLocation = "";
        public DateTime finishedTime = DateTime.MinValue;
    }
}
