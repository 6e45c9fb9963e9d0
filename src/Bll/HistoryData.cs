using System;
using System.Linq;
using FlowVision.Helper;
using FlowVision.Model;
using System.Threading;
using System.Windows.Forms;

namespace FlowVision.Bll
{
    /// <summary>
    /// 历史数据
    /// </summary>
    class HistoryData
    {
        /// <summary>
        /// 统一循环数据
        /// </summary>
        public static void CollectLoop()
        {
            // Runs on its own background thread forever, so this must be called only once or
            // readings are stored more than once.
            new Thread(() => {
                while (true)
                {
                    // Waits first, so the first readings are stored 30 seconds after start.
                    Thread.Sleep(30000);
                    // Iterates a snapshot so changes to DeviceList during the database writes do
                    // not break the loop.
                    Device[] arr = Monitor.DeviceList.ToArray();
                    foreach (Device item in arr)
                    {
                        //添加记录
                        DbHelper.Db.Insertable(new Model.HistoryData
                        {
                            name = item.name,
                            flow_value = item.flow_value,
                            temperature_value = item.temperature_value,
                            total_flow_value = item.total_flow_value,
                            time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        }).ExecuteCommand();
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
