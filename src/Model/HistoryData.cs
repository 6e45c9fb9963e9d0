using SqlSugar;

namespace FlowVision.Model
{
    /// <summary>
    /// 历史数据: one device's readings at one time
    /// </summary>
    [SugarTable("history_data")]
    public class HistoryData
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int id { get; set; }
        /// <summary>
        /// The device's name, not its id, so rows outlive a deleted device.
        /// </summary>
        public string name { get; set; }
        public float? flow_value { get; set; }
        public float? total_flow_value { get; set; }
        public float? temperature_value { get; set; }
        /// <summary>
        /// Text such as "2001-01-03 10:00:00", compared as a string.
        /// </summary>
        public string time { get; set; }
    }
}
