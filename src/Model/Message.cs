namespace FlowVision.Model
{
    /// <summary>
    /// 消息: popped to the page; time is how long it shows in ms, 0 until closed
    /// </summary>
    public class Message
    {
        public string content { get; set; }
        public string title { get; set; }
        public int time { get; set; }
        public string type { get; set; }
    }
}
