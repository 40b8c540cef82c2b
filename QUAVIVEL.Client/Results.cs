namespace QUAVIVEL.Client
{
    /// <summary>
    /// Result codes of the registration calls, as MessageDescriptor values: the COMMAND_* errors
    /// are shared by every call (8:0:0:30001 ...), the DATACZ_* codes are the success of one
    /// request (8:0:0:50000 + k).
    /// </summary>
    public enum Results : ulong
    {
        COMMAND_USE_ERROR = 2251799813715249,
        COMMAND_RUNTIME_ERROR = 2251799813715250,
        COMMAND_CZNIC_ERROR = 2251799813715251,
        COMMAND_SQL_ERROR = 2251799813715252,
        COMMAND_CZNIC_EXCEPTION = 2251799813715253,
        COMMAND_ACCESS_DENIED = 2251799813715254,

        DATACZ_CONTACTCHECK_SUCCESS = 2251799813735249,
        DATACZ_CONTACTWHOIS_SUCCESS = 2251799813735250,
        DATACZ_CONTACTQUERY_SUCCESS = 2251799813735260
    }
}
