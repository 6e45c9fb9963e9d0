/*
 * Starts the system on a thread-pool task, in order: compact the database with VACUUM, load the
 * configuration, start monitoring, start the HTTP server on port 8001, then begin history
 * collection.
 */
using System.Threading.Tasks;
using FlowVision.Helper;

namespace FlowVision.Bll
{
    /// <summary>
    /// 系统初始化
    /// </summary>
    class Initialization
    {
       public static HttpServerHelper HttpServer = new HttpServerHelper();

        public static void Start()
        {
            Task.Run(() =>
            {
                DbHelper.Db.Ado.GetDataTable("VACUUM");
                Config.Load();
                Monitor.Start();
                HttpServer.Port = 8001;
                HttpServer.Start();
                HistoryData.CollectLoop();
            });
        }
    }
}
