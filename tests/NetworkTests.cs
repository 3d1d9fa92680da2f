/*
 * Tests socket framing, HTTP request handling and a script-run web server over loopback.
 * FramedPacketsBothWays links a listening SocketThread to a connecting one and sends header-tagged
 * payloads both ways. It then closes the server side and checks that the client reports an error.
 * WebConnectionServesRequests fires each request from a helper thread while the test thread wraps
 * the received context in a WebConnection and asserts on it. ScriptExecutableAnswersARequest packs
 * a script that runs its own listener, waits until that listener is up, then requests from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Automation;
using Automation.WebServer;
using Drabevan.Reflection;
using Automation_Internals;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Binding to port 0 makes the system choose an unused port, and the listener is stopped at
        /// once so the caller can bind that port itself.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 10 ms, about three seconds, and returns quietly on timeout,
            // so the assertions that follow report the failure.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(10);
        }

        [Fact]
        public void FramedPacketsBothWays()
        {
            int port = FreePort();
            var server = SocketThread.NewListen(port, IPAddress.Loopback);
            SocketThread accepted = null;
            var atServer = new List<SocketThread.Packet>();
            var atClient = new List<SocketThread.Packet>();
            // The handlers are attached before Run so no packet is missed, and accepted is set
            // last, so waiting on it passes only once the socket is receiving.
            server.ClientConnected += (s, socket) =>
            {
                socket.PacketReceived += (o, p) => { lock (atServer) atServer.Add(p); };
                socket.Run();
                accepted = socket;
            };
            var client = SocketThread.NewConnect("127.0.0.1", port);
            client.PacketReceived += (o, p) => { lock (atClient) atClient.Add(p); };
            Exception lost = null;
            // Set when the client's socket fails, which the test later uses to detect that the
            // server side closed the connection.
            client.SocketError += (o, e) => lost = e;
            WaitFor(() => accepted != null);

            // 3000 bytes whose values wrap through 0 to 255, so a multi-kilobyte frame must arrive
            // whole and in order.
            byte[] large = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            // The value written before the sends is read back unchanged after them.
            client.Performance = 50;
            client.Send(7, large);
            client.Send(8, new byte[] { 1 });
            // A zero-length payload checks that an empty frame still carries its header.
            client.Send(5, new byte[0]);
            client.Send(9, Encoding.UTF8.GetBytes("third"));
            Assert.Equal(50, client.Performance);
            client.Performance = 1;
            WaitFor(() => atServer.Count == 4);
            // Once all four packets have arrived, nothing may be left queued on the client.
            Assert.Equal(0, client.SendQueueCount);
            // Headers 7, 8, 5, 9 in that order show frames are delivered in send order.
            Assert.Equal(new byte[] { 7, 8, 5, 9 }, atServer.Select(p => p.Header));
            Assert.Equal(large, atServer[0].Data);
            Assert.Empty(atServer[2].Data);
            Assert.Equal("third", Encoding.UTF8.GetString(atServer[3].Data));
            // Each received packet names the accepted socket as its source.
            Assert.Same(accepted, atServer[0].Source);
            Assert.True(accepted.LastReceive > DateTime.Now.AddSeconds(-10));
            Assert.Equal(IPAddress.Loopback, accepted.RemoteEndPoint.Address);

            accepted.Send(1, Encoding.UTF8.GetBytes("reply"));
            WaitFor(() => atClient.Count == 1);
            Assert.Equal("reply", Encoding.UTF8.GetString(atClient[0].Data));

            // Closing both server-side sockets is what makes the client raise SocketError below.
            accepted.StopAndClose();
            server.StopAndClose();
            WaitFor(() => lost != null);
            Assert.NotNull(lost);
            // After Stop and Close the client must report not running and hand back no socket.
            client.Stop();
            client.Close();
            WaitFor(() => !client.Running);
            Assert.False(client.Running);
            Assert.Null(client.GetSocket());
        }

        static HttpListener Listen(out string prefix)
        {
            // HttpListener prefixes must end with a slash, and the port comes from FreePort.
            prefix = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return listener;
        }

        static HttpWebResponse Request(string url, string method, string body, string type = "application/x-www-form-urlencoded")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Redirects are not followed so a 302 reply can be inspected as it is.
            request.AllowAutoRedirect = false;
            // Under Mono a kept-alive connection can lose its reply when the listener stops at once.
            request.KeepAlive = false;
            // A body is written as UTF-8 under the given content type, and a null body sends none.
            if (body != null)
            {
                request.ContentType = type;
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (var s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        static string Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        [Fact]
        public void WebConnectionServesRequests()
        {
            string prefix;
            var listener = Listen(out prefix);
            try
            {
                // GetResponse blocks until the server side answers, so the request runs on its own
                // thread while this thread accepts the context. It wraps the context in a
                // WebConnection, lets the answer delegate act on it and closes it to send the
                // reply. Bodies starting with "<" go as text/xml and all others as form data.
                Func<Action<WebConnection>, string, string, string, HttpWebResponse> serve = (answer, path, method, body) =>
                {
                    var pending = listener.BeginGetContext(null, null);
                    HttpWebResponse response = null;
                    var client = new Thread(() => response = Request(prefix + path, method, body, body != null && body.StartsWith("<") ? "text/xml" : "application/x-www-form-urlencoded"));
                    client.Start();
                    var ctx = listener.EndGetContext(pending);
                    var connection = new WebConnection(ctx.Request, ctx.Response);
                    answer(connection);
                    connection.Close();
                    // Joining after Close ensures response has been assigned before it is
                    // returned.
                    client.Join();
                    return response;
                };

                var got = serve(c =>
                {
                    Assert.True(c.IsGET);
                    Assert.False(c.IsPOST);
                    Assert.Equal(prefix + "page?Name=Ann&x=1", c.URL);
                    Assert.Equal("/page?Name=Ann&x=1", c.RawURL);
                    Assert.Equal("/page", c.URI.AbsolutePath);
                    // Field names match regardless of case: "name" and "NAME" both find "Name".
                    Assert.True(c.FieldExists("name"));
                    // A missing field yields an empty string rather than null.
                    Assert.Equal("", c.GetField("missing"));
                    // Non-ASCII text read back intact shows the output is sent as UTF-8.
                    c.Output = "héllo " + c.GetField("NAME");
                }, "page?Name=Ann&x=1", "GET", null);
                Assert.Equal("héllo Ann", Read(got));

                // The body's a overrides the query's a, b exists only in the query and survives,
                // and "+", "%20" and "%3F" decode to spaces and "?".
                serve(c =>
                {
                    Assert.True(c.IsPOST);
                    Assert.Equal("first name x?", c.GetField("a"));
                    Assert.Equal("keep", c.GetField("b"));
                    Assert.Equal("3", c.GetField("c"));
                }, "form?a=query&b=keep", "POST", "a=first+name%20x%3F&c=3").Close();

                // An XML body is exposed raw through PostData and is not parsed into fields.
                serve(c =>
                {
                    Assert.Equal("<doc a=\"1\"/>", c.PostData);
                    Assert.False(c.FieldExists("a"));
                }, "xml", "POST", "<doc a=\"1\"/>").Close();

                // A Bitmap set as ImageOutput is sent as PNG, and the decoded image keeps its
                // width of 3.
                got = serve(c => c.ImageOutput = new Bitmap(3, 2), "img", "GET", null);
                Assert.Equal("image/png", got.ContentType);
                Assert.Equal(3, new Bitmap(got.GetResponseStream()).Width);
                got.Close();

                got = serve(c => c.Redirect = prefix + "elsewhere", "old", "GET", null);
                Assert.Equal(HttpStatusCode.Redirect, got.StatusCode);
                Assert.Equal(prefix + "elsewhere", got.Headers["Location"]);
                got.Close();

                // Calling DoOutput and then Close still sends the body only once.
                got = serve(c => { c.Output = "once"; c.DoOutput(); }, "twice", "GET", null);
                Assert.Equal("once", Read(got));
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void ScriptExecutableAnswersARequest()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            Interpretor script;
            // The prefix becomes the script's args[0]; the script serves one request and stops,
            // and the interpreter comes back through script.
            var exe = new VirtualExecutable(new[] { prefix }, false, Packer.Pack("#main=\r\nvar listener = new HttpListener()\r\nlistener.Prefixes.Add(args[0])\r\nlistener.Start()\r\n" +
                "var ctx = listener.GetContext()\r\nvar con = new WebConnection(ctx.Request, ctx.Response)\r\ncon.Output = \"Hello \" + con.GetField(\"name\")\r\ncon.Close()\r\nlistener.Stop()\r\n"), out script);
            var running = exe.ExecuteAsync();
            // Mono's listener can fail on a connection that arrives while it is starting.
            WaitFor(() => { try { return ((HttpListener)script.GetVariable("listener")).IsListening; } catch { return false; } });
            string answer = Read(Request(prefix + "?name=Script", "GET", null));
            // Gives the script up to five seconds to finish after answering.
            running.Join(5000);
            Assert.Equal("Hello Script", answer);
        }
    }
}
