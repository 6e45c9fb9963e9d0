using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;

namespace FlowVision.Helper
{
    /// <summary>
    /// The page's server on http://localhost:{Port}/. /{Controller}/{Action} calls that method of
    /// the Controllers class, its arguments taken by name from the query string or a form body
    /// ("" when missing); any other path is a file under Web/ beside the exe.
    /// </summary>
    class HttpServerHelper
    {
        public int Port;
        private readonly HttpListener listener = new HttpListener();

        public void Start()
        {
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Start();
            // Accepting runs on a background thread, so it never keeps the process alive. Each
            // request goes to the thread pool, so a slow action does not hold up the next
            // GetContext.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                // Only a path of exactly two segments can name an action; "/Device/Add" looks up
                // FlowVision.Controllers.Device. GetMethod is case-sensitive, and an overloaded
                // name throws AmbiguousMatchException, which the catch below turns into an aborted
                // connection.
                Type controller = path.Length == 2 ? Type.GetType("FlowVision.Controllers." + path[0]) : null;
                MethodInfo action = controller?.GetMethod(path[1]);
                byte[] body;
                if (action != null)
                {
                    body = Encoding.UTF8.GetBytes(Call(controller, action, context.Request) ?? "");
                    response.ContentType = "application/json; charset=utf-8";
                }
                else
                {
                    // The root path "/" trims to one empty segment and serves index.html. Any path
                    // that names no action, including a two-segment one, is looked up as a file.
                    string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web", path[0] == "" ? "index.html" : string.Join("/", path));
                    if (!File.Exists(file))
                    {
                        response.StatusCode = 404;
                        response.Close();
                        return;
                    }
                    body = File.ReadAllBytes(file);
                    response.ContentType = MimeMapping.GetMimeMapping(file);
                }
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception e)
            {
                // Any failure outside the action itself drops the connection, so the client gets
                // no status code.
                Console.WriteLine(e);
                response.Abort();
            }
        }

        private static string Call(Type controller, MethodInfo action, HttpListenerRequest request)
        {
            // Body values are added after the query's. If a name appears in both, the indexer
            // joins them: "a" and "b" give "a,b".
            NameValueCollection args = HttpUtility.ParseQueryString(request.Url.Query);
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    args.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
                }
            }
            // Every argument is a string, and a missing one is "". An action with a non-string
            // parameter makes Invoke throw ArgumentException. That exception is not caught here,
            // so it aborts the connection.
            object[] values = action.GetParameters().Select(p => (object)(args[p.Name] ?? "")).ToArray();
            try
            {
                object instance = action.IsStatic ? null : Activator.CreateInstance(controller, true);
                // A result that is not a string becomes null, which is sent as an empty body.
                return action.Invoke(instance, values) as string;
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown inside the action become a 500 answer carrying their
                // message. For example, parsing an empty id gives a "format" message.
                return JsonHelper.Response(500, null, e.InnerException.Message);
            }
        }
    }
}
