using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Wpf;
using SelleLix.RevitPlugin.Bridge;

namespace SelleLix.RevitPlugin.Views.Panes
{
    /// <summary>
    /// The docked SelleLix panel: a WebView2 on the frontend of the current backend. Page messages
    /// go to the bridge and its posts come back to the page as JSON. Bridge stays null until the
    /// WebView2 is ready.
    /// </summary>
    public class InspectorPaneControl : UserControl
    {
        private readonly WebView2 _web = new WebView2();
        private UIApplication? _uiApp;

        public WebViewBridge? Bridge { get; private set; }

        public InspectorPaneControl()
        {
            // Revit's own folder is not writable, so the browser profile lives under the user's.
            _web.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelleLix", "WebView2")
            };
            _web.CoreWebView2InitializationCompleted += (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    PluginLog.Write($"[Pane] WebView2 init failed: {e.InitializationException?.Message}");
                    return;
                }
                var bridge = new WebViewBridge(json => Dispatcher.Invoke(() => _web.CoreWebView2.PostWebMessageAsJson(json)))
                {
                    ShowSignInProgress = ShowSignInProgress,
                    ShowAccount = () => new AccountWindow { Owner = Window.GetWindow(this) }.ShowDialog(),
                    Reload = NavigateToCurrentEnvironment
                };
                _web.CoreWebView2.WebMessageReceived += (_, m) => bridge.HandleMessage(m.WebMessageAsJson);
                Bridge = bridge;
                PushActiveView();
            };
            Content = _web;
            _web.Source = new Uri(AuthStore.FrontendUrlFor(AuthStore.DefaultBaseUrl));
        }

        /// <summary>Reloads the panel on the frontend of the environment now in effect.</summary>
        public void NavigateToCurrentEnvironment()
        {
            var url = AuthStore.FrontendUrlFor(AuthStore.DefaultBaseUrl);
            PluginLog.Write($"[Pane] navigating to {url}");
            if (_web.CoreWebView2 != null) _web.CoreWebView2.Navigate(url);
            else _web.Source = new Uri(url);
        }

        /// <summary>Keeps the UIApplication and pushes the view that is active now.</summary>
        public void AttachUiApp(UIApplication uiApp)
        {
            _uiApp = uiApp;
            PushActiveView();
        }

        private void PushActiveView()
        {
            var view = _uiApp?.ActiveUIDocument?.ActiveView;
            if (view != null) Bridge?.Post("activeView", WebViewBridge.BuildActiveViewPayload(view));
        }

        private (CancellationToken token, Action close) ShowSignInProgress()
        {
            var window = new LoginProgressWindow { Owner = Window.GetWindow(this) };
            window.Show();
            return (window.CancellationSource.Token, () => Dispatcher.Invoke(window.Close));
        }
    }
}
