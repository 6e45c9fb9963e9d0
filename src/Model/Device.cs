using SqlSugar;

namespace FlowVision.Model
{
    /// <summary>
    /// 设备: a flow meter on a port; the ignored members are live values kept by Monitor
    /// </summary>
    public class Device
    {
        /// <summary>
        /// The database assigns the id. Add leaves it out.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// A port name such as "COM31". Devices that share a port also share its rate.
        /// </summary>
        public string port { get; set; }
        /// <summary>
        /// Kept as text, for example "9600".
        /// </summary>
        public string rate { get; set; }
        public string color { get; set; }
        public int modbus_id { get; set; }
        public int product_id { get; set; }
        /// <summary>
        /// 1 turns alarming on and 0 turns it off.
        /// </summary>
        public int alarm_switch { get; set; }
        public float alarm_upper_limit { get; set; }
        public float alarm_lower_limit { get; set; }

        /// <summary>
        /// IsIgnore keeps this member and the ones below out of the table.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string product_name { get; set; }
        [SugarColumn(IsIgnore = true)]
        public float? flow_value { get; set; }
        [SugarColumn(IsIgnore = true)]
        public float? total_flow_value { get; set; }
        [SugarColumn(IsIgnore = true)]
        public float? temperature_value { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string unit { get; set; }
        /// <summary>
        /// 1 while the meter answers, 0 after it stops.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public int is_online { get; set; }
        [SugarColumn(IsIgnore = true)]
        public int alarm_upper_flag { get; set; }
        [SugarColumn(IsIgnore = true)]
        public int alarm_lower_flag { get; set; }
    }
}
