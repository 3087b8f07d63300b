// Stand-in for the Revit API (RevitAPIUI.dll): the UI application and document, open views,
// selection, dialogs, events, external events, the ribbon and dockable panes.
// Not Autodesk's code; it holds only what the add-in calls. Nothing is drawn: a dialog is printed,
// a view's zoom is its two corners, and the host raises the idle by calling RaiseIdling.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }
        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8 }
    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>Prints the dialog instead of drawing it.</summary>
    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[TaskDialog] {title}\n{mainInstruction}");
            return TaskDialogResult.Close;
        }
    }

    /// <summary>Raised requests run, in order, on the host's next idle.</summary>
    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        internal static void RunRaised(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Raised) { due = Raised.ToList(); Raised.Clear(); }
            foreach (var e in due) e._handler.Execute(app);
        }
    }

    public class UIApplication
    {
        internal readonly Dictionary<Guid, DockablePane> Panes = new Dictionary<Guid, DockablePane>();
        public UIDocument ActiveUIDocument { get; private set; }
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Makes the document the active one and activates the view given.</summary>
        public UIDocument OpenAndActivateDocument(Document document, View view)
        {
            // Revit's OpenAndActivateDocument takes a file path and opens that file; here the
            // document is already loaded, and each call makes a new UIDocument, so the selection
            // and open views of an earlier one are not carried over.
            ActiveUIDocument = new UIDocument(document, this);
            if (view != null) ActiveUIDocument.ActiveView = view;
            return ActiveUIDocument;
        }

        /// <summary>The host's idle: raised external events run first, then the Idling handlers.</summary>
        public void RaiseIdling()
        {
            ExternalEvent.RunRaised(this);
            Idling?.Invoke(this, new IdlingEventArgs());
        }

        public DockablePane GetDockablePane(DockablePaneId id) =>
            Panes.TryGetValue(id.Guid, out var pane) ? pane : throw new InvalidOperationException("No dockable pane is registered with that id.");

        /// <summary>Offers a dialog to the DialogBoxShowing handlers; returns the result one of them chose.</summary>
        internal int? ShowDialog(DialogBoxShowingEventArgs args)
        {
            DialogBoxShowing?.Invoke(this, args);
            if (args.OverriddenResult == null) TaskDialog.Show(args.DialogId, (args as TaskDialogShowingEventArgs)?.Message ?? "");
            return args.OverriddenResult;
        }

        internal void OnViewActivated(View current) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(current));
    }

    public class UIDocument
    {
        private readonly UIApplication _app;
        private readonly List<UIView> _openViews = new List<UIView>();
        private View _activeView;

        internal UIDocument(Document document, UIApplication app) { Document = document; _app = app; Selection = new Selection.Selection(); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public IList<UIView> GetOpenUIViews() => _openViews.ToList();

        /// <summary>Activating a view opens it if needed and raises ViewActivated.</summary>
        public View ActiveView
        {
            get => _activeView;
            set
            {
                // Revit throws ArgumentNullException for a null view; this stub returns without
                // doing anything.
                if (value == null || value == _activeView) return;
                if (_openViews.All(v => v.ViewId != value.Id)) _openViews.Add(new UIView(value));
                _activeView = value;
                _app.OnViewActivated(value);
            }
        }

        /// <summary>Activates a view that shows the element: the element itself if it is a view,
        /// the view that owns it, else a model view; with none, the "no open view" dialog.</summary>
        public void ShowElements(Element element)
        {
            var target = element as View ?? Document.GetElement(element.OwnerViewId) as View;
            if (target == null && IsModelView(_activeView)) return;
            target ??= new FilteredElementCollector(Document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(IsModelView);
            if (target == null)
            {
                _app.ShowDialog(new TaskDialogShowingEventArgs("Dialog_Revit_NoOpenView",
                    "There is no open view that shows any of the highlighted elements."));
                return;
            }
            // Revit also zooms the view to fit the element; this stub only switches the active
            // view, and the zoom corners of an already open UIView stay as they were.
            ActiveView = target;
        }

        private static bool IsModelView(View v) =>
            v != null && !v.IsTemplate && v is not ViewSheet && v is not TableView && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser;
    }

    /// <summary>An open view: its zoom is the rectangle between two corners.</summary>
    public class UIView
    {
        private XYZ _min, _max;

        internal UIView(View view)
        {
            ViewId = view.Id;
            var bb = view.CropBox;
            var o = view.Outline;
            _min = bb?.Min ?? (o != null ? new XYZ(o.Min.U, o.Min.V, 0) : new XYZ(-100, -100, 0));
            _max = bb?.Max ?? (o != null ? new XYZ(o.Max.U, o.Max.V, 0) : new XYZ(100, 100, 0));
        }

        public ElementId ViewId { get; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { _min, _max };
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { _min = viewCorner1; _max = viewCorner2; }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
    }

    /// <summary>FrameworkElement is a WPF element in Revit; the stand-in has no WPF, so it is an object.</summary>
    public class DockablePaneProviderData
    {
        public object FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
    }

    public class DockablePane
    {
        internal DockablePane(string title, DockablePaneProviderData data) { Title = title; Data = data; }
        public string Title { get; }
        internal DockablePaneProviderData Data { get; }
        /// <summary>
        /// Empty here: the pane is neither shown nor moved, unlike Revit, which brings the pane
        /// into view.
        /// </summary>
        public void Show() { }
    }

    /// <summary>What Revit hands an application at start-up: its ribbon, panes and view events.</summary>
    public class UIControlledApplication
    {
        private readonly UIApplication _app;
        private readonly HashSet<string> _tabs = new HashSet<string>();

        public UIControlledApplication(UIApplication app, string versionNumber)
        {
            _app = app;
            ControlledApplication = new ControlledApplication(versionNumber);
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => _app.ViewActivated += value;
            remove => _app.ViewActivated -= value;
        }

        public void CreateRibbonTab(string tabName)
        {
            if (!_tabs.Add(tabName)) throw new ArgumentException("A tab with this name already exists.");
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new ArgumentException("No tab with this name exists.");
            return new RibbonPanel(panelName);
        }

        /// <summary>Asks the provider for the pane's content and state at once, as Revit does.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _app.Panes[id.Guid] = new DockablePane(title, data);
        }
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    /// <summary>Images are WPF ImageSources in Revit; objects here.</summary>
    public class ButtonData : RibbonItemData
    {
        protected ButtonData(string name) : base(name) { }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class ComboBoxData : RibbonItemData
    {
        public ComboBoxData(string name) : base(name) { }
    }

    public class ComboBoxMemberData
    {
        public ComboBoxMemberData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(string name) : base(name) { }
    }

    public class PushButton : RibbonButton
    {
        /// <summary>
        /// Only the name and tooltip are carried over; the button's Text, images and long
        /// description are dropped, whereas a Revit button keeps and shows them.
        /// </summary>
        internal PushButton(PushButtonData d) : base(d.Name) { ToolTip = d.ToolTip; }
    }

    public class ComboBoxMember : RibbonItem
    {
        internal ComboBoxMember(ComboBoxMemberData d) : base(d.Name) { }
    }

    public class ComboBox : RibbonItem
    {
        private ComboBoxMember _current;
        internal ComboBox(string name) : base(name) { }
        public event EventHandler<ComboBoxCurrentChangedEventArgs> CurrentChanged;

        public ComboBoxMember AddItem(ComboBoxMemberData memberData)
        {
            var m = new ComboBoxMember(memberData);
            _current ??= m;
            return m;
        }

        /// <summary>Choosing another member raises CurrentChanged, as a pick in the ribbon does.</summary>
        public ComboBoxMember Current
        {
            get => _current;
            set
            {
                if (value == _current) return;
                _current = value;
                CurrentChanged?.Invoke(this, new ComboBoxCurrentChangedEventArgs(value));
            }
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // The item made is not kept by the panel, unlike Revit, whose panel shows it and lists
            // it from GetItems.
            return itemData switch
            {
                PushButtonData p => new PushButton(p),
                ComboBoxData c => new ComboBox(c.Name) { ToolTip = c.ToolTip },
                _ => throw new ArgumentException("Unsupported ribbon item."),
            };
        }

        /// <summary>
        /// Adds nothing; in Revit a separator line appears between the panel's items.
        /// </summary>
        public void AddSeparator() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        private List<Reference> _refs = new List<Reference>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public IList<Reference> GetReferences() => _refs.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = elementIds.ToList(); _refs = new List<Reference>(); }
        public void SetReferences(IList<Reference> references) { _refs = references.ToList(); _ids = references.Select(r => r.ElementId).ToList(); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View current) { CurrentActiveView = current; }
        public View CurrentActiveView { get; }
    }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        internal int? OverriddenResult { get; private set; }
        public bool OverrideResult(int resultCode) { OverriddenResult = resultCode; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }

    public class ComboBoxCurrentChangedEventArgs : EventArgs
    {
        internal ComboBoxCurrentChangedEventArgs(ComboBoxMember newValue) { NewValue = newValue; }
        public ComboBoxMember NewValue { get; }
    }
}
