// Stand-in for the web server's common library: a parsed request and what a module is handed.
namespace MohicanCommon
{
    /// <summary>
    /// A parsed request; a header that the request lacks is "".
    /// </summary>
    public class RequestInfo
    {
        public string CommandName { get; set; } = "";
        public string CommandQueryFile { get; set; } = "";
        public string CommandQueryParameters { get; set; } = "";
        public int CommandHighVerNum { get; set; }
        public int CommandLowVerNum { get; set; }
        public string ParamHost { get; set; } = "";
        public string ParamAccept { get; set; } = "";
        public string ParamAcceptLanguage { get; set; } = "";
        public string ParamReferer { get; set; } = "";
        public string ParamUserAgent { get; set; } = "";
        public string ParamContentType { get; set; } = "";
        public int ParamContentLength { get; set; }
        public ConnectionType ConnectionType { get; set; }
    }

    /// <summary>
    /// What the server hands a module for one request.
    /// </summary>
    public class ModuleDataExchange
    {
        public RequestInfo ReqInfo { get; set; } = new RequestInfo();
        public string ServerSoftwareName { get; set; } = "";
        public byte[] PostData { get; set; } = new byte[0];
    }
}
