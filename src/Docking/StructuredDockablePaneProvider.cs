using Autodesk.Revit.UI;
using SelleLix.RevitPlugin.Views.Panes;

namespace SelleLix.RevitPlugin.Docking
{
    /// <summary>
    /// Hands the panel body to Revit, docked at the given position.
    /// </summary>
    public class StructuredDockablePaneProvider : IDockablePaneProvider
    {
        private readonly InspectorPaneControl _pane;
        private readonly DockPosition _position;

        public StructuredDockablePaneProvider(InspectorPaneControl pane, DockPosition position)
        {
            _pane = pane;
            _position = position;
        }

        /// <summary>
        /// Only the first docking position is given here, and the pane shows the one control
        /// instance passed in, not a new one per call.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = _pane;
            data.InitialState = new DockablePaneState { DockPosition = _position };
        }
    }
}
