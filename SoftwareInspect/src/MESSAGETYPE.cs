/*
 * Numeric codes that name message kinds; every nonzero value is a distinct power of two.
 */
namespace SoftwareInspect
{
    public enum MESSAGETYPE
    {
        ENDINSPECT_MSGTYPE = 0,
        INIVERSION_MSGTYPE = 1,
        STARTINSPECT_MSGTYPE = 256,
        INSPECTRESULT_MSGTYPE = 512,
        EXITINSPECT_MSGTYPE = 1024,
        CHECKMAC_MSGTYPE = 2048,
        WEB_STOP_MSGTYPE = 4096,
        /// <summary>
        /// 收到web开启推送报警声音
        /// </summary>
        WEB_START_MSGTYPE = 16384,
        /// <summary>
        /// 8192 falls between WEB_STOP and WEB_START in value, though it is listed last.
        /// </summary>
        WEB_RESULT_MSGTYPE = 8192
    }
}
