// Stand-in for the Revit API (RevitAPI.dll): views, sheets, viewports and schedules.
// Not Autodesk's code; it holds only what the add-in calls, as plain in-memory data.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, DraftingView, Legend, SystemBrowser, Section }
    public enum SectionType { None, Header, Body, Summary, Footer }

    public class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = new XYZ(1, 0, 0);
        public XYZ UpDirection { get; set; } = new XYZ(0, 1, 0);
        public BoundingBoxXYZ CropBox { get; set; }
        /// <summary>The view's extent on paper (a sheet's size).</summary>
        public BoundingBoxUV Outline { get; set; }
    }

    public class ViewSheet : View
    {
        private string _sheetNumber;
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public bool IsPlaceholder { get; set; }
        public string SheetNumber
        {
            get => _sheetNumber;
            // Any number is accepted here, even one another sheet already has; Revit throws when a
            // sheet number is already in use.
            set { var old = _sheetNumber; Document?.Record(() => _sheetNumber = old); _sheetNumber = value; }
        }

        /// <summary>The viewports this sheet owns.</summary>
        public ICollection<ElementId> GetAllViewports() =>
            new FilteredElementCollector(Document, Id).OfClass(typeof(Viewport)).ToElementIds();

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(GetAllViewports().Select(id => ((Viewport)Document.GetElement(id)).ViewId));
    }

    /// <summary>A view placed on a sheet; the sheet is its owner view.</summary>
    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public XYZ BoxCenter { get; set; } = XYZ.Zero;
        public Outline BoxOutline { get; set; }
        public XYZ GetBoxCenter() => BoxCenter;
        public Outline GetBoxOutline() => BoxOutline;
    }

    public class TableView : View
    {
        /// <summary>The body rows, one text per field that is not hidden.</summary>
        public List<string[]> Rows { get; } = new List<string[]>();
        public TableData GetTableData() => new TableData(Rows.Count, Rows.Count == 0 ? 0 : Rows.Max(r => r.Length));
    }

    public class ViewSchedule : TableView
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; }
        public ScheduleDefinition Definition { get; set; }
        public string GetCellText(SectionType sectionType, int row, int column) =>
            sectionType == SectionType.Body && column < Rows[row].Length ? Rows[row][column] : "";
    }

    public class TableData
    {
        private readonly TableSectionData _body;
        internal TableData(int rows, int columns) { _body = new TableSectionData(rows, columns); }
        /// <summary>
        /// Only the body section exists here; the header and other sections give null, where Revit
        /// returns data for a schedule's header.
        /// </summary>
        public TableSectionData GetSectionData(SectionType sectionType) => sectionType == SectionType.Body ? _body : null;
    }

    public class TableSectionData
    {
        internal TableSectionData(int rows, int columns) { NumberOfRows = rows; NumberOfColumns = columns; }
        public int NumberOfRows { get; }
        public int NumberOfColumns { get; }
    }

    public class ScheduleDefinition
    {
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public List<ScheduleField> Fields { get; } = new List<ScheduleField>();
        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) => Fields[index];
    }

    public class ScheduleField
    {
        private readonly string _name;
        public ScheduleField(string name) { _name = name; }
        public string GetName() => _name;
        /// <summary>A hidden field has no column in the table's body.</summary>
        public bool IsHidden { get; set; }
    }
}
