namespace ReqRespDNClient
{
    /// <summary>
    /// Request IDs of the server's collapsed request service. A Retrieve request sends
    /// &lt;DEXID&gt;id&lt;/DEXID&gt; and gets back the data kept under that DEXID; an XMLPackage request
    /// sends &lt;DEXID&gt;id&lt;/DEXID&gt;&lt;DATA&gt;xml&lt;/DATA&gt; back under it.
    /// </summary>
    public enum reqRespCollapsedCommand : uint
    {
        ReqService_SENDREQUEST_KeepAlive = 401,
        ReqService_SENDREQUEST_RetrieveMobileReportXML = 402,
        ReqService_SENDREQUEST_MobileESXXMLPackage = 403,
        ReqService_SENDREQUEST_RetrieveWMIRequestXML = 404,
        ReqService_SENDREQUEST_WMIResultXMLPackage = 405,
        ReqService_SENDREQUEST_RetrievePowerShellMonitorXML = 406,
        ReqService_SENDREQUEST_PowerShellMonitorXMLPackage = 407,
        ReqService_SENDREQUEST_RetrievePowerShellActionXML = 408
    }
}
