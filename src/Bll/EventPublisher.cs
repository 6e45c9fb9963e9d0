/*
 * Tracks online and offline changes for devices and serial ports, and tells the user about them.
 * Each Do method posts a message to the system message queue and a log entry only on a real change
 * of state. It then sets the object's online flag and raises the matching event. Two static lists
 * record which device ids and port names have connected before. A first connection is only logged,
 * while a later offline-to-online change also posts a success message.
 */
using FlowVision.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlowVision.Bll
{
    /// <summary>
    /// 设备管理
    /// </summary>
    class EventPublisher
    {
        /// <summary>
        /// 设备离线
        /// </summary>
        public event Action<Device> OnDeviceDisconnect;

        public void DoDeviceDisconnect(Device dev)
        {
            // Only a change from online (1) to offline posts the error message and log entry; a
            // device already at 0 skips both but still raises the event.
            if (dev.is_online == 1) //由在线变成离线
            {
                string s= Language.Translate("Port") + ":" + dev.name + "已离线";
                Controllers.Sys.MessagesQueue.Enqueue(new Message { content = s, title = "设备离线",time=10000, type = "error" });
                Log.Add(s);
            }
            // The flag is set before the event is raised, so handlers see the device as offline.
            dev.is_online = 0;
            OnDeviceDisconnect?.Invoke(dev);
        }

        /// <summary>
        /// 设备已连接
        /// </summary>
        public event Action<Device> OnDeviceConnect;

        /// <summary>
        /// Ids of devices that have connected at least once; static, so every instance shares it,
        /// and ids are never removed.
        /// </summary>
        public static List<int> InitDoneDevId = new List<int>();
        /// <summary>
        /// 开始初始化的设备
        /// </summary>
        public void DoDeviceConnect(Device dev)
        {
            // This check runs before the id is added below, so a first connection never posts the
            // reconnection message: device 3, offline and not yet listed, is only logged and
            // added, while a later change from 0 to 1 for device 3 posts a success message.
            if (dev.is_online == 0 && InitDoneDevId.Contains(dev.id)) //初始化过并且由离线状态转变为上线
            {
                string s = Language.Translate("Port") + ":" + dev.name  + " "+Language.Translate("Connected");
                Controllers.Sys.MessagesQueue.Enqueue(new Message { content = s, title = Language.Translate("Online")??"", time = 10000, type = "success" });
                Log.Add(s);
            }
            if (!InitDoneDevId.Contains(dev.id))
            {
                Log.Add(Language.Translate("Port") + ":" + dev.name + " "+Language.Translate("Connected")+"！");
                InitDoneDevId.Add(dev.id);
            }
            // The flag is set before the event is raised, so handlers see the device as online.
            dev.is_online = 1;
            OnDeviceConnect?.Invoke(dev);
        }

        /// <summary>
        /// 端口已连接
        /// </summary>
        public event Action<SerialPortItem> OnPortConnect;

        /// <summary>
        /// Port names that have connected at least once, used just as InitDoneDevId is for devices.
        /// </summary>
        public static List<string> InitDonePortName = new List<string>();
        /// <summary>
        /// 联通
        /// </summary>
        public void DoPortConnect(SerialPortItem p)
        {
            // A known port that goes from offline to online counts as an automatic reconnection.
            if (p.isOnline == false && InitDonePortName.Contains(p.port)) //初始化过并且由离线状态转变为上线
            {
                string s = Language.Translate("Port")+p.port + " "+Language.Translate("Automatic reconnection successful")+"！";
                Controllers.Sys.MessagesQueue.Enqueue(new Message { content = s, title = Language.Translate("Online")??"", time = 10000, type = "success" });
                Log.Add(s);
            }
            if (!InitDonePortName.Contains(p.port))
            {
                Log.Add(Language.Translate("Port")+ " "+p.port+" "+Language.Translate("Connection successful")+"！");
                InitDonePortName.Add(p.port);
            }
            p.isOnline = true;
            OnPortConnect?.Invoke(p);
        }

        /// <summary>
        /// 端口已断开
        /// </summary>
        public event Action<SerialPortItem> OnPortDisconnect;
        /// <summary>
        /// 断开
        /// </summary>
        public void DoPortDisconnect(SerialPortItem p)
        {
            // Only a change from true to false posts the error message; repeated disconnects just
            // raise the event.
            if (p.isOnline)
            {
                string s = Language.Translate("Port") + " " + p.port + " "+Language.Translate("Disconnected")+"！";
                Log.Add(s);
                Controllers.Sys.MessagesQueue.Enqueue(new Message { content = s, title = Language.Translate("offline")??"", time = 10000, type = "error" });
            }
            p.isOnline = false;
            OnPortDisconnect?.Invoke(p);
        }
        public static void HandleDeviceConnect(Device dev)
        {
        }
        public static void HandleDeviceDisconnect(Device dev)
        {
        }
        public static void HandlePortConnect(SerialPortItem port)
        {
        }
        public static void HandlePortDisconnect(SerialPortItem port)
        {
        }
    }
}
