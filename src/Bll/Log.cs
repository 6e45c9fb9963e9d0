/*
 * Keeps an in-memory, thread-safe queue of timestamped log lines, capped at MaxLogs entries.
 */
using FlowVision.Model;
using System.Collections.Concurrent;

namespace FlowVision.Bll
{
    /// <summary>
    /// 日志
    /// </summary>
    internal class Log
    {
        public static readonly ConcurrentQueue<FlowVision.Model.Log> Data = new ConcurrentQueue<FlowVision.Model.Log>();
        private static int MaxLogs = 1000;
        public static void Add(string content)
        {
            Data.Enqueue(new FlowVision.Model.Log { content = content, time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });


            // After each add, the oldest entries are removed until at most 1000 remain, so the
            // 1001st add drops the first entry.
            while (Data.Count > MaxLogs)
            {
                if (Data.TryDequeue(out _))
                {
                }
            }
        }
      
    }
}
