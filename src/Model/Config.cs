namespace FlowVision.Model
{
    /// <summary>
    /// 配置 (table config): one setting, such as point_num
    /// </summary>
    public class Config
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
