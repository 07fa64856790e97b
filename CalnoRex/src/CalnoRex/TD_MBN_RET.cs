namespace CalnoRex
{
    /// <summary>
    /// Results of the TD MBN library. 0 is left for the init error that WrapTDMBN reports.
    /// </summary>
    enum TD_MBN_RET : uint
    {
        SUCCESS = 1,
        PARAM = 2,
        APPID = 3,
        HANDLE = 4,
    }
}
