using System;
using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Bridge;

namespace SelleLix.RevitPlugin
{
    /// <summary>
    /// Process-wide add-in state set up by App.OnStartup.
    /// </summary>
    public static class PluginState
    {
        /// <summary>One id per add-in session, stamped on the session-start log line.</summary>
        public static string SessionId { get; } = Guid.NewGuid().ToString("N");

        public static BridgeEventHandler? BridgeHandler { get; set; }

        /// <summary>Raised by code outside the Revit API context to have the bridge handler run.</summary>
        public static ExternalEvent? BridgeEvent { get; set; }

        /// <summary>
        /// The docked InspectorPaneControl, or null until its registration succeeds. Held as an
        /// object so reading this class never loads WPF.
        /// </summary>
        public static object? InspectorPane { get; set; }
    }
}
