using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;

namespace testwebsv
{
	public class Program
	{
        // WebSV ROOT [PORT]
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string docroot = Path.GetFullPath(args[0]);
            string port = args.Length >= 2 ? args[1] : "80";

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        RequestGroup rg = new RequestGroup(docroot);
                        rg.req = context.Request;
                        rg.res = context.Response;
                        rg.myport = port;
                        rg.ReadRequest();
                        rg.SendResponse();
                    }
                    catch (Exception)
                    {
                        // a request that fails, such as a client gone mid-body: drop its connection, keep serving
                        context.Response.Abort();
                    }
                });
            }
        }
	}
}
