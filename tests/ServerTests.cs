using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace testwebsv
{
    // One server, started through Program.Main on a relative document root, for all tests
    public class ServerFixture
    {
        public string root;
        public HttpClient client;

        public ServerFixture()
        {
            string relroot = "websv-" + Guid.NewGuid().ToString("N");
            root = Path.GetFullPath(relroot);
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();

            Thread server = new Thread(() => Program.Main(new string[] { relroot, port }));
            server.IsBackground = true;
            server.Start();

            client = new HttpClient();
            client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            for (int i = 0; ; i++)
            {
                try
                {
                    client.GetAsync("").Result.Dispose();
                    break;
                }
                catch (AggregateException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private ServerFixture fx;

        public ServerTests(ServerFixture fixture)
        {
            fx = fixture;
        }

        private void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(fx.root, name), text);
        }

        private HttpResponseMessage Send(HttpMethod method, string url, string body = null)
        {
            HttpRequestMessage msg = new HttpRequestMessage(method, url);
            if (body != null)
                msg.Content = new StringContent(body);
            return fx.client.SendAsync(msg).Result;
        }

        // Sends the request as it is written, where HttpClient would tidy its URL
        private NetworkStream Raw(string request)
        {
            NetworkStream stream = new TcpClient("127.0.0.1", fx.client.BaseAddress.Port).GetStream();
            stream.Write(Encoding.ASCII.GetBytes(request));
            return stream;
        }

        private static string Text(HttpResponseMessage res)
        {
            return res.Content.ReadAsStringAsync().Result;
        }

        private static byte[] Bytes(HttpResponseMessage res)
        {
            return res.Content.ReadAsByteArrayAsync().Result;
        }

        [Fact]
        public void StaticFileAndFolderIndex()
        {
            Write("sub/index.html", "<p>index</p>");
            Write("a.txt", "hello text");

            Assert.Equal("<p>index</p>", Text(Send(HttpMethod.Get, "sub")));
            HttpResponseMessage res = Send(HttpMethod.Get, "a.txt");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("text/plain", res.Content.Headers.ContentType.MediaType);
            Assert.Equal("hello text", Text(res));

            string outside = fx.root + "-outside.txt";
            File.WriteAllText(outside, "outside");
            using (NetworkStream stream = Raw("GET /../" + Path.GetFileName(outside) + " HTTP/1.1\r\nHost: x\r\n\r\n"))
                Assert.StartsWith("HTTP/1.1 404", new StreamReader(stream).ReadLine());
        }

        [Fact]
        public void MimeTypeIgnoresCaseAndFallsBack()
        {
            Write("pic.PNG", "png");
            Write("data.xyz", "xyz");

            Assert.Equal("image/png", Send(HttpMethod.Get, "pic.PNG").Content.Headers.ContentType.MediaType);
            Assert.Equal("application/octet-stream", Send(HttpMethod.Get, "data.xyz").Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public void MissingFileIsNotFoundOrErrorPage()
        {
            HttpResponseMessage res = Send(HttpMethod.Get, "nope.txt");
            Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
            Assert.StartsWith("Not Found.", Encoding.Unicode.GetString(Bytes(res)));

            Write("error.html", "<h1>custom error</h1>");
            try
            {
                res = Send(HttpMethod.Get, "nope.txt");
                Assert.Equal("text/html", res.Content.Headers.ContentType.MediaType);
                Assert.Equal("<h1>custom error</h1>", Text(res));
            }
            finally
            {
                File.Delete(Path.Combine(fx.root, "error.html"));
            }
        }

        [Fact]
        public void HeadHasContentTypeAndNoBody()
        {
            Write("head.txt", "not sent");

            HttpResponseMessage res = Send(HttpMethod.Head, "head.txt");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("text/plain", res.Content.Headers.ContentType.MediaType);
            Assert.Empty(Bytes(res));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Head, "nope.txt").StatusCode);
        }

        [Fact]
        public void PutWritesAndDeleteRemoves()
        {
            string file = Path.Combine(fx.root, "put.txt");

            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Put, "put.txt", "new1").StatusCode);
            Assert.Equal("new1", File.ReadAllText(file));
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "put.txt", "new2").StatusCode);
            Assert.Equal("new2", File.ReadAllText(file));
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Put, "nodir/put.txt", "new3").StatusCode);

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "put.txt").StatusCode);
            Assert.False(File.Exists(file));
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "put.txt").StatusCode);
        }

        private const string EchoScript =
            "print \"Content-Type: text/plain\\nX-Test: yes\\n\\n\";\n" +
            "my $in = '';\n" +
            "read(STDIN, $in, $ENV{CONTENT_LENGTH}) if $ENV{CONTENT_LENGTH};\n" +
            "print \"Q=$ENV{QUERY_STRING} M=$ENV{REQUEST_METHOD} B=$in\";\n";

        [Fact]
        public void PerlScriptGetsQueryAndSendsHeaders()
        {
            Write("echo.pl", EchoScript);

            HttpResponseMessage res = Send(HttpMethod.Get, "echo.pl?x=1&y=2");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("text/plain", res.Content.Headers.ContentType.MediaType);
            Assert.Equal("yes", string.Join(",", res.Headers.GetValues("X-Test")));
            Assert.Equal("Q=x=1&y=2 M=GET B=", Text(res));
        }

        [Fact]
        public void PerlScriptReadsPostBody()
        {
            Write("echo.pl", EchoScript);
            Raw("POST /echo.pl HTTP/1.1\r\nHost: x\r\nContent-Length: 100\r\n\r\nname").Dispose();

            Assert.Equal("Q= M=POST B=name=abc", Text(Send(HttpMethod.Post, "echo.pl", "name=abc")));
        }

        [Fact]
        public void CgiRunsByItsShebangLine()
        {
            Write("p.cgi", "#!/usr/bin/perl\n" + EchoScript);
            Write("e.cgi", "#!/usr/bin/env perl\n" + EchoScript);

            Assert.Equal("Q=z=3 M=GET B=", Text(Send(HttpMethod.Get, "p.cgi?z=3")));
            Assert.Equal("Q=z=4 M=GET B=", Text(Send(HttpMethod.Get, "e.cgi?z=4")));
        }

        [Fact]
        public void CgiWithMissingInterpreterIsError()
        {
            Write("bad.cgi", "#!/nonexistent/prog\nprint 1;\n");

            HttpResponseMessage res = Send(HttpMethod.Get, "bad.cgi");
            Assert.Equal((HttpStatusCode)501, res.StatusCode);
            Assert.Equal("Error.", Encoding.Unicode.GetString(Bytes(res)));
        }
    }
}
