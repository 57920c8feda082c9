using DotNet.Client;
using System.Security.Principal;

namespace QuadaNia
{
    /// <summary>
    /// Numbered event codes the probe reports. Each value is explicit, so a code keeps its number
    /// if members are reordered; append new codes rather than renumbering.
    /// </summary>
    public enum eventID
    {
        // failure to get probe parameters
        eGET_PARAM_FAILED = 1,

        eINIT_FAILED = 2,

        // operation timed out
        eTIMEOUT = 3,

        eMISSING_PARAMS = 4,

        // bad command line parameters
        eBAD_COMMANDLINE = 5,

        eLOGON_FAILED = 6,

        // logged in
        eLOGGED_ON = 7,

        eCONNECTED = 8,

        // citrix connection failed
        eCONNECT_FAILED = 9,

        // got an exception
        eEXCEPTION = 10,

        // started
        eSTARTED = 11,

        /// <summary>
        /// The ticket could not be resolved.
        /// </summary>
        eCANT_RESOLVE_TICKET = 12,

        // unable to launch probe
        eCANT_LAUNCH_PROBE = 13,

        // probe timed out waiting for citrix to respond
        eTIMED_OUT_WAITING_FOR_PROBE = 14,

        // unable to communicate w/service
        eCANT_CONTACT_SERVICE = 15,

        /// <summary>
        /// 16 and 17 bracket initialization, as 18 and 19 do for its citrix part.
        /// </summary>
        eINITIALIZE_BEGIN = 16,

        eINITIALIZE_END = 17,

        // citrix initialization has started
        eCITRIXINIT_BEGIN = 18,

        // citrix initialization is complete
        eCITRIXINIT_END = 19,
    }
}
