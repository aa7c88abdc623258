// Stand-in for the web server that loads this module: it serves one request a connection with it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MohicanCommon;
using MohicanModule.PHP;

namespace WebServer
{
    /// <summary>
    /// Listens on 127.0.0.1 and hands each request to ResponseDynamic: arguments WWWROOT PORT INTERPRETER.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ConfigInformation.WWWRoot = args[0];
            ConfigInformation.ServerPort = int.Parse(args[1]);
            ConfigInformation.ServerName = "localhost";
            var listener = new TcpListener(IPAddress.Loopback, ConfigInformation.ServerPort);
            listener.Start();
            while (true)
            {
                using (var socket = listener.AcceptSocket())
                {
                    try
                    {
                        var data = ReadRequest(new NetworkStream(socket));
                        var response = new ResponseDynamic { ClientSocket = socket };
                        response.Parameters["interpreter"] = args[2];
                        var target = data.ReqInfo.CommandQueryFile +
                                     (data.ReqInfo.CommandQueryParameters == "" ? "" : "?" + data.ReqInfo.CommandQueryParameters);
                        Console.WriteLine(data.ReqInfo.CommandName + " " + target + " -> " + response.DoServe(data));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        private static ModuleDataExchange ReadRequest(Stream stream)
        {
            var data = new ModuleDataExchange { ServerSoftwareName = "WebServer" };
            var info = data.ReqInfo;
            info.ConnectionType = ConnectionType.Close;
            var words = ReadLine(stream).Split(' ');
            info.CommandName = words[0];
            var query = words[1].IndexOf('?');
            info.CommandQueryFile = query < 0 ? words[1] : words[1].Substring(0, query);
            info.CommandQueryParameters = query < 0 ? "" : words[1].Substring(query + 1);
            var version = words[2].Substring(5).Split('.');
            info.CommandHighVerNum = int.Parse(version[0]);
            info.CommandLowVerNum = int.Parse(version[1]);
            for (var line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                var colon = line.IndexOf(':');
                var value = line.Substring(colon + 1).Trim();
                switch (line.Substring(0, colon).ToLowerInvariant())
                {
                    case "host": info.ParamHost = value; break;
                    case "accept": info.ParamAccept = value; break;
                    case "accept-language": info.ParamAcceptLanguage = value; break;
                    case "referer": info.ParamReferer = value; break;
                    case "user-agent": info.ParamUserAgent = value; break;
                    case "content-type": info.ParamContentType = value; break;
                    case "content-length": info.ParamContentLength = int.Parse(value); break;
                }
            }
            data.PostData = new byte[info.ParamContentLength];
            stream.ReadExactly(data.PostData);
            return data;
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (var b = stream.ReadByte(); b != '\n' && b != -1; b = stream.ReadByte())
            {
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }
    }
}
