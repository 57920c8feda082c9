/*
 * Names each monitor status with a fixed integer code, running contiguously from 0 to 26.
 */
namespace ReqRespDNClient
{
    public enum eMonitorStatus
    {
        /// <summary>
        /// Zero is the default of any unassigned eMonitorStatus, so an uninitialized status reads
        /// as msUNKNOWN.
        /// </summary>
        msUNKNOWN = 0,
        msOK = 1,
        msALERT = 2,
        msERROR = 3,
        msCANTMONITOR = 4,
        msRUNNING = 5,
        msDISABLED_U = 6,
        msINIT = 7,
        msPAUSING = 8,
        msUNLICENSED = 9,
        msSKIPPINGACTIONS = 10,
        msCANTMONITORNOW = 11,
        msTRAINING = 12,
        msMAINTENANCE_U = 13,
        msWRONG_EDITION = 14,
        msEXCLUSION_PERIOD = 15,
        msDEPENDENCY_NOT_MET = 16,
        msALERT_GREEN = 17,
        msALERT_RED = 18,
        msSUPPRESSED_ALERT = 19,
        msUNACKNOWLEDGED = 20,
        msSUPPRESSED_ERROR = 21,
        msSERVER_DISABLED_U = 22,
        msOWNING_SATELLITE_DISCONNECTED = 23,
        msUNACKNOWLEDGED_RED = 24,
        msUNACKNOWLEDGED_GREEN = 25,
        /// <summary>
        /// Highest code, one above msUNACKNOWLEDGED_GREEN; renumbering any member changes what an
        /// integer cast yields.
        /// </summary>
        msLAST_VALUE = 26
    }
}
