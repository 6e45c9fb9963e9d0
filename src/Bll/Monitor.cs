/*
 * Runs a background polling loop that keeps serial ports and Modbus devices in line with the
 * database and samples their readings. Start wires up the event handlers and launches the thread.
 * Each pass loads products and devices joined with their product, then opens, reopens or closes
 * SerialPortItem objects so that each port in use has one. It then merges the database rows into
 * the live device list and reads each device on an open port with one request. HandleValue turns
 * that reply into scaled values for the device, the chart queues and, while an Excel collection
 * runs, the Excel queues; the sorted lists are then published through the static fields.
 */
using FlowVision.Helper;
using FlowVision.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FlowVision.Bll
{
    class Monitor
    {
        /// <summary>
        /// Port objects managed by the polling loop. Each pass builds a local copy and then
        /// replaces this reference, so the loop never edits a list that has already been published,
        /// though the SerialPortItem objects themselves are shared between passes.
        /// </summary>
        public static List<SerialPortItem> SerialPortList = new List<SerialPortItem>();
        /// <summary>
        /// Live devices with their latest readings and alarm state. The list is replaced each pass
        /// like SerialPortList, but the Device objects carry over, so readings and alarm flags
        /// persist from one pass to the next.
        /// </summary>
        public static List<Device> DeviceList = new List<Device>();
        /// <summary>
        /// Recent flow samples for all devices, with one entry per device per successful read. The
        /// capacity comes from the point_num config entry when the class is first used, and the two
        /// queues below follow the same pattern for total flow and temperature.
        /// </summary>
        public static FixedLenQueueHelper<ChartData> FlowChartData = new FixedLenQueueHelper<ChartData>(Convert.ToInt32(Config.Dict["point_num"]));
        public static FixedLenQueueHelper<ChartData> TotalFlowChartData = new FixedLenQueueHelper<ChartData>(Convert.ToInt32(Config.Dict["point_num"]));
        public static FixedLenQueueHelper<ChartData> TemperatureChartData = new FixedLenQueueHelper<ChartData>(Convert.ToInt32(Config.Dict["point_num"]));
        /// <summary>
        /// Each call attaches another set of handlers and starts another polling thread, so calling
        /// it twice runs two loops over the same shared lists.
        /// </summary>
        public static void Start()
        {
            EventPublisher devicePublisher = new EventPublisher();
            devicePublisher.OnDeviceConnect += EventPublisher.HandleDeviceConnect;
            devicePublisher.OnDeviceDisconnect += EventPublisher.HandleDeviceDisconnect;
            EventPublisher portPublisher = new EventPublisher();
            portPublisher.OnPortConnect += EventPublisher.HandlePortConnect;
            portPublisher.OnPortDisconnect += EventPublisher.HandlePortDisconnect;
            Thread thread = new Thread(new ThreadStart(() =>
            {
                // Runs until the process ends. Each pass takes the database and serial I/O time
                // plus the 200 ms sleep at the end.
                while (true)
                {
                    // All products are loaded once per pass, so each device's register layout can
                    // be looked up without another query.
                    List<Product> products = DbHelper.Db.Queryable<Product>().ToList();
                    // This is an inner join on product_id, so a device whose product no longer
                    // exists is not returned and is dropped from both lists below. Rows are
                    // ordered by the numeric part of the port from its fourth character, then by
                    // modbus_id; for example, COM10 sorts after COM9, which a plain string sort
                    // would not do.
                    var dbDevices = DbHelper.Db.Queryable<Device, Product>((d, p) => d.product_id == p.id).Select((d, p) => new Device()
                    {
                        id = d.id,
                        name = d.name,
                        port = d.port,
                        color = d.color,
                        rate = d.rate,
                        modbus_id = d.modbus_id,
                        product_id = d.product_id,
                        product_name = p.name,
                        // 实时值初始化
                        temperature_value = null,
                        flow_value = null,
                        is_online = 0
                    }).OrderBy("CAST(SUBSTR(d.port, 4) AS INTEGER) ASC,modbus_id asc").ToList();
                    // Working on a copy leaves the published SerialPortList unchanged until the
                    // new list is assigned.
                    List<SerialPortItem> _SerialPortStorageList = new List<SerialPortItem>(SerialPortList);
                    // Picks one device per port. Because dbDevices is already ordered by modbus_id
                    // within a port, the first device in each group has the lowest modbus_id, and
                    // its rate becomes the port's rate. For example, COM3 with devices at
                    // modbus_id 1 (9600) and 2 (19200) is opened at 9600.
                    List<Device> portDevices = dbDevices.AsEnumerable().GroupBy(row => row.port).Select(group => group.First()).ToList();
                    // Closes and drops ports that no device uses any more.
                    for (int i = 0; i < _SerialPortStorageList.Count; i++)
                    {
                        Device row = portDevices.FirstOrDefault(s => s.port == _SerialPortStorageList[i].port);
                        if (row == null)
                        {
                            _SerialPortStorageList[i].Close();
                            _SerialPortStorageList.RemoveAt(i);
                            // RemoveAt shifts the next item into slot i, so the index steps back
                            // to check that item instead of skipping it.
                            i--;
                        }
                    }
                    // Makes sure every port that has a device also has a SerialPortItem.
                    foreach (var row in portDevices)
                    {
                        SerialPortItem s = _SerialPortStorageList.FirstOrDefault(it => it.port == row.port);
                        if (s == null)
                        {
                            var newPort = new SerialPortItem()
                            {
                                port = row.port,
                                rate = row.rate,
                                isOnline = false
                            };
                            // A port that fails to open is still stored, so later passes find it
                            // in the list and do not create a second item for the same port.
                            if (newPort.Open())
                            {
                                new EventPublisher().DoPortConnect(newPort);
                            }
                            else
                            {
                                new EventPublisher().DoPortDisconnect(newPort);
                            }
                            _SerialPortStorageList.Add(newPort);
                        }
                        else
                        {
                            // A null serial instance skips the reopen. A closed one is reported
                            // disconnected first, and reported connected again only if Open
                            // succeeds.
                            if (s.GetSerialInstance() != null && !s.GetSerialInstance().IsOpen)
                            {
                                new EventPublisher().DoPortDisconnect(s);
                                bool res = s.Open();
                                if (res)
                                {
                                    new EventPublisher().DoPortConnect(s);
                                }
                            }
                            // Only the stored rate changes here; this code does not close or
                            // reopen the port.
                            if (s.rate != row.rate)
                            {
                                s.rate = row.rate;
                            }
                        }
                    }
                    // A port name without a number after the third character sorts as 0, as in the
                    // device sort below.
                    _SerialPortStorageList = _SerialPortStorageList.OrderBy(it => int.TryParse(it.port.Substring(3), out int portNumber) ? portNumber : 0).ToList();
                    // Assigning a new list object swaps the published reference in one step.
                    Monitor.SerialPortList = new List<SerialPortItem>(_SerialPortStorageList);

                    // Starts from the previous pass's device objects so readings and alarm flags
                    // carry over. Devices whose id is no longer in the database are then filtered
                    // out.
                    var _DeviceList = new List<Device>(DeviceList);

                    // 更新设备
                    _DeviceList = _DeviceList.Where(d => dbDevices.Exists(c => c.id == d.id)).ToList();
                    // A row not yet in the list is added as it came from the query, with its
                    // realtime fields reset. An existing object only gets its configuration fields
                    // overwritten, so flow, temperature, unit and alarm values stay untouched.
                    for (int i = 0; i < dbDevices.Count; i++)
                    {
                        Device s = _DeviceList.FirstOrDefault(it => it.id == dbDevices[i].id);
                        if (s == null)
                        {
                            _DeviceList.Add(dbDevices[i]);
                        }
                        else
                        {
                            s.name = dbDevices[i].name;
                            s.port = dbDevices[i].port;
                            s.color = dbDevices[i].color;
                            s.rate = dbDevices[i].rate;
                            s.modbus_id = dbDevices[i].modbus_id;
                            s.product_id = dbDevices[i].product_id;
                            s.product_name = dbDevices[i].product_name;
                        }
                    }

                    // One timestamp is taken per pass, so every sample from this pass lines up at
                    // the same time on the charts, even though devices are read one after another.
                    var now = DateTime.Now;
                    for (int i = 0; i < _DeviceList.Count; i++)
                    {
                        // This guard means a failure for one device only logs its message, and the
                        // loop moves on to the next device.
                        try
                        {
                            SerialPortItem item = _SerialPortStorageList.FirstOrDefault(s => s.port == _DeviceList[i].port);
                            // A device whose port is missing, has no serial instance or is closed
                            // is reported disconnected, and no request is sent.
                            if (item != null && item.GetSerialInstance() != null && item.GetSerialInstance().IsOpen)
                            {
                                // If no product matches, building the frame below throws, and the
                                // catch marks both the port and the device disconnected.
                                Product product_info = products.FirstOrDefault(s => s.id == _DeviceList[i].product_id);
                                try
                                {
                                    // The frame is modbus_id, then 3, three zero bytes, then
                                    // read_quantity. The byte casts keep only the low 8 bits, so
                                    // modbus_id 300 is sent as 44 and a read_quantity of 256 as 0.
                                    // The last argument is read_quantity * 2, the byte count of
                                    // that many 16-bit registers (20 for 10).
                                    item.ModbusWrite(new byte[6]
                                     {
                                            (byte)_DeviceList[i].modbus_id ,
                                            3,
                                            0,
                                            0,
                                            0,
                                            (byte)product_info.read_quantity
                                     }, true, (byte[] rec_buffer) =>
                                     {
                                         try
                                         {
                                             // With a null buffer the device is reported
                                             // disconnected, and its previous readings are kept.
                                             if (rec_buffer == null)
                                             {
                                                 new EventPublisher().DoDeviceDisconnect(_DeviceList[i]);
                                                 return;
                                             }
                                             // Each value is read from the same reply buffer at
                                             // the product's configured address. A null address
                                             // gives a null value, which is still queued as a
                                             // chart point.
                                             _DeviceList[i].flow_value = HandleValue(rec_buffer, product_info.flow_value_address, product_info.flow_value_type, product_info.flow_value_scale);
                                             FlowChartData.Add(new ChartData()
                                             {
                                                 series = _DeviceList[i].name,
                                                 value = _DeviceList[i].flow_value,
                                                 color = _DeviceList[i].color,
                                                 time = now
                                             });
                                             // While an Excel collection is running, every sample
                                             // is mirrored into its queues with the same series,
                                             // color and timestamp.
                                             if (Controllers.Excel.is_collecting)
                                             {
                                                 Console.WriteLine("采集瞬间流量中");
                                                 Controllers.Excel.FlowChartData.Add(new ChartData()
                                                 {
                                                     series = _DeviceList[i].name,
                                                     value = _DeviceList[i].flow_value,
                                                     color = _DeviceList[i].color,
                                                     time = now
                                                 });
                                             }
                                             _DeviceList[i].total_flow_value = HandleValue(rec_buffer, product_info.total_flow_value_address, product_info.total_flow_value_type, product_info.total_flow_value_scale);
                                             TotalFlowChartData.Add(new ChartData()
                                             {
                                                 series = _DeviceList[i].name,
                                                 value = _DeviceList[i].total_flow_value,
                                                 color = _DeviceList[i].color,
                                                 time = now
                                             });
                                             if (Controllers.Excel.is_collecting)
                                             {
                                                 Controllers.Excel.TotalFlowChartData.Add(new ChartData()
                                                 {
                                                     series = _DeviceList[i].name,
                                                     value = _DeviceList[i].total_flow_value,
                                                     color = _DeviceList[i].color,
                                                     time = now
                                                 });
                                             }
                                             // Defaults to L/Min. A product with a unit register
                                             // reads it, turns the value into a string and uses
                                             // that as a key into the flow_unit_args JSON; for
                                             // example, a register value of 2 looks up key "2". A
                                             // key missing from that JSON makes the indexer return
                                             // null, so ToString throws and the catch reports the
                                             // device disconnected.
                                             _DeviceList[i].unit = "L/Min";
                                             if (product_info.flow_unit_value_address.HasValue)
                                             {
                                                 string value = ModbusValueHelper.Read(rec_buffer, product_info.flow_unit_value_address.Value, product_info.flow_unit_value_type).ToString();
                                                 _DeviceList[i].unit = JToken.Parse(product_info.flow_unit_args)[value].ToString();
                                             }
                                             _DeviceList[i].temperature_value = HandleValue(rec_buffer, product_info.temperature_value_address, product_info.temperature_value_type, product_info.temperature_value_scale);
                                             TemperatureChartData.Add(new ChartData()
                                             {
                                                 series = _DeviceList[i].name,
                                                 value = _DeviceList[i].temperature_value,
                                                 color = _DeviceList[i].color,
                                                 time = now
                                             });
                                             if (Controllers.Excel.is_collecting)
                                             {
                                                 Controllers.Excel.TemperatureChartData.Add(new ChartData()
                                                 {
                                                     series = _DeviceList[i].name,
                                                     value = _DeviceList[i].temperature_value,
                                                     color = _DeviceList[i].color,
                                                     time = now
                                                 });
                                             }
                                             // Limits are read only when the product has an
                                             // address for them. The cast to float cannot fail,
                                             // because HandleValue returns a value whenever the
                                             // address is present.
                                             if (product_info.alarm_upper_address.HasValue)
                                             {
                                                 _DeviceList[i].alarm_upper_limit = (float)HandleValue(rec_buffer, product_info.alarm_upper_address, product_info.alarm_upper_type, product_info.alarm_upper_scale);
                                             }
                                             if (product_info.alarm_lower_address.HasValue)
                                             {
                                                 _DeviceList[i].alarm_lower_limit = (float)HandleValue(rec_buffer, product_info.alarm_lower_address, product_info.alarm_lower_type, product_info.alarm_lower_scale);
                                             }
                                             // The switch and flags are read as Signed with the
                                             // default scale of 1. When the switch is 1, each flag
                                             // is compared with its value from the previous pass.
                                             // A message and a log entry are produced only on a 0
                                             // to 1 change, so an alarm that stays active is
                                             // announced once.
                                             if (product_info.alarm_switch_address.HasValue)
                                             {
                                                 _DeviceList[i].alarm_switch = (int)HandleValue(rec_buffer, product_info.alarm_switch_address, "Signed");
                                                 if (_DeviceList[i].alarm_switch == 1)
                                                 {
                                                     if (product_info.alarm_upper_flag_address.HasValue)
                                                     {
                                                         int alarm_upper_flag = _DeviceList[i].alarm_upper_flag;
                                                         _DeviceList[i].alarm_upper_flag = (int)HandleValue(rec_buffer, product_info.alarm_upper_flag_address, "Signed");
                                                         if (_DeviceList[i].alarm_upper_flag == 1 && alarm_upper_flag == 0)
                                                         {
                                                             // The text carries HTML markup with the limit read
                                                             // above and the current unit.
                                                             string content = string.Format("设备[{0}]触发上限报警<br> 流量已经达到<span style='color:#fff900'><b>{1} {2}</b></span> 上限。",
                                                                 _DeviceList[i].name,
                                                                 _DeviceList[i].alarm_upper_limit,
                                                                 _DeviceList[i].unit
                                                             );
                                                             Controllers.Sys.MessagesQueue.Enqueue(new Message()
                                                             {
                                                                 content = content,
                                                                 title = "报警通知",
                                                                 type = "error",
                                                                 time = 0
                                                             });
                                                             Log.Add(content);
                                                         }
                                                     }
                                                     if (product_info.alarm_lower_flag_address.HasValue)
                                                     {
                                                         int alarm_lower_flag = _DeviceList[i].alarm_lower_flag;
                                                         _DeviceList[i].alarm_lower_flag = (int)HandleValue(rec_buffer, product_info.alarm_lower_flag_address, "Signed");
                                                         if (_DeviceList[i].alarm_lower_flag == 1 && alarm_lower_flag == 0)
                                                         {
                                                             string content = string.Format("设备[{0}]触发下限报警<br> 流量已经降至<span style='color:#fff900'><b>{1} {2}</b></span> 下限。",
                                                                 _DeviceList[i].name,
                                                                 _DeviceList[i].alarm_lower_limit,
                                                                 _DeviceList[i].unit
                                                             );
                                                             Controllers.Sys.MessagesQueue.Enqueue(new Message()
                                                             {
                                                                 content = content,
                                                                 title = "报警通知",
                                                                 type = "error",
                                                                 time = 0
                                                             });
                                                             Log.Add(content);
                                                         }
                                                     }
                                                 }
                                                 else
                                                 {
                                                     // With the switch off, both flags are cleared. If
                                                     // the device still reports a flag when the switch is
                                                     // turned back on, that counts as a new 0 to 1 change
                                                     // and alarms again.
                                                     _DeviceList[i].alarm_upper_flag = 0;
                                                     _DeviceList[i].alarm_lower_flag = 0;
                                                 }
                                             }
                                             // Reached only when every read above succeeded, so a
                                             // device is reported connected only after a complete
                                             // parse.
                                             new EventPublisher().DoDeviceConnect(_DeviceList[i]);
                                         }
                                         catch (Exception ex)
                                         {
                                             // Any failure while parsing marks the device
                                             // disconnected. Values assigned before the failure
                                             // stay on the device.
                                             Console.WriteLine("处理寄存器数据失败：" + ex);
                                             new EventPublisher().DoDeviceDisconnect(_DeviceList[i]);
                                         }
                                     }, product_info.read_quantity * 2);
                                }
                                catch (Exception e)
                                {
                                    // An error while building or sending the request marks both
                                    // the port and the device disconnected.
                                    Console.WriteLine(e);
                                    new EventPublisher().DoPortDisconnect(item);
                                    new EventPublisher().DoDeviceDisconnect(_DeviceList[i]);
                                }
                            }
                            else
                            {
                                new EventPublisher().DoDeviceDisconnect(_DeviceList[i]);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    // Sorts by the number after the first three characters of the port, using 0
                    // when that part is not a number, then by modbus_id.
                    _DeviceList = _DeviceList.OrderBy(device =>
                    {
                        int portNumber = 0;
                        int.TryParse(device.port.Substring(3), out portNumber);
                        return portNumber;
                    })
                    .ThenBy(device => device.modbus_id).ToList();
                    Monitor.DeviceList = new List<Device>(_DeviceList);
                    // Pause between passes, so a full cycle takes the I/O time plus 200 ms.
                    Thread.Sleep(200);
                }
            }));
            // A background thread does not keep the process alive once the foreground threads end.
            thread.IsBackground = true;
            thread.Start();
        }
        /// <summary>
        /// 处理寄存器数据
        /// </summary>
        /// <param name="rec_buffer"></param>
        /// <param name="address"></param>
        /// <param name="type"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        private static float? HandleValue(byte[] rec_buffer, int? address, string type, float scale = 1)
        {
            // Reads the raw value through ModbusValueHelper, converts it to float and divides by
            // scale; raw 1234 with scale 100 gives 12.34. A scale of 0 gives infinity, or NaN for
            // a raw 0, instead of throwing, because the division is floating point. Without an
            // address the result is null.
            if (address.HasValue)
            {
                return Convert.ToSingle(ModbusValueHelper.Read(rec_buffer, address.Value, type)) / scale;
            }
            return null;
        }
    }
}
