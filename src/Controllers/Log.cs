using FlowVision.Bll;
using FlowVision.Helper;
using FlowVision.Model;
using System.Linq;

namespace FlowVision.Controllers
{
    internal class Log
    {
        public string Query()
        {
            return JsonHelper.Response(200,Bll.Log.Data.Reverse(),"success!");
        }
       
    }
}
