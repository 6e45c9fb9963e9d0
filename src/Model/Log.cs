namespace FlowVision.Model
{
    /// <summary>
    /// 日志
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Log/Query lists these newest first.
        /// </summary>
        public string content { get; set; }
        public string time { get; set; }
    }
}
