using SqlSugar;

namespace FlowVision.Model
{
    /// <summary>
    /// 产品: a meter model's register map. Addresses are register numbers in the block read from
    /// register 0 (read_quantity registers); a null address means the model lacks that value.
    /// </summary>
    public class Product
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int id { get; set; }
        public string name { get; set; }
        public int read_quantity { get; set; }
        public int? flow_value_address { get; set; }
        public string flow_value_type { get; set; }
        public float flow_value_scale { get; set; }
        public int? total_flow_value_address { get; set; }
        public string total_flow_value_type { get; set; }
        public float total_flow_value_scale { get; set; }
        public int? temperature_value_address { get; set; }
        public string temperature_value_type { get; set; }
        public float temperature_value_scale { get; set; }
        /// <summary>
        /// The unit register; flow_unit_args maps its values to unit names, e.g. {"0":"L/Min"}.
        /// </summary>
        public int? flow_unit_value_address { get; set; }
        public string flow_unit_value_type { get; set; }
        public string flow_unit_args { get; set; }
        public int? alarm_switch_address { get; set; }
        public int? alarm_upper_address { get; set; }
        public string alarm_upper_type { get; set; }
        public float alarm_upper_scale { get; set; }
        public int? alarm_lower_address { get; set; }
        public string alarm_lower_type { get; set; }
        public float alarm_lower_scale { get; set; }
        public int? alarm_upper_flag_address { get; set; }
        public int? alarm_lower_flag_address { get; set; }
        public int? modbus_id_address { get; set; }
        /// <summary>
        /// Hex bytes with optional dashes, {id} standing for the bus address; the CRC is added when sent.
        /// </summary>
        public string reset_total_flow_cmd { get; set; }
    }
}
