// Stand-in for the web server's common library: the server's settings, set by the host at start.
namespace MohicanCommon
{
    /// <summary>
    /// The server's settings.
    /// </summary>
    public static class ConfigInformation
    {
        /// <summary>The web root, with no trailing separator.</summary>
        public static string WWWRoot { get; set; }
        public static string ServerName { get; set; }
        public static int ServerPort { get; set; }
    }
}
