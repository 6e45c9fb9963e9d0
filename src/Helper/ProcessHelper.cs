/*
 * Small process and port helpers: finding a TCP port with no active listener, killing or counting
 * processes by name, and starting a program with optional window, wait and working directory
 * settings.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace FlowVision.Helper
{
    class ProcessHelper
    {
        public static int GetFreePort(int initPort)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            // The listener list is read once, so a port opened after this call is not seen.
            IPEndPoint[] ipEndPoints = properties.GetActiveTcpListeners();
            // Each time a listener matches, the port is increased and the whole list is scanned
            // again; with listeners on 8080 and 8081, a start of 8080 returns 8082. Only TCP
            // listeners are checked.
            while (true)
            {
                bool isFree = true;
                foreach (IPEndPoint endpoint in ipEndPoints)
                {
                    if (endpoint.Port == initPort)
                    {
                        initPort++;
                        isFree = false;
                        break;
                    }
                }
                if (isFree)
                {
                    break;
                }
            }
            return initPort;
        }
        public static void Kill(string name)
        {
            Process[] processList = Process.GetProcessesByName(name);
            foreach (var p in processList)
            {
                // Every process with the name is killed, not only the first one found.
                p.Kill();
            }
        }
        public static bool Check(string name)
        {
            var arr = Process.GetProcessesByName(name).ToList();
            if (arr.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static int Count(string name)
        {
            return Process.GetProcessesByName(name).ToList().Count;
        }
        public static void Shell(string FileName, string Arguments = "", bool CreateNoWindow = false, bool WaitForExit = false, string WorkingDirectory = null)
        {
            using Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            if (CreateNoWindow == true)
            {
                p.StartInfo.CreateNoWindow = true;
            }
            p.StartInfo.FileName = FileName;
            // A null or empty directory leaves the default working directory in place.
            if (WorkingDirectory != null && WorkingDirectory != "")
            {
                p.StartInfo.WorkingDirectory = WorkingDirectory;
            }
            p.StartInfo.Arguments = Arguments;
            p.StartInfo.Verb = "runas";
            p.Start();
            if (WaitForExit == true)
            {
                // Without a wait, disposing the Process object at the end of the method only
                // releases the handle; the started program keeps running.
                p.WaitForExit();
            }
        }
    }
}
