// Stand-in for the web server's common library: the enums that a module uses.
namespace MohicanCommon
{
    /// <summary>
    /// The outcome of serving a response.
    /// </summary>
    public enum SendRetVal
    {
        OK,
        REQUEST_RESPONSE_DEAD,
        UNKNOWN_ERROR
    }

    /// <summary>
    /// What becomes of the connection after the response.
    /// </summary>
    public enum ConnectionType
    {
        KeepAlive,
        Close
    }
}
