/*
 * Handles device requests: most public methods read or change device rows through DbHelper.Db, and
 * each returns a JSON string from JsonHelper.Response with a status code and a message. Add, edit
 * and SetPort keep one baud rate per serial port by rewriting rate on every device on that port
 * after the main change. ResetTotalFlow and edit also talk to the meter: they find its open port
 * in Monitor.SerialPortList and send byte frames built from the device's Product row. GetData and
 * GetInfo only read, combining stored names and colors with live data held by Monitor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using FlowVision.Bll;
using FlowVision.Helper;
using Newtonsoft.Json.Linq;

namespace FlowVision.Controllers
{
    class Device
    {
        public string GetData()
        {
            // The types list pairs each stored device name with its chart color, and seriesData
            // carries the flow, temperature and total-flow series currently held by Monitor.
            var data = new
            {
                types = DbHelper.Db.Queryable<Model.Device>().Select(it => new { name = it.name, color = it.color }).ToList(),
                seriesData = new
                {
                    flow = Monitor.FlowChartData.GetData().ToList(),
                    temperature = Monitor.TemperatureChartData.GetData().ToList(),
                    totalFlow = Monitor.TotalFlowChartData.GetData().ToList()
                }
            };
            return JsonHelper.Response(200, data, "success!");
        }
        public string Del(string id)
        {
            // The delete is driven by an entity that carries only the id; a non-numeric id makes
            // Convert.ToInt32 throw before anything is deleted.
            DbHelper.Db.Deleteable<Model.Device>(new Model.Device()
            {
                id = Convert.ToInt32(id)
            }).ExecuteCommand();
            return JsonHelper.Response(200, null, Language.Translate("Execution successful"));
        }
        public string GetInfo()
        {
            return JsonHelper.Response(200, new
            {
                RunningTime = (Environment.TickCount - Program.StartTime),
                SerialPortList = Monitor.SerialPortList,
                DeviceList = Monitor.DeviceList
            }, "success!");
        }
        public string ResetTotalFlow(string id)
        {
            // These two lookups run outside the try, so a failure here reaches the caller instead
            // of becoming a 500 response.
            var _device = DbHelper.Db.Queryable<FlowVision.Model.Device>().Where(d => d.id == Convert.ToInt32(id)).First();
            var _product = DbHelper.Db.Queryable<FlowVision.Model.Product>().Where(p => p.id == _device.product_id).First();
            // A product with no reset command gets code 301 and nothing is sent.
            if (_product.reset_total_flow_cmd == null)
            {
                return JsonHelper.Response(301, null, Language.Translate("This product does not support this feature"));
            }
            try
            {
                var serialPortItem = Monitor.SerialPortList.FirstOrDefault(s => s.port == _device.port);
                // The command is stored as hex text; dashes are dropped and {id} becomes the bus
                // address in decimal digits padded to two, so address 5 gives "05".
                var hex = _product.reset_total_flow_cmd.Replace("-", "").Replace("{id}", _device.modbus_id.ToString().PadLeft(2, '0'));
                // Each pair of hex characters becomes one byte, so "0A03" gives 0x0A, 0x03; with
                // an odd length the last character is dropped.
                byte[] bs = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                // A false result is turned into an exception so that it leaves through the same
                // 500 path as any other failure.
                var res = serialPortItem.ModbusWrite(bs, true);
                if (!res)
                {
                    throw new Exception(Language.Translate("The device is unresponsive"));
                }
                return JsonHelper.Response(200, null, Language.Translate("Execution successful"));
            }
            catch (Exception ex)
            {
                return JsonHelper.Response(500, null, ex.Message);
            }

        }
        public string SetPort(string rate,string port,string newport)
        {
            // Devices are moved to the new port first, so the rate update below also covers the
            // moved devices.
            DbHelper.Db.Updateable<FlowVision.Model.Device>().SetColumns(it => new FlowVision.Model.Device()
            {
                port = newport
            }).Where(it => it.port == port).ExecuteCommand();
            // Every device on the new port gets this rate, including ones that were already there.
            DbHelper.Db.Updateable<FlowVision.Model.Device>().SetColumns(it => new FlowVision.Model.Device()
            {
                rate = rate
            }).Where(it => it.port == newport).ExecuteCommand();
            return JsonHelper.Response(200, null, Language.Translate("The baud rate modification was successful. Please note that all devices connected to this port have been reset to the same baud rate"));
        }
        public string Add(string name,string port,string rate,string modbus_id,string product_id,string color,string alarm_switch,string alarm_upper_limit,string alarm_lower_limit)
        {
            // The same bus address may appear once per port; a clash gives code 1001 before the
            // name check runs.
            var sameIdDevice = DbHelper.Db.Queryable<FlowVision.Model.Device>().Where(d => d.port == port && d.modbus_id == Convert.ToInt32(modbus_id)).First();
            if (sameIdDevice != null)
            {
                return JsonHelper.Response(1001, null,Language.Translate("This port already has the same Moudbus ID"));
            }
            var sameNameDevices = DbHelper.Db.Queryable<FlowVision.Model.Device>().Where(d => d.name == name).ToList();
            if (sameNameDevices.Count != 0)
            {
                return JsonHelper.Response(1001, null, Language.Translate("The device name already exists, please change to another name"));
            }
            DbHelper.Db.Insertable<FlowVision.Model.Device>(new FlowVision.Model.Device()
            {
                name = name,
                port = port,
                rate = rate,
                color = color,
                modbus_id = Convert.ToInt32(modbus_id),
                product_id = Convert.ToInt32(product_id),
                alarm_switch = Convert.ToInt32(alarm_switch),
                alarm_upper_limit = Convert.ToSingle(alarm_upper_limit),
                alarm_lower_limit = Convert.ToSingle(alarm_lower_limit)
            }).ExecuteCommand();
            // After the insert, every device on the port takes the new rate so that all devices
            // sharing the line agree.
            DbHelper.Db.Updateable<FlowVision.Model.Device>().SetColumns(it => new FlowVision.Model.Device()
            {
                rate = rate
            }).Where(it => it.port == port).ExecuteCommand();
            return JsonHelper.Response(200, null, Language.Translate("Execution successful"));
        }

        /// <summary>
        /// Saves the device, then writes alarm settings, flow unit and bus address to the meter.
        /// The meter is addressed by the address and port stored before this update, so a new bus
        /// address is sent to the old one. An alarm write the meter does not answer gives code 501.
        /// </summary>
        public string edit(string name, string port, string rate, string modbus_id, string product_id,string id,string color, string alarm_lower_limit, string alarm_upper_limit, string alarm_switch, string unit)
        {
            try
            {
                // The stored row is read before the update so that the meter can still be reached
                // at its old port and address.
                var oldDevice = DbHelper.Db.Queryable<FlowVision.Model.Device>().Where(d => d.id == Convert.ToInt32(id)).First();
                var sameIdDevice = DbHelper.Db.Queryable<FlowVision.Model.Device>().Where(d => d.port == port && d.modbus_id == Convert.ToInt32(modbus_id)).First();
                // A match that is the device itself is not a clash, which allows saving without
                // changing the address.
                if (sameIdDevice !=null && sameIdDevice.id!= Convert.ToInt32(id))
                {
                    return JsonHelper.Response(1001, null, Language.Translate("This port already has the same Moudbus ID"));
                }
                var sameNameDevices = DbHelper.Db.Queryable<FlowVision.Model.Device>().Where(d => d.name == name).ToList();
                // A device keeping its own name passes even though that name is found.
                if (sameNameDevices.Count != 0 && oldDevice.name!=name)
                {
                    return JsonHelper.Response(1001, null, Language.Translate("The device name already exists, please change to another name"));
                }
                DbHelper.Db.Updateable<FlowVision.Model.Device>(new FlowVision.Model.Device()
                {
                    name = name,
                    port = port,
                    rate = rate,
                    color= color,
                    modbus_id = Convert.ToInt32(modbus_id),
                    product_id = Convert.ToInt32(product_id),
                    alarm_switch = Convert.ToInt32(alarm_switch),
                    alarm_upper_limit = Convert.ToSingle(alarm_upper_limit),
                    alarm_lower_limit = Convert.ToSingle(alarm_lower_limit)
                }).Where(it => it.id == Convert.ToInt32(id)).ExecuteCommand();

                // The product is looked up from the old product id, so register addresses come
                // from the product stored before this edit.
                var _product = DbHelper.Db.Queryable<FlowVision.Model.Product>().Where(p => p.id == oldDevice.product_id).First();
                var serialPortItem = Monitor.SerialPortList.FirstOrDefault(s => s.port == oldDevice.port);
                if (_product.alarm_switch_address != null)
                {
                    // Each write is a six-byte frame: bus address, function 0x06, register high
                    // byte 0, register low byte, then a two-byte value; the product address is cut
                    // to one byte.
                    var switchFrame = new byte[] { (byte)oldDevice.modbus_id, 0x06, 0, (byte)_product.alarm_switch_address.Value };
                    var switchValue = BitConverter.GetBytes(Convert.ToInt16(alarm_switch));
                    Array.Reverse(switchValue);//由于在内存中，数据的存储方式是，低地址在前。上位机发出命令采用高字节在前，低字节在后的方式发送，所以要用到Array.Reverse()  
                    switchFrame = switchFrame.Concat(switchValue).ToArray();
                    if (!serialPortItem.ModbusWrite(switchFrame, true))
                    {
                        throw new Exception(Language.Translate("The device is unresponsive"));
                    }

                    // Each limit is written only when the product has its address. Limits are
                    // sent in tenths; for example, 12.5 becomes 125, sent as 0x00 0x7D.
                    if (_product.alarm_upper_address != null)
                    {
                        var upperFrame = new byte[] { (byte)oldDevice.modbus_id, 0x06, 0, (byte)_product.alarm_upper_address.Value };
                        var upperValue = BitConverter.GetBytes(Convert.ToInt16(Convert.ToSingle(alarm_upper_limit) * 10));
                        Array.Reverse(upperValue);//由于在内存中，数据的存储方式是，低地址在前。上位机发出命令采用高字节在前，低字节在后的方式发送，所以要用到Array.Reverse()  
                        upperFrame = upperFrame.Concat(upperValue).ToArray();
                        if (!serialPortItem.ModbusWrite(upperFrame, true))
                        {
                            throw new Exception(Language.Translate("The device is unresponsive"));
                        }
                    }

                    if (_product.alarm_lower_address != null)
                    {
                        var lowerFrame = new byte[] { (byte)oldDevice.modbus_id, 0x06, 0, (byte)_product.alarm_lower_address.Value };
                        var lowerValue = BitConverter.GetBytes(Convert.ToInt16(Convert.ToSingle(alarm_lower_limit) * 10));
                        Array.Reverse(lowerValue);//由于在内存中，数据的存储方式是，低地址在前。上位机发出命令采用高字节在前，低字节在后的方式发送，所以要用到Array.Reverse()  
                        lowerFrame = lowerFrame.Concat(lowerValue).ToArray();
                        if (!serialPortItem.ModbusWrite(lowerFrame, true))
                        {
                            throw new Exception(Language.Translate("The device is unresponsive"));
                        }
                    }
                }
                // Failures in the flow unit and bus address writes are caught and dropped here, so
                // they still lead to the rate update and code 200.
                try
                {
                    if (_product.flow_unit_value_address != null)
                    {
                        // flow_unit_args maps numeric codes to unit names; with {"3":"m3/h"} and
                        // unit "m3/h", code 3 is written. Every property whose value matches
                        // causes a write.
                        JObject jo = JObject.Parse(_product.flow_unit_args);
                        foreach (JProperty p in jo.Properties())
                        {
                            if (p.Value.ToString()== unit)
                            {
                                var unitFrame = new byte[] { (byte)oldDevice.modbus_id, 0x06, 0, (byte)_product.flow_unit_value_address.Value };
                                var unitValue = BitConverter.GetBytes(Convert.ToInt16(p.Name));
                                Array.Reverse(unitValue);//由于在内存中，数据的存储方式是，低地址在前。上位机发出命令采用高字节在前，低字节在后的方式发送，所以要用到Array.Reverse()  
                                unitFrame = unitFrame.Concat(unitValue).ToArray();
                                serialPortItem.ModbusWrite(unitFrame, true);
                            }
                        }
                    }
                    // The bus address is written last, since every frame before it is sent to the
                    // old address.
                    if (_product.modbus_id_address != null)
                    {
                        var idFrame = new byte[] { (byte)oldDevice.modbus_id, 0x06, 0, (byte)_product.modbus_id_address.Value };
                        var idValue = BitConverter.GetBytes(Convert.ToInt16(Convert.ToInt32(modbus_id)));
                        Array.Reverse(idValue);//由于在内存中，数据的存储方式是，低地址在前。上位机发出命令采用高字节在前，低字节在后的方式发送，所以要用到Array.Reverse()  
                        idFrame = idFrame.Concat(idValue).ToArray();
                        serialPortItem.ModbusWrite(idFrame, true);
                    }
                }
                catch (Exception)
                {
                }

                // The rate goes to every device on the new port, not only the edited one.
                DbHelper.Db.Updateable<FlowVision.Model.Device>().SetColumns(it => new FlowVision.Model.Device()
                {
                    rate = rate
                }).Where(it => it.port == port).ExecuteCommand();
                return JsonHelper.Response(200, null, Language.Translate("Execution successful"));
            }
            catch (Exception ex)
            {
                // The whole exception text, not just its message, is returned.
                return JsonHelper.Response(501, null, ex.ToString());
            }
        }
        public string deviceMgr()
        {
            // Starts the Management Console with the Windows Device Manager snap-in and returns
            // without waiting for it.
            Process.Start("mmc", "devmgmt.msc");
            return JsonHelper.Response(200, null, null);
        }
    }
}
