using System;
using Autodesk.Revit.UI;

namespace SelleLix.RevitPlugin.Docking
{
    /// <summary>
    /// Fixed ids of the add-in's dockable panes. Revit remembers a pane's layout by its id, so an
    /// id must never change.
    /// </summary>
    public static class PaneIds
    {
        public static readonly DockablePaneId Inspector = new DockablePaneId(new Guid("5E11E71C-0A2B-4C3D-9E8F-1A2B3C4D5E6F"));
    }
}
