/*
 * Runs a requested program as a CGI-style child process and turns its output into an HTTP
 * response. DoServe first calls Run, which starts either the requested ".exe" or the configured
 * interpreter, passes request details in environment variables and writes any POST body to its
 * input. DoServe then reads all standard output and splits it at the first blank line. The part
 * above becomes extra header lines and the rest is sent as the body with a computed
 * Content-length.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using MohicanCommon;

namespace MohicanModule.PHP
{
    class ResponseDynamic : ResponseBase
    {
        #region Attributes

        /// <summary>
        /// Set by Run and read or closed by DoServe, so Run must finish successfully before any of
        /// these are used.
        /// </summary>
        private Process proc;
        private StreamWriter sw;
        private StreamReader sr;
        private StreamReader err;        

        #endregion

        #region Constructors

        public ResponseDynamic()
        {
        }

        #endregion

        #region AbstractFunctionImplementations

        public override SendRetVal DoServe(ModuleDataExchange ModDataExch)
        {           
            SendRetVal ServerRV;
            // Run returns false both when the requested path resolves outside the web root and
            // when starting the process throws.
            if (!Run(ModDataExch))
            {
                return SendRetVal.REQUEST_RESPONSE_DEAD;
            }
            // The read blocks until the program closes its output. When fewer than 100 bytes of
            // room remain, the buffer doubles from its initial one million bytes.
            var res = new byte[1000000];
            var sum = 0;
            while (true)
            {
                if (sum + 100 > res.Length)
                {
                    Array.Resize(ref res, res.Length * 2);
                }
                var rdlen = sr.BaseStream.Read(res, sum, 100);
                if (rdlen == 0) break;
                sum += rdlen;
            }
            sr.Close();
            proc.Close();

            // Trims the buffer to the bytes actually read, so every later index and length refers
            // to real output only.
            Array.Resize(ref res, sum);
            ClearHeader();
            try
            {
                AddStringToHeader("HTTP/" + ModDataExch.ReqInfo.CommandHighVerNum + "." + ModDataExch.ReqInfo.CommandLowVerNum + " 200 OK");
                AddItemToHeader("Date", DateTime.Now.ToString("r"));
                AddItemToHeader("Server", ModDataExch.ServerSoftwareName);
                if (ModDataExch.ReqInfo.ParamHost != "") AddItemToHeader("Host", ModDataExch.ReqInfo.ParamHost);
                AddItemToHeader("Connection", Connection2String(ModDataExch.ReqInfo.ConnectionType));
                var i = 0;
                var lineStart = 0;
                // Each CRLF-terminated line becomes a header line. The loop stops at the first
                // CRLF that is followed by another CRLF. For "A: b\r\n\r\nX", the loop adds "A: b"
                // at i=4 and breaks, and then i becomes 8, giving a body of length 1.
                for (; i + 1 < res.Length; i++)
                {
                    if ((res[i] == '\r') && (res[i + 1] == '\n'))
                    {
                        var line = Encoding.UTF8.GetString(res, lineStart, i - lineStart);
                        AddStringToHeader(line);
                        lineStart = i + 2;
                        if ((i + 3 < res.Length) &&
                            (res[i] == '\r') && (res[i + 1] == '\n') &&
                            (res[i + 2] == '\r') && (res[i + 3] == '\n'))
                        {
                            break;
                        }
                    }
                }
                // Skips the CRLFCRLF so that i points at the first body byte. If no blank line was
                // found, i starts near the end of the buffer and len goes negative, which the next
                // lines clamp to 0, so the whole output is treated as headers.
                i += 4;
                var len = res.Length - i;
                if (len < 0) len = 0;
                AddItemToHeader("Content-length", len.ToString());
                EndHeader();
                ServerRV = SendHeader();
                if (ServerRV != SendRetVal.OK)
                {
                    return ServerRV;
                }
                var buffer = new byte[len];
                // When len is positive, res.Length - len equals i, so the body is everything after
                // the blank line.
                Array.Copy(res, res.Length - len, buffer, 0, len);


                if (len > 0)
                {
                    ServerRV = SendData(buffer, buffer.Length);
                    if (ServerRV != SendRetVal.OK)
                    {
                        return ServerRV;
                    }
                }
            }
            catch
            {
                // Any failure while building or sending ends here, whether or not the header was
                // already sent.
                return SendRetVal.UNKNOWN_ERROR;
            }

            return SendRetVal.OK;
        }

        #endregion

        #region PrivateFunctions

        private bool Run(ModuleDataExchange ModDataExch)
        {
            try
            {
                proc = new Process();
                ProcessStartInfo pi;
                // Only the resolved path is checked against the root; the program or interpreter
                // is started only if this passes.
                if (!IsInsideRoot(ConfigInformation.WWWRoot, ConfigInformation.WWWRoot + ModDataExch.ReqInfo.CommandQueryFile))
                {
                    return false;
                }
                // The check is case-sensitive. Any other file is started through the interpreter
                // given in Parameters, with no arguments. The interpreter finds the script through
                // SCRIPT_FILENAME, which is relative to the working directory set below.
                if (ModDataExch.ReqInfo.CommandQueryFile.EndsWith(".exe"))
                {
                    pi = new ProcessStartInfo(ConfigInformation.WWWRoot + ModDataExch.ReqInfo.CommandQueryFile);
                }
                else
                {
                    pi = new ProcessStartInfo(Parameters["interpreter"]);
                }
                pi.UseShellExecute = false;
                pi.RedirectStandardInput = true;
                pi.RedirectStandardOutput = true;
                pi.RedirectStandardError = true;
                pi.CreateNoWindow = true;
                pi.WorkingDirectory = ConfigInformation.WWWRoot;
                var ev = pi.EnvironmentVariables;
                ev.Add("WIN_CODE_PAGE", Encoding.Default.WebName);
                ev.Add("HTTP_ACCEPT", ModDataExch.ReqInfo.ParamAccept);
                ev.Add("HTTP_ACCEPT_LANGUAGE", ModDataExch.ReqInfo.ParamAcceptLanguage);
                ev.Add("HTTP_CACHE_CONTROL", "no-cache");
                ev.Add("HTTP_CONNECTION", Connection2String(ModDataExch.ReqInfo.ConnectionType));
                ev.Add("HTTP_HOST", ModDataExch.ReqInfo.ParamHost);
                ev.Add("HTTP_REFERER", ModDataExch.ReqInfo.ParamReferer);
                ev.Add("HTTP_USER_AGENT", ModDataExch.ReqInfo.ParamUserAgent);
                ev.Add("REMOTE_ADDR", GetRemoteHost());
                ev.Add("REMOTE_PORT", GetRemotePort());
                ev.Add("SERVER_NAME", ConfigInformation.ServerName);
                ev.Add("SERVER_PORT", ConfigInformation.ServerPort.ToString());
                ev.Add("SERVER_SOFTWARE", ModDataExch.ServerSoftwareName);
                ev.Add("UNIQUE_ID", Guid.NewGuid().ToString());
                ev.Add("GATEWAY_INTERFACE", "CGI/1.1");
                ev.Add("SERVER_PROTOCOL", "HTTP/" + ModDataExch.ReqInfo.CommandHighVerNum + "." + ModDataExch.ReqInfo.CommandLowVerNum);
                ev.Add("REDIRECT_STATUS", "200");
                ev.Add("SCRIPT_FILENAME", "./" + ModDataExch.ReqInfo.CommandQueryFile);
                ev.Add("SCRIPT_NAME", ModDataExch.ReqInfo.CommandQueryFile);
                ev.Add("PATH_TRANSLATED", ConfigInformation.WWWRoot + ModDataExch.ReqInfo.CommandQueryFile);
                // Every method other than GET is described to the program as POST, but a body is
                // written only for an actual POST.
                if (ModDataExch.ReqInfo.CommandName == "GET")
                {
                    ev.Add("REQUEST_METHOD", "GET");
                    ev.Add("QUERY_STRING", ModDataExch.ReqInfo.CommandQueryParameters);
                    ev.Add("REQUEST_URI",
                           ModDataExch.ReqInfo.CommandQueryFile + "?" + ModDataExch.ReqInfo.CommandQueryParameters);
                }
                else
                {
                    ev.Add("REQUEST_METHOD", "POST");
                    ev.Add("QUERY_STRING", ModDataExch.ReqInfo.CommandQueryParameters);
                    ev.Add("CONTENT_TYPE", ModDataExch.ReqInfo.ParamContentType);
                    ev.Add("CONTENT_LENGTH", ModDataExch.ReqInfo.ParamContentLength.ToString());
                    ev.Add("REQUEST_URI",
                           ModDataExch.ReqInfo.CommandQueryFile + "?" + ModDataExch.ReqInfo.CommandQueryParameters);
                }
                proc.StartInfo = pi;
                proc.Start();
                sw = proc.StandardInput;
                sr = proc.StandardOutput;
                err = proc.StandardError;
                // The error stream is drained in the background, so a program that writes much to
                // it never blocks on a full pipe.
                err.BaseStream.CopyToAsync(Stream.Null).ContinueWith(t => err.Close());
                sw.AutoFlush = true;

                if (ModDataExch.ReqInfo.CommandName == "POST")
                {
                    try
                    {
                        sw.BaseStream.Write(ModDataExch.PostData, 0, ModDataExch.PostData.Length);
                    }
                    catch (IOException)
                    {
                        // The program ended without reading the whole body; its output is still served.
                    }
                }
                // Closing the input gives the program end-of-file, so a program reading its body
                // until the end can finish.
                sw.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, and the root gets a trailing separator. This
        /// stops "C:\www2\x" from matching root "C:\www". A path such as "C:\www\..\secret"
        /// resolves to "C:\secret" and is rejected. An empty root means the current directory, and
        /// the comparison ignores case.
        /// </summary>
        private static bool IsInsideRoot(string root, string path)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
