using Newtonsoft.Json;

namespace FlowVision.Helper
{
    class JsonHelper
    {
        /// <summary>
        /// The answer of every controller action: {"code":…,"data":…,"msg":…}, msg as text.
        /// </summary>
        public static string Response(int code, object data, object msg)
        {
            return JsonConvert.SerializeObject(new { code, data, msg = msg?.ToString() });
        }
    }
}
