/*
 * Provides COM-visible methods for the UI language and window control. The language code and
 * dictionary are kept in static fields, and the window methods act on the MainForm.frm instance.
 */
using FlowVision.View;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FlowVision.Bll
{
    /// <summary>
    /// COM visibility lets these public methods be called through COM, so renaming or removing them
    /// changes what callers can invoke.
    /// </summary>
    [ComVisible(true)]
    public class WebBridge
    {
        public static string lang = "";
        /// <summary>
        /// Stays null until SetLangDict runs.
        /// </summary>
        public static JToken langDict = null;
        public void SetLangDict(object obj)
        {
            // Expects JSON with lang and dict keys, and an empty lang becomes en. A missing lang
            // key makes the indexer return null, so ToString throws.
            JToken jsonObject = JToken.Parse(obj.ToString());
            if (jsonObject["lang"].ToString() == "")
            {
                jsonObject["lang"] = "en";
            }
            WebBridge.lang = jsonObject["lang"].ToString();
            WebBridge.langDict = jsonObject["dict"];
        }
        public void Exit()
        {
            // Ends the process at once with exit code 0, without closing the form first.
            Environment.Exit(0);
        }
        /// <summary>
        /// The value becomes the window title.
        /// </summary>
        public void SetUi(string title)
        {
            MainForm.frm.Text = title;
        }
        public void Minimize()
        {
            MainForm.frm.WindowState = FormWindowState.Minimized;
        }
        public void MaximizeSwitch()
        {
            if (MainForm.frm.WindowState == FormWindowState.Maximized)
            {
                MainForm.frm.WindowState = FormWindowState.Normal;
            }
            else
            {
                MainForm.frm.WindowState = FormWindowState.Maximized;
            }
        }
        /// <summary>
        /// Only maximizes; MaximizeSwitch is the toggle.
        /// </summary>
        public void Maximize()
        {
            if (MainForm.frm.WindowState != FormWindowState.Maximized)
            {
                MainForm.frm.WindowState = FormWindowState.Maximized;
            }
        }
    }
}
