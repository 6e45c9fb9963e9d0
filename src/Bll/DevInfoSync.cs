using FlowVision.Helper;

namespace FlowVision.Bll
{
    internal class DevInfoSync
    {
        public DevInfoSync()
        {
 
        }
    }
}
