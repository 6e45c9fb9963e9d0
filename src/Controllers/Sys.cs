using FlowVision.Bll;
using FlowVision.Helper;
using FlowVision.Model;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.IO.Ports;
using System.Text;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace FlowVision.Controllers
{
    internal class Sys
    {
        public static Queue<Message> MessagesQueue = new Queue<Message>();

        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public string uninstallDevice(string comPort)
        {
            string query = $"SELECT * FROM Win32_SerialPort WHERE DeviceID='{EscapeWql(comPort)}'";

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string deviceID = obj["PNPDeviceID"].ToString();
                        using (ManagementObjectSearcher deviceSearcher = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID='{EscapeWql(deviceID)}'"))
                        {
                            foreach (ManagementObject device in deviceSearcher.Get())
                            {
                                try
                                {
                                    ManagementBaseObject inParams = device.GetMethodParameters("Disable");
                                    ManagementBaseObject outParams = device.InvokeMethod("Disable", inParams, null);

                                    uint returnValue = (uint)outParams["ReturnValue"];
                                    if (returnValue == 0)
                                    {
                                        return JsonHelper.Response(200,null,"Device uninstalled successfully");
                                    }
                                    else
                                    {
                                        return JsonHelper.Response(500, null, $"Failed to uninstall device, ReturnValue: {returnValue}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    return JsonHelper.Response(500, null,$"Error uninstalling device: {ex.Message}");
                                }
                            }
                        }
                    }
                }

               return JsonHelper.Response(404, null, "Device not found");
            }
            catch (Exception ex)
            {
                return JsonHelper.Response(500, null, $"Unexpected error: {ex.Message}");
            }
        }

        public string delData(string date)
        {

            DbHelper.Db.Ado.GetDataTable("DELETE from history_data WHERE datetime(time) < datetime(@date)", new { date = date });
  
            return JsonHelper.Response(200, null, Bll.Language.Translate("Execution successful"));
        }

        public string setPointNum(string num)
        {

            DbHelper.Db.Updateable<Model.Config>().SetColumns(it => new Model.Config()
            {
                value = num
            }
                 ).Where(it => it.key == "point_num").ExecuteCommand();
            return JsonHelper.Response(200, null, Bll.Language.Translate("Execution successful"));
        }

      

        public string getPointNum()
        {

            var data = DbHelper.Db.Queryable<Model.Config>().Where(p => p.key == "point_num").First().value;

            return JsonHelper.Response(200, data, "success!");
        }

        public static string SetLang()
        {
            return JsonHelper.Response(200, null, Language.Translate("Execution successful"));
        }

        public string GetMessage()
        {
            if (MessagesQueue.Count != 0)
            {
                Message message = MessagesQueue.Dequeue();
                string data = JsonHelper.Response(200, message, Language.Translate("Execution successful"));
                return data;
            }
            return JsonHelper.Response(201, null, "no data!");
        }

        public string Terminal(string cmd)
        {

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-Command \"{cmd}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using Process process = new Process { StartInfo = psi };
                StringBuilder output = new StringBuilder();


                // 订阅 OutputDataReceived 事件  
                process.OutputDataReceived += (sender, e) =>
                {  
                    if (!string.IsNullOrEmpty(e.Data))  
                    {  
                        output.AppendLine(e.Data + "<br>");  
                    }  
                };  

                // 启动进程  
                process.Start();  

                // 异步读取输出  
                process.BeginOutputReadLine();  

                // 等待进程退出  
                process.WaitForExit();
                int exitCode = process.ExitCode;

                if (exitCode != 0)
                {
                    throw new Exception($"执行失败，错误代码({exitCode})");
                }
                return JsonHelper.Response(200, null, output);
            }
            catch (Exception e)
            {
                return JsonHelper.Response(500, null,"<span style=\"color:red;font-weight:bold;\">无法解析命令:"+cmd+",错误原因:"+e.Message+"</span>");
            }
          
        }

        public string GetPortName(string deviceId)
        {
            string keyPath = $@"SYSTEM\CurrentControlSet\Enum\{deviceId}\Device Parameters";
            using RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyPath);
            return rk?.GetValue("PortName")?.ToString();
        }


        public string GetPortList()
        {
   
            string query = "SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'Ports'";
            using (var searcher = new ManagementObjectSearcher(query))
            {
            var collection = searcher.Get();

                List<SerialPortDes> list = new List<SerialPortDes>();

                foreach (var device in collection)
                {
                    string deviceId = device.Properties["DeviceID"].Value.ToString();
                    string caption = device.Properties["Caption"].Value.ToString();

                    SerialPortDes serialPortDes = new SerialPortDes();

                    string portName = GetPortName(deviceId);
                    serialPortDes.Caption = caption;
                    serialPortDes.PortName = portName;

                    list.Add(serialPortDes);

                }
                return JsonHelper.Response(200, list, "ok");
            }
        }

        public class SerialPortDes
        {
            public string Caption { get; internal set; }
            public string PortName { get; internal set; }
        }
    }
}
