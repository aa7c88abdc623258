// Stand-in for the web server's common library: the base of a module's response.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MohicanCommon
{
    /// <summary>
    /// Builds a response's header and sends it and the body on the client's connection.
    /// </summary>
    public abstract class ResponseBase
    {
        private readonly StringBuilder header = new StringBuilder();

        /// <summary>The module's settings.</summary>
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        /// <summary>The client's connection, set by the host before it calls DoServe.</summary>
        public Socket ClientSocket { get; set; }

        public abstract SendRetVal DoServe(ModuleDataExchange ModDataExch);

        protected void ClearHeader()
        {
            header.Clear();
        }

        protected void AddStringToHeader(string line)
        {
            header.Append(line).Append("\r\n");
        }

        protected void AddItemToHeader(string name, string value)
        {
            AddStringToHeader(name + ": " + value);
        }

        protected void EndHeader()
        {
            header.Append("\r\n");
        }

        protected SendRetVal SendHeader()
        {
            var data = Encoding.UTF8.GetBytes(header.ToString());
            return SendData(data, data.Length);
        }

        protected SendRetVal SendData(byte[] data, int length)
        {
            try
            {
                ClientSocket.Send(data, length, SocketFlags.None);
            }
            catch (SocketException)
            {
                return SendRetVal.REQUEST_RESPONSE_DEAD;
            }
            return SendRetVal.OK;
        }

        protected string GetRemoteHost()
        {
            return ((IPEndPoint)ClientSocket.RemoteEndPoint).Address.ToString();
        }

        protected string GetRemotePort()
        {
            return ((IPEndPoint)ClientSocket.RemoteEndPoint).Port.ToString();
        }

        protected static string Connection2String(ConnectionType type)
        {
            return type == ConnectionType.KeepAlive ? "Keep-Alive" : "close";
        }
    }
}
