// Stand-in for the WebView2 browser dialog library, which is not served and does not run here. It
// shows no page: it prints what the dialog would show and the actions sent to the page, and the
// Revit host stand-in hands typed page messages and resizes to the running dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using Informaxyz.Common.IpcBrowser.Webview2.Shared;
using Newtonsoft.Json;

namespace Informaxyz.Common.IpcBrowser.Webview2.Shared
{
    public enum WindowMode
    {
        Dialog
    }

    public class BrowserConfiguration
    {
        public string CachePath { get; set; }
        public int DialogHeight { get; set; }
        public int DialogWidth { get; set; }
        public string IconPath { get; set; }
        public string LoaderImagePath { get; set; }
        public bool IsDebug { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string Js2NetObjectName { get; set; }
        public string Net2JsObjectName { get; set; }
        public WindowMode WindowMode { get; set; }
        public string Js2NetObjectOptionalExecuteFunctionName { get; set; }
    }
}

namespace Informaxyz.Common.IpcBrowser.Webview2.Controller
{
    public class ExternalBrowserDialog
    {
        /// <summary>Every dialog created, in order.</summary>
        public static readonly List<ExternalBrowserDialog> Created = new List<ExternalBrowserDialog>();
        /// <summary>Every action sent to a page, as one-line JSON; lock it to read.</summary>
        public static readonly List<string> SentActions = new List<string>();

        private readonly Action<string> onMessage;
        private readonly Action<Size> onResized;

        public ExternalBrowserDialog(BrowserConfiguration configuration, Action<string> onMessage, Action<Size> onResized)
        {
            Configuration = configuration;
            this.onMessage = onMessage;
            this.onResized = onResized;
            lock (Created) Created.Add(this);
        }

        public BrowserConfiguration Configuration { get; }
        public bool IsRunning { get; private set; }
        public int Reloads { get; private set; }

        public void Show()
        {
            IsRunning = true;
            Console.WriteLine($"[browser] show \"{Configuration.Title}\" {Configuration.Url} {Configuration.DialogWidth}x{Configuration.DialogHeight} debug={Configuration.IsDebug}");
        }

        public void Close()
        {
            IsRunning = false;
            Console.WriteLine("[browser] close");
        }

        public void Reload()
        {
            Reloads++;
            Console.WriteLine("[browser] reload");
        }

        public void SendAction(object action)
        {
            string json = JsonConvert.SerializeObject(action, Formatting.None);
            lock (SentActions) SentActions.Add(json);
            Console.WriteLine("[browser] action " + json);
        }

        /// <summary>A message from the page, as the host's page command types it.</summary>
        public void ReceiveMessage(string message) => onMessage(message);

        public void Resize(int width, int height) => onResized(new Size(width, height));
    }
}
