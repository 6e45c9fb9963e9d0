using System;

namespace FlowVision.Model
{
    /// <summary>
    /// 图表数据: one point of a device's series
    /// </summary>
    public class ChartData
    {
        public string series { get; set; }
        public float? value { get; set; }
        public string color { get; set; }
        public DateTime time { get; set; }
    }
}
