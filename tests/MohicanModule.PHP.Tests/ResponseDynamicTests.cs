/*
 * Exercises ResponseDynamic end to end, the way the host does. Each test writes shell scripts into
 * a temporary web root, and Serve runs DoServe on a real loopback socket and returns everything
 * the client received. Scripts with a .exe name are served with an empty interpreter, while
 * page.php is handed to an interpreter script. The tests check the status line, the headers, the
 * body, the returned SendRetVal, and what a script sees in its environment and standard input.
 * ConfigInformation.WWWRoot is static, so each test instance points it at its own directory in the
 * constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MohicanCommon;
using Xunit;

namespace MohicanModule.PHP.Tests
{
    /// <summary>
    /// Serves requests with ResponseDynamic over a loopback connection, as the host does.
    /// </summary>
    public class ResponseDynamicTests
    {
        /// <summary>
        /// Shell line that prints the program's Content-Type header and the blank line that ends
        /// its headers; the doubled backslashes leave \r\n for printf to expand.
        /// </summary>
        private const string Header = "printf 'Content-Type: text/plain\\r\\n\\r\\n'\n";
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public ResponseDynamicTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own temporary
            // directory with www as the web root.
            ConfigInformation.WWWRoot = Directory.CreateDirectory(Path.Combine(dir, "www")).FullName;
        }

        private void Script(string path, string text)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + text);
            // Owner read, write and execute let the script run directly through its #!/bin/sh
            // line.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        private SendRetVal Serve(string method, string target, string body, string interpreter, out string answer)
        {
            // Port 0 lets the system pick a free port, and connecting before AcceptSocket gives
            // the server-side socket that DoServe writes to.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            var socket = listener.AcceptSocket();
            listener.Stop();
            var response = new ResponseDynamic { ClientSocket = socket };
            response.Parameters["interpreter"] = interpreter;
            var parts = target.Split('?');
            // DoServe runs on a task so that a hang fails the assertion below instead of blocking
            // the test run.
            var serving = Task.Run(() => response.DoServe(new ModuleDataExchange
            {
                ServerSoftwareName = "Test",
                PostData = Encoding.UTF8.GetBytes(body),
                ReqInfo = new RequestInfo
                {
                    CommandName = method,
                    CommandQueryFile = parts[0],
                    CommandQueryParameters = parts.Length > 1 ? parts[1] : "",
                    CommandHighVerNum = 1,
                    CommandLowVerNum = 1,
                    ParamHost = "localhost",
                    ParamContentType = "text/plain",
                    ParamContentLength = body.Length,
                    ConnectionType = ConnectionType.Close
                }
            }));
            Assert.True(serving.Wait(TimeSpan.FromSeconds(30)), "DoServe did not return");
            // Closing the server side ends the stream, so ReadToEnd returns instead of waiting for
            // more data.
            socket.Close();
            answer = new StreamReader(client.GetStream()).ReadToEnd();
            return serving.Result;
        }

        [Fact]
        public void GetRunsProgramAndAnswersWithItsHeadersAndBody()
        {
            Script(Path.Combine(dir, "www", "hello.exe"), Header + "echo \"$REQUEST_METHOD $QUERY_STRING\"\n");
            Assert.Equal(SendRetVal.OK, Serve("GET", "/hello.exe?a=1&b=2", "", "", out var answer));
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", answer);
            Assert.Contains("Server: Test\r\nHost: localhost\r\nConnection: close\r\nContent-Type: text/plain\r\n", answer);
            // Content-length counts only the body: GET, a space, a=1&b=2 and the newline make 3 +
            // 1 + 7 + 1 = 12 bytes.
            Assert.EndsWith("\r\nContent-length: 12\r\n\r\nGET a=1&b=2\n", answer);
            // The script writes 200000 bytes to standard error before its headers, and DoServe
            // must still return OK with the body.
            Script(Path.Combine(dir, "www", "noisy.exe"), "head -c 200000 /dev/zero >&2\n" + Header + "echo done\n");
            Assert.Equal(SendRetVal.OK, Serve("GET", "/noisy.exe", "", "", out answer));
            Assert.EndsWith("\r\n\r\ndone\n", answer);
        }

        [Fact]
        public void PageRunsThroughInterpreter()
        {
            // The interpreter runs the file named by SCRIPT_FILENAME with sh, so page.php is
            // served without an execute bit.
            Script(Path.Combine(dir, "interpreter"), "exec /bin/sh \"$SCRIPT_FILENAME\"\n");
            File.WriteAllText(Path.Combine(dir, "www", "page.php"), Header + "echo page\n");
            Assert.Equal(SendRetVal.OK, Serve("GET", "/page.php", "", Path.Combine(dir, "interpreter"), out var answer));
            // The body "page\n" is 5 bytes.
            Assert.EndsWith("\r\nContent-length: 5\r\n\r\npage\n", answer);
        }

        [Fact]
        public void PostBodyReachesProgramAndOtherMethodsSendNone()
        {
            Script(Path.Combine(dir, "www", "post.exe"), Header + "echo \"$REQUEST_METHOD $CONTENT_TYPE $CONTENT_LENGTH\"\ncat\n");
            Serve("POST", "/post.exe", "name=Bo", "", out var answer);
            // The POST body reaches the script's standard input, and cat copies it after the
            // echoed line.
            Assert.EndsWith("\r\n\r\nPOST text/plain 7\nname=Bo", answer);
            Serve("PUT", "/post.exe", "name=Bo", "", out answer);
            // For PUT, cat prints nothing after the echoed line, so no body reaches standard
            // input.
            Assert.EndsWith("\r\n\r\nPOST text/plain 7\n", answer);
        }

        [Fact]
        public void PathOutsideRootRunsNothing()
        {
            Script(Path.Combine(dir, "outside.exe"), "touch ran\n");
            // /../outside.exe points one level above the web root; DoServe sends nothing and
            // reports the connection dead.
            Assert.Equal(SendRetVal.REQUEST_RESPONSE_DEAD, Serve("GET", "/../outside.exe", "", "", out var answer));
            Assert.Equal("", answer);
            Assert.False(File.Exists(Path.Combine(dir, "www", "ran")));
        }

        [Fact]
        public void FailedRunIsDeadAndOutputWithoutBlankLineHasNoBody()
        {
            // An interpreter path that does not exist makes the run fail, which is reported as
            // REQUEST_RESPONSE_DEAD.
            Assert.Equal(SendRetVal.REQUEST_RESPONSE_DEAD, Serve("GET", "/page.php", "", Path.Combine(dir, "none"), out _));
            Script(Path.Combine(dir, "www", "nobody.exe"), "printf 'X-Note: 1\\r\\nno blank line'\n");
            Serve("GET", "/nobody.exe", "", "", out var answer);
            // With no blank line, the output yields the X-Note header but no body, so
            // Content-length is 0.
            Assert.EndsWith("\r\nX-Note: 1\r\nContent-length: 0\r\n\r\n", answer);
        }
    }
}
