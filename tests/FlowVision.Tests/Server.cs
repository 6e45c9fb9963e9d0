using FlowVision.Bll;
using FlowVision.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowVision.Tests
{
    /// <summary>
    /// The program's HTTP server and settings, started once as Initialization starts them, on a
    /// port of the tests' own.
    /// </summary>
    static class Server
    {
        private static readonly HttpClient Client = new HttpClient();
        private const int Port = 8011;

        static Server()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlowVision.db"));
            Config.Load();
            new HttpServerHelper { Port = Port }.Start();
        }

        /// <summary>
        /// POSTs the form to /{path} and returns the JSON answer.
        /// </summary>
        public static JObject Call(string path, string form = "")
        {
            return JObject.Parse(Get(path, form));
        }

        public static string Get(string path, string form = null)
        {
            string url = "http://localhost:" + Port + "/" + path;
            HttpResponseMessage response = form == null
                ? Client.GetAsync(url).Result
                : Client.PostAsync(url, new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// A name no other test uses.
        /// </summary>
        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string Stubs
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return Path.Combine(dir, "stubs");
            }
        }
    }
}
