using FlowVision.Bll;
using FlowVision.Helper;
using FlowVision.Model;
using System.Collections.Concurrent;
using System.Linq;

namespace FlowVision.Controllers
{
    internal class Log
    {
        public string Query()
        {
           ConcurrentQueue<Model.Log> logs= Bll.Log.Data;
            return JsonHelper.Response(200,logs.Reverse(),"success!");
        }
       
    }
}
