/*
 * Reads MEP, building, annotation and view data out of a Revit document into nested dictionaries
 * and lists of strings, numbers and booleans. ExtractAll runs the stages in a set order: elements,
 * then the connection graph built from those element records, grids, levels, schedules, sheet
 * mappings, units, and types last. Types must come after elements because ExtractTypes reads only
 * the type ids that ExtractCategory gathers into _typeIdsSeen. Most failures are caught per
 * element, parameter, sheet or schedule and either skipped or logged in _errors, which keeps up to
 * 500 entries and is returned under "extraction_errors". The seen type ids and errors stay on the
 * instance, so repeated calls on one extractor add to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace SelleLix.RevitPlugin
{
    public class LocalElementExtractor
    {
        private readonly Document _doc;

        /// <summary>
        /// ExtractElements walks this array in order, so the element list comes out grouped by
        /// category in this sequence. Each record's "category" is the enum name with "OST_"
        /// removed, so OST_DuctCurves is stored as "DuctCurves".
        /// </summary>
        public static readonly BuiltInCategory[] Categories = new[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FireAlarmDevices,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_Grids,
            BuiltInCategory.OST_Rooms,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_TextNotes,
            BuiltInCategory.OST_MultiCategory,
        };

        // Type ids met during extraction, and read errors (at most 500),
        // each recorded with its stage.
        private readonly HashSet<long> _typeIdsSeen = new HashSet<long>();
        /// <summary>
        /// ExtractAll returns this same list object, not a copy, so errors recorded after the
        /// result is built still show up in it.
        /// </summary>
        private readonly List<Dictionary<string, object>> _errors = new List<Dictionary<string, object>>();
        private void RecordError(string stage, string detail, long? elementId = null)
        {
            // Once 500 entries are stored, later errors are dropped without trace and no count of
            // the dropped ones is kept.
            if (_errors.Count >= 500) return;
            var entry = new Dictionary<string, object> { ["stage"] = stage, ["detail"] = detail };
            // Category-level failures pass no id, so their entries have no "element_id" key.
            if (elementId.HasValue) entry["element_id"] = elementId.Value;
            _errors.Add(entry);
        }

        public LocalElementExtractor(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// The order matters: BuildConnectionGraph needs the element list from ExtractElements, and
        /// ExtractTypes needs the type ids that ExtractElements records.
        /// </summary>
        public Dictionary<string, object> ExtractAll()
        {
            var elements = ExtractElements();
            // Only links between elements already in this list become edges, so connectors leading
            // to elements outside Categories are left out.
            var connections = BuildConnectionGraph(elements);
            var grids = ExtractGrids();
            var levels = ExtractLevels();
            var schedules = ExtractSchedules();
            var sheetMappings = ExtractSheetMappings();
            var units = GetDocumentUnits();
            // This stays last because ExtractTypes reads the type ids recorded during
            // ExtractElements; called any earlier, it would return fewer types.
            var types = ExtractTypes();

            return new Dictionary<string, object>
            {
                ["elements"] = elements,
                ["types"] = types,
                ["connections"] = connections,
                ["grids"] = grids,
                ["levels"] = levels,
                ["schedules"] = schedules,
                ["sheets"] = sheetMappings,
                ["units"] = units,
                ["documentTitle"] = _doc.Title,
                ["extraction_errors"] = _errors
            };
        }

        public List<Dictionary<string, object>> ExtractElements()
        {
            var results = new List<Dictionary<string, object>>();
            foreach (var category in Categories)
            {
                // A failing category adds no records but does not stop the other categories from
                // being read.
                results.AddRange(ExtractCategory(category));
            }
            return results;
        }

        /// <summary>
        /// The outer try covers building and enumerating the collector. If enumeration throws
        /// partway through, the records already added are kept and one "category:" error is logged.
        /// The inner try handles each element on its own, so one bad element costs only its own
        /// record.
        /// </summary>
        public List<Dictionary<string, object>> ExtractCategory(BuiltInCategory category)
        {
            var results = new List<Dictionary<string, object>>();
            try
            {
                // Only instances are collected; type elements are read separately by ExtractTypes
                // through the ids gathered below.
                var collector = new FilteredElementCollector(_doc)
                    .OfCategory(category)
                    .WhereElementIsNotElementType();

                foreach (var elem in collector)
                {
                    try
                    {
                        var read = ReadParameters(elem);
                        // -1 stands for an element with no type or a type id that could not be
                        // read; such ids are never added to _typeIdsSeen.
                        long typeId = -1;
                        try
                        {
                            var tid = elem.GetTypeId();
                            if (tid != ElementId.InvalidElementId)
                            {
                                typeId = ElementIdCompat.IdValue(tid);
                                // The HashSet keeps each type once, however many instances share
                                // it, so ExtractTypes reads each type a single time.
                                _typeIdsSeen.Add(typeId);
                            }
                        }
                        catch { }

                        var elemInfo = new Dictionary<string, object>
                        {
                            ["id"] = ElementIdCompat.IdValue(elem.Id),
                            ["unique_id"] = elem.UniqueId ?? "",
                            ["name"] = elem.Name ?? "",
                            ["category"] = category.ToString().Replace("OST_", ""),
                            ["family"] = GetFamilyName(elem),
                            ["type_name"] = GetTypeName(elem),
                            ["type_id"] = typeId,
                            ["location"] = GetLocation(elem),
                            ["bounding_box"] = GetBoundingBox(elem),
                            ["connectors"] = GetConnectorInfo(elem),
                            ["parameters"] = read.Values,
                            ["parameters_empty"] = read.EmptyNames,
                            ["parameter_units"] = read.Units,
                            ["parameter_display"] = read.Display
                        };

                        // The note text goes into the same dictionary as the read parameters,
                        // under "Text", and replaces any parameter of that name read earlier.
                        if (elem is TextNote textNote)
                            ((Dictionary<string, object>)elemInfo["parameters"])["Text"] = textNote.Text ?? "";

                        results.Add(elemInfo);
                    }
                    catch (Exception ex)
                    {
                        // If even the id cannot be read, the error is logged with element_id -1.
                        long id = -1;
                        try { id = ElementIdCompat.IdValue(elem.Id); } catch { }
                        RecordError("element:" + category.ToString(), ex.GetType().Name + ": " + ex.Message, id);
                    }
                }
            }
            catch (Exception ex)
            {
                RecordError("category:" + category.ToString(), ex.GetType().Name + ": " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Each grid yields its id and name, plus start and end points when its curve can be read.
        /// A grid whose curve fails is still listed without points, while a grid that fails
        /// entirely is skipped and no error is logged.
        /// </summary>
        public List<Dictionary<string, object>> ExtractGrids()
        {
            var grids = new List<Dictionary<string, object>>();
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(Grid));
            foreach (Grid grid in collector.Cast<Grid>().ToList())
            {
                try
                {
                    var info = new Dictionary<string, object>
                    {
                        ["id"] = ElementIdCompat.IdValue(grid.Id),
                        ["name"] = grid.Name ?? ""
                    };

                    try
                    {
                        var curve = grid.Curve;
                        if (curve != null)
                        {
                            // Endpoint 0 and 1 are the curve's two ends, in model coordinates.
                            var start = curve.GetEndPoint(0);
                            var end = curve.GetEndPoint(1);
                            info["start"] = new Dictionary<string, double>
                            {
                                ["x"] = start.X, ["y"] = start.Y, ["z"] = start.Z
                            };
                            info["end"] = new Dictionary<string, double>
                            {
                                ["x"] = end.X, ["y"] = end.Y, ["z"] = end.Z
                            };
                        }
                    }
                    catch { /* curve not available */ }

                    grids.Add(info);
                }
                catch { /* grid not accessible */ }
            }
            return grids;
        }

        /// <summary>
        /// Levels are sorted by ascending elevation, in the document's internal units. Nothing here
        /// is caught, so an exception in this query reaches the caller of ExtractAll.
        /// </summary>
        public List<Dictionary<string, object>> ExtractLevels()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(level => new Dictionary<string, object>
                {
                    ["id"] = ElementIdCompat.IdValue(level.Id),
                    ["name"] = level.Name ?? "",
                    ["elevation"] = level.Elevation
                })
                .ToList();
        }

        /// <summary>
        /// Each element is looked up again in the document by its stored id, and every connector's
        /// references are walked. One undirected edge is kept per pair of extracted elements. Flow
        /// direction, system type and size come from the connector on whichever element of the pair
        /// is visited first. The ids on an edge are stored as strings, while element records store
        /// them as numbers.
        /// </summary>
        public List<Dictionary<string, object>> BuildConnectionGraph(List<Dictionary<string, object>> elements)
        {
            var connections = new List<Dictionary<string, object>>();
            var seen = new HashSet<string>();
            // This set limits edges to elements that are in the extracted list.
            var elementIds = new HashSet<long>(elements.Select(e => (long)e["id"]));

            foreach (var elemInfo in elements)
            {
                try
                {
                    long elemId = (long)elemInfo["id"];
                    var elem = _doc.GetElement(ElementIdCompat.ToElementId(elemId));
                    // An element deleted since extraction, or an id that no longer resolves, is
                    // skipped.
                    if (elem == null) continue;

                    var connSet = GetConnectorSet(elem);
                    // Only family instances with an MEP model and MEP curves have connectors;
                    // every other element is skipped here.
                    if (connSet == null) continue;

                    foreach (Connector conn in connSet)
                    {
                        try
                        {
                            if (conn.AllRefs == null) continue;
                            foreach (Connector refConn in conn.AllRefs)
                            {
                                if (refConn.Owner == null) continue;
                                long otherId = ElementIdCompat.IdValue(refConn.Owner.Id);
                                // References back to the element itself, for example between two
                                // of its own connectors, are not edges.
                                if (otherId == elemId) continue;
                                if (!elementIds.Contains(otherId)) continue;

                                // The key puts the smaller id first, so elements 42 and 17 both
                                // give "17-42" from either side. A second connector joining the
                                // same pair is then ignored.
                                string key = Math.Min(elemId, otherId) + "-" + Math.Max(elemId, otherId);
                                if (seen.Contains(key)) continue;
                                seen.Add(key);

                                var connInfo = new Dictionary<string, object>
                                {
                                    ["from_element_id"] = elemId.ToString(),
                                    ["to_element_id"] = otherId.ToString(),
                                    ["flow_direction"] = GetFlowDirection(conn),
                                    // The system type is asked of the connector itself.
                                    ["system_type"] = GetSystemType(conn)
                                };

                                try
                                {
                                    // Round connectors store a diameter, twice the radius, so
                                    // radius 0.25 gives 0.5. Rectangular ones store width and
                                    // height, and other shapes store no size.
                                    if (conn.Shape == ConnectorProfileType.Round)
                                        connInfo["diameter"] = conn.Radius * 2;
                                    else if (conn.Shape == ConnectorProfileType.Rectangular)
                                    {
                                        connInfo["width"] = conn.Width;
                                        connInfo["height"] = conn.Height;
                                    }
                                }
                                catch { /* shape not available */ }

                                connections.Add(connInfo);
                            }
                        }
                        catch { /* references not accessible */ }
                    }
                }
                catch { /* element not valid */ }
            }

            return connections;
        }

        /// <summary>
        /// Schedule templates and schedules without a definition are skipped. Each kept schedule
        /// gives its name, category name, column headers and non-blank body rows. A schedule that
        /// throws anywhere in its read is dropped silently.
        /// </summary>
        public List<Dictionary<string, object>> ExtractSchedules()
        {
            var schedules = new List<Dictionary<string, object>>();
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule));
            foreach (ViewSchedule viewSchedule in collector.Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && vs.Definition != null)
                .ToList())
            {
                try
                {
                    var definition = viewSchedule.Definition;
                    var tableData = viewSchedule.GetTableData();
                    if (tableData == null) continue;

                    var headers = new List<string>();
                    // Only the body section is read; header and summary sections of the table are
                    // not.
                    var sectionData = tableData.GetSectionData(SectionType.Body);
                    if (sectionData == null) continue;

                    // Extract column headers; hidden fields have no column in the table
                    int fieldCount = definition.GetFieldCount();
                    // Headers follow field order and skip hidden fields, so header c lines up with
                    // body column c. A field whose read throws becomes "Column_" plus its index,
                    // for example "Column_3".
                    for (int i = 0; i < fieldCount; i++)
                    {
                        try
                        {
                            if (definition.GetField(i).IsHidden) continue;
                            headers.Add(definition.GetField(i).GetName());
                        }
                        catch
                        {
                            headers.Add("Column_" + i);
                        }
                    }

                    // Extract rows
                    var rows = new List<Dictionary<string, string>>();
                    int rowCount = sectionData.NumberOfRows;
                    int colCount = sectionData.NumberOfColumns;

                    for (int r = 0; r < rowCount; r++)
                    {
                        try
                        {
                            var rowData = new Dictionary<string, string>();
                            // The column loop stops at whichever is smaller, the table's column
                            // count or the header count, so extra table columns have no key. Two
                            // headers with the same name share one key, so the later column's text
                            // replaces the earlier one.
                            for (int c = 0; c < colCount && c < headers.Count; c++)
                            {
                                try
                                {
                                    // A cell whose text cannot be read is stored as an empty
                                    // string rather than dropping the row.
                                    rowData[headers[c]] = viewSchedule.GetCellText(SectionType.Body, r, c) ?? "";
                                }
                                catch
                                {
                                    rowData[headers[c]] = "";
                                }
                            }

                            // A row whose cells are all empty or whitespace, such as "" and " ",
                            // is not kept.
                            if (rowData.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
                                rows.Add(rowData);
                        }
                        catch { /* row not accessible */ }
                    }

                    // Get schedule category
                    string category = "";
                    try
                    {
                        var catId = definition.CategoryId;
                        if (catId != ElementId.InvalidElementId)
                        {
                            // The category stays "" when the schedule has no category or its
                            // lookup fails.
                            var cat = Category.GetCategory(_doc, catId);
                            if (cat != null) category = cat.Name;
                        }
                    }
                    catch { }

                    schedules.Add(new Dictionary<string, object>
                    {
                        ["name"] = viewSchedule.Name,
                        ["category"] = category,
                        ["headers"] = headers,
                        ["rows"] = rows
                    });
                }
                catch { /* schedule not extractable */ }
            }
            return schedules;
        }

        /// <summary>
        /// Placeholder sheets are left out. Sheets are sorted by sheet number as strings, so "A10"
        /// comes before "A2"; this order sets the page index in ExtractSheetMappings.
        /// </summary>
        public List<ViewSheet> GetSheets()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber)
                .ToList();
        }

        /// <summary>
        /// Extract a 1:1 sheet mapping from a ViewSheet.
        /// Maps sheet coordinates (paper space) to model coordinates.
        /// </summary>
        public Dictionary<string, object> ExtractSheetMapping(ViewSheet sheet, int pageIndex)
        {
            try
            {
                // Base fields come first; the sheet size and then the title block and viewport
                // data are added to this same dictionary.
                var mapping = new Dictionary<string, object>
                {
                    ["page_number"] = pageIndex, // 0-indexed page number
                    ["sheet_number"] = sheet.SheetNumber,
                    ["sheet_name"] = sheet.Name,
                    ["sheet_unique_id"] = sheet.UniqueId ?? "",
                    ["placed_views"] = ExtractPlacedViews(sheet),
                    // Sheet dimensions are kept in feet, separately;
                    // PopulateSheetMapping adds the coordinates in feet.
                };

                try
                {
                    // The null view gives the sheet's own bounding box, and the size below is its
                    // extent along X and Y.
                    var bbox = sheet.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // For example, Min.X 0 and Max.X 2.75 give a width of 2.75.
                        mapping["sheet_width_ft"] = bbox.Max.X - bbox.Min.X;
                        mapping["sheet_height_ft"] = bbox.Max.Y - bbox.Min.Y;
                    }
                }
                catch { }

                // Any exception that escapes during mapping, including from GetAllViewports in
                // PopulateSheetMapping, makes the whole sheet return null. The caller then leaves
                // that sheet out.
                return PopulateSheetMapping(mapping, sheet);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// List the views placed on a sheet: id, unique id and view name
        /// for each viewport on the sheet.
        /// </summary>
        private List<Dictionary<string, object>> ExtractPlacedViews(ViewSheet sheet)
        {
            // A failure on one viewport skips only that view; a failure listing the viewports
            // returns whatever has been gathered.
            var views = new List<Dictionary<string, object>>();
            try
            {
                foreach (ElementId viewportId in sheet.GetAllViewports())
                {
                    try
                    {
                        var viewport = _doc.GetElement(viewportId) as Viewport;
                        // Ids that do not resolve to a Viewport, or whose view cannot be found,
                        // are skipped.
                        if (viewport == null) continue;

                        var view = _doc.GetElement(viewport.ViewId) as View;
                        if (view == null) continue;

                        var viewInfo = new Dictionary<string, object>
                        {
                            ["view_id"] = ElementIdCompat.IdValue(view.Id),
                            ["view_unique_id"] = view.UniqueId ?? "",
                            ["title_on_sheet"] = view.Name ?? ""
                        };
                        views.Add(viewInfo);
                    }
                    catch { }
                }
            }
            catch { }
            return views;
        }

        /// <summary>
        /// Extract sheet mappings for ALL sheets in the document.
        /// Returns list of dictionaries, one per sheet, organized by page index.
        /// </summary>
        public List<Dictionary<string, object>> ExtractSheetMappings()
        {
            // One mapping per sheet that maps without throwing, in GetSheets order.
            var results = new List<Dictionary<string, object>>();
            var sheets = GetSheets();

            int pageIndex = 0;
            foreach (var sheet in sheets)
            {
                var mapping = ExtractSheetMapping(sheet, pageIndex);
                if (mapping != null)
                {
                    results.Add(mapping);
                }
                // The index rises even when a mapping is null, so page numbers keep their place in
                // sheet order: if the second of three sheets fails, the results hold pages 0 and
                // 2.
                pageIndex++;
            }

            return results;
        }

        /// <summary>
        /// Adds the first title block's extent and origin, then one entry per viewport with its
        /// position on the sheet and the view's crop box, axes, origin and scale. Title block
        /// failures are caught here, but the viewport listing is not, so an exception there sends a
        /// null mapping back through ExtractSheetMapping.
        /// </summary>
        private Dictionary<string, object> PopulateSheetMapping(Dictionary<string, object> mapping, ViewSheet sheet)
        {
            // Extract sheet bounding box
            try
            {
                // Get the sheet's title block or bounding box in paper space
                var titleBlock = new FilteredElementCollector(_doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .FirstElement();

                // A sheet with no title block keeps only its size and viewport data.
                if (titleBlock != null)
                {
                    // The sheet id resolves to the sheet itself, which is a View, so the box is
                    // taken in the sheet's own view.
                    var bbox = titleBlock.get_BoundingBox(_doc.GetElement(sheet.Id) as View);
                    if (bbox != null)
                    {
                        mapping["title_block_min"] = new Dictionary<string, double>
                        {
                            ["x"] = bbox.Min.X,
                            ["y"] = bbox.Min.Y
                        };
                        mapping["title_block_max"] = new Dictionary<string, double>
                        {
                            ["x"] = bbox.Max.X,
                            ["y"] = bbox.Max.Y
                        };
                    }

                    // Get title block absolute position
                    if (titleBlock is FamilyInstance fi)
                    {
                        // The origin is stored only for title blocks placed at a point.
                        var location = fi.Location as LocationPoint;
                        if (location != null)
                        {
                            mapping["title_block_origin"] = new Dictionary<string, double>
                            {
                                ["x"] = location.Point.X,
                                ["y"] = location.Point.Y
                            };
                        }
                    }
                }
            }
            catch { }

            // Extract ALL viewports placed on this sheet
            var allViewportIds = sheet.GetAllViewports();
            var viewportsList = new List<Dictionary<string, object>>();

            // Each viewport is handled on its own; one that throws is dropped without logging.
            foreach (var viewportId in allViewportIds)
            {
                try
                {
                    var viewport = _doc.GetElement(viewportId) as Viewport;
                    if (viewport == null) continue;

                    var view = _doc.GetElement(viewport.ViewId) as View;
                    if (view == null) continue;

                    var boxCenter = viewport.GetBoxCenter();
                    // The outline gives the viewport's extent on the sheet, stored below as
                    // sheet_min and sheet_max.
                    var outline = viewport.GetBoxOutline();

                    var cropBox = view.CropBox;
                    // A view without a crop box is left out, even though its viewport is on the
                    // sheet.
                    if (cropBox == null)
                        continue;
                    // "sheet_center_x/y" and "viewport_center_on_sheet" hold the same center, and
                    // "view_scale" and "scale" hold the same number, each stored under both names.
                    var viewInfo = new Dictionary<string, object>
                    {
                        ["view_name"] = view.Name,
                        ["view_type"] = view.ViewType.ToString(),
                        ["sheet_center_x"] = boxCenter.X,
                        ["sheet_center_y"] = boxCenter.Y,
                        ["sheet_min_x"] = outline.MinimumPoint.X,
                        ["sheet_min_y"] = outline.MinimumPoint.Y,
                        ["sheet_max_x"] = outline.MaximumPoint.X,
                        ["sheet_max_y"] = outline.MaximumPoint.Y,
                        ["view_scale"] = view.Scale,
                        ["crop_box_min"] = new Dictionary<string, double>
                        {
                            ["x"] = cropBox.Min.X,
                            ["y"] = cropBox.Min.Y,
                            ["z"] = cropBox.Min.Z
                        },
                        ["crop_box_max"] = new Dictionary<string, double>
                        {
                            ["x"] = cropBox.Max.X,
                            ["y"] = cropBox.Max.Y,
                            ["z"] = cropBox.Max.Z
                        },
                        ["viewport_center_on_sheet"] = new Dictionary<string, double>
                        {
                            ["x"] = boxCenter.X,
                            ["y"] = boxCenter.Y
                        },
                        ["view_right_direction"] = new Dictionary<string, double>
                        {
                            ["x"] = view.RightDirection.X,
                            ["y"] = view.RightDirection.Y,
                            ["z"] = view.RightDirection.Z
                        },
                        ["view_up_direction"] = new Dictionary<string, double>
                        {
                            ["x"] = view.UpDirection.X,
                            ["y"] = view.UpDirection.Y,
                            ["z"] = view.UpDirection.Z
                        },
                        ["view_origin"] = new Dictionary<string, double>
                        {
                            ["x"] = view.Origin.X,
                            ["y"] = view.Origin.Y,
                            ["z"] = view.Origin.Z
                        },
                        ["scale"] = view.Scale  // "1:100" = 100
                    };

                    viewportsList.Add(viewInfo);
                }
                catch { }
            }

            mapping["viewports"] = viewportsList;

            return mapping;
        }

        /// <summary>
        /// Family instances report their family's name; other elements report their category name,
        /// and failures give "".
        /// </summary>
        private string GetFamilyName(Element elem)
        {
            try
            {
                // The Symbol?.Family check lets an instance with no resolvable family fall through
                // to the category name.
                if (elem is FamilyInstance fi && fi.Symbol?.Family != null)
                    return fi.Symbol.Family.Name;
                return elem.Category?.Name ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The name of the element's type, or "" when there is no type, the type no longer
        /// resolves, or the read throws.
        /// </summary>
        private string GetTypeName(Element elem)
        {
            try
            {
                var typeId = elem.GetTypeId();
                if (typeId != ElementId.InvalidElementId)
                    return _doc.GetElement(typeId)?.Name ?? "";
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Point-located elements give their point and curve-located ones give the curve midpoint.
        /// Anything else, or a read that throws, falls back to the bounding box center, and null
        /// means no position could be found.
        /// </summary>
        private Dictionary<string, double> GetLocation(Element elem)
        {
            try
            {
                var loc = elem.Location;
                if (loc is LocationPoint lp)
                {
                    return new Dictionary<string, double>
                    {
                        ["x"] = lp.Point.X, ["y"] = lp.Point.Y, ["z"] = lp.Point.Z
                    };
                }
                if (loc is LocationCurve lc)
                {
                    // The normalized parameter 0.5 is halfway along the curve whatever its length.
                    var midpoint = lc.Curve.Evaluate(0.5, true);
                    return new Dictionary<string, double>
                    {
                        ["x"] = midpoint.X, ["y"] = midpoint.Y, ["z"] = midpoint.Z
                    };
                }
            }
            catch { /* no location info */ }

            // Fallback: bounding box center
            try
            {
                var bbox = elem.get_BoundingBox(null);
                if (bbox != null)
                {
                    // For example, Min (0,0,0) and Max (4,2,10) give the center (2,1,5).
                    var center = (bbox.Min + bbox.Max) / 2;
                    return new Dictionary<string, double>
                    {
                        ["x"] = center.X, ["y"] = center.Y, ["z"] = center.Z
                    };
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The null view gives the element's model-space box. Null is returned when there is no box
        /// or it cannot be read.
        /// </summary>
        private Dictionary<string, object> GetBoundingBox(Element elem)
        {
            try
            {
                var bbox = elem.get_BoundingBox(null);
                if (bbox != null)
                {
                    return new Dictionary<string, object>
                    {
                        ["min"] = new Dictionary<string, double>
                        {
                            ["x"] = bbox.Min.X, ["y"] = bbox.Min.Y, ["z"] = bbox.Min.Z
                        },
                        ["max"] = new Dictionary<string, double>
                        {
                            ["x"] = bbox.Max.X, ["y"] = bbox.Max.Y, ["z"] = bbox.Max.Z
                        }
                    };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// One entry per readable connector, with domain, flow direction, system type, size and at
        /// most one connected element. A connector that throws partway is dropped whole, with no
        /// error logged.
        /// </summary>
        private List<Dictionary<string, object>> GetConnectorInfo(Element elem)
        {
            var connectors = new List<Dictionary<string, object>>();
            var connSet = GetConnectorSet(elem);
            // Elements without connectors get an empty list rather than null.
            if (connSet == null) return connectors;

            foreach (Connector conn in connSet)
            {
                try
                {
                    var info = new Dictionary<string, object>
                    {
                        ["domain"] = conn.Domain.ToString(),
                        ["flow_direction"] = GetFlowDirection(conn),
                        ["system_type"] = GetSystemType(conn)
                    };

                    if (conn.Shape == ConnectorProfileType.Round)
                        info["diameter"] = conn.Radius * 2;
                    else if (conn.Shape == ConnectorProfileType.Rectangular)
                    {
                        info["width"] = conn.Width;
                        info["height"] = conn.Height;
                    }

                    // Connected element
                    if (conn.AllRefs != null)
                    {
                        foreach (Connector refConn in conn.AllRefs)
                        {
                            // Only the first reference owned by a different element is kept. An
                            // unconnected connector has no "connected_element_id" key, and further
                            // links from the same connector are not listed here;
                            // BuildConnectionGraph covers them.
                            if (refConn.Owner != null && refConn.Owner.Id != elem.Id)
                            {
                                info["connected_element_id"] = ElementIdCompat.IdValue(refConn.Owner.Id);
                                break;
                            }
                        }
                    }

                    connectors.Add(info);
                }
                catch { }
            }
            return connectors;
        }

        /// <summary>
        /// Family instances give their connectors through MEPModel and MEP curves through their own
        /// ConnectorManager. Other elements, or a failed read, give null, which both callers treat
        /// as having no connectors.
        /// </summary>
        private ConnectorSet GetConnectorSet(Element elem)
        {
            try
            {
                if (elem is FamilyInstance fi)
                {
                    return fi.MEPModel?.ConnectorManager?.Connectors;
                }
                if (elem is MEPCurve mep)
                {
                    return mep.ConnectorManager?.Connectors;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The system type a connector services, asked of the connector itself:
        /// the duct system type, else the pipe system type, else "Unknown".
        /// </summary>
        private string GetSystemType(Connector connector)
        {
            try { return connector.DuctSystemType.ToString(); } catch { }
            try { return connector.PipeSystemType.ToString(); } catch { }
            return "Unknown";
        }

        private string GetFlowDirection(Connector connector)
        {
            // Only duct and pipe connectors have a flow direction; reading it on any other
            // connector (electrical, say) throws.
            try { return connector.Direction.ToString(); } catch { }
            return "Unknown";
        }

        /// <summary>
        /// An element's parameters as Revit stores them, typed by StorageType:
        /// doubles and integers stay raw, strings stay strings, ElementIds resolve
        /// to the referenced element's name. Parameters without a value are listed
        /// in EmptyNames.
        /// </summary>
        private sealed class ParameterRead
        {
            /// <summary>
            /// Keyed by parameter definition name, and holding the raw value typed by storage type.
            /// </summary>
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public readonly List<string> EmptyNames = new List<string>();
            // Internal-unit id per read parameter.
            public readonly Dictionary<string, object> Units = new Dictionary<string, object>();
            // Display-formatted value per read parameter, kept beside the raw value.
            public readonly Dictionary<string, object> Display = new Dictionary<string, object>();
        }

        /// <summary>
        /// Walks the element's parameters and sorts each into Values or EmptyNames, with unit ids
        /// and display text for numbers and id references. A parameter that throws is logged under
        /// "parameter" with its name and the element's id, and reading goes on. A failure in the
        /// walk itself is logged under "parameters", and the partial result is returned.
        /// </summary>
        private ParameterRead ReadParameters(Element elem)
        {
            var read = new ParameterRead();
            try
            {
                foreach (Parameter param in elem.Parameters)
                {
                    try
                    {
                        string pName = param.Definition?.Name;
                        // Parameters without a definition name cannot be keyed and are skipped.
                        if (string.IsNullOrEmpty(pName)) continue;
                        // The same key can be offered more than once (e.g. "System Type"):
                        // the first value read is kept, and a later, possibly valueless
                        // read must not clobber it.
                        if (read.Values.ContainsKey(pName)) continue;
                        // A name first seen without a value is marked empty, but a later
                        // same-named read that has a value is still stored, so the name can end up
                        // in both Values and EmptyNames.
                        if (!param.HasValue) { MarkEmpty(read, pName); continue; }

                        switch (param.StorageType)
                        {
                            case StorageType.Double:
                                // Doubles stay in Revit's internal units. The display string,
                                // which shows the value in project units, is kept separately by
                                // RecordNumericMeta.
                                read.Values[pName] = param.AsDouble();
                                RecordNumericMeta(read, pName, param);
                                break;
                            case StorageType.Integer:
                                // Integer parameters get the same data type id and display text as
                                // doubles.
                                read.Values[pName] = param.AsInteger();
                                RecordNumericMeta(read, pName, param);
                                break;
                            case StorageType.String:
                                string sVal = param.AsString();
                                // A null or empty string counts as no value, the same as HasValue
                                // being false.
                                if (string.IsNullOrEmpty(sVal)) MarkEmpty(read, pName);
                                else read.Values[pName] = sVal;
                                break;
                            case StorageType.ElementId:
                                var idVal = param.AsElementId();
                                // An invalid id reference is treated as empty.
                                if (idVal == ElementId.InvalidElementId) { MarkEmpty(read, pName); break; }
                                var refElem = _doc.GetElement(idVal);
                                if (refElem == null)
                                {
                                    // Id that no longer resolves (purged/deleted reference).
                                    read.Values[pName] = "";
                                    // An id that no longer resolves stores "" as the value and
                                    // gets no "elementId" unit tag, so the display text is the
                                    // only place the numeric id remains.
                                    read.Display[pName] = "<unresolved id " + ElementIdCompat.IdValue(idVal) + ">";
                                }
                                else
                                {
                                    read.Values[pName] = refElem.Name ?? "";
                                    // Cross-link value: the referenced element id
                                    // is kept beside the name.
                                    read.Units[pName] = "elementId";
                                    // The display entry holds the referenced id as text, so a
                                    // reference to id 12345 stores its name as the value and
                                    // "12345" here.
                                    read.Display[pName] = ElementIdCompat.IdValue(idVal).ToString();
                                }
                                break;
                            default:
                                // Any other storage type, such as one that holds no data, is
                                // listed as empty.
                                MarkEmpty(read, pName);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        RecordError("parameter", (param.Definition?.Name) + ": " + ex.GetType().Name + ": " + ex.Message, ElementIdCompat.IdValue(elem.Id));
                    }
                }
            }
            catch (Exception ex)
            {
                RecordError("parameters", ex.GetType().Name + ": " + ex.Message, ElementIdCompat.IdValue(elem.Id));
            }
            return read;
        }

        private static void MarkEmpty(ParameterRead read, string name)
        {
            // A name is added once and only when no value is stored for it yet, so a name with an
            // earlier value is never added afterwards.
            if (!read.Values.ContainsKey(name) && !read.EmptyNames.Contains(name))
                read.EmptyNames.Add(name);
        }

        /// <summary>
        /// Capture the parameter's data type id (ForgeTypeId) and its display
        /// string alongside the raw internal value.
        /// </summary>
        private static void RecordNumericMeta(ParameterRead read, string name, Parameter param)
        {
            // Each lookup is guarded on its own, so a failure in the data type still lets the
            // display string be stored. A missing id or an empty display string just leaves that
            // key absent.
            try
            {
                var typeId = param.Definition?.GetDataType();
                if (typeId != null && !string.IsNullOrEmpty(typeId.TypeId))
                    read.Units[name] = typeId.TypeId;
            }
            catch { }
            try
            {
                var display = param.AsValueString();
                if (!string.IsNullOrEmpty(display))
                    read.Display[name] = display;
            }
            catch { }
        }

        /// <summary>
        /// Every type seen on an extracted element, with its type parameters.
        /// </summary>
        public List<Dictionary<string, object>> ExtractTypes()
        {
            // The types come out in HashSet order, not in the order they were seen. A type that no
            // longer resolves is skipped, and one that throws is logged under "type" with its id.
            var types = new List<Dictionary<string, object>>();
            foreach (long typeId in _typeIdsSeen)
            {
                try
                {
                    var elem = _doc.GetElement(ElementIdCompat.ToElementId(typeId));
                    if (elem == null) continue;
                    var read = ReadParameters(elem);
                    var td = new Dictionary<string, object>
                    {
                        ["id"] = typeId,
                        ["unique_id"] = elem.UniqueId ?? "",
                        ["name"] = elem.Name ?? "",
                        ["category"] = (elem.Category?.Name ?? "").Replace("OST_", ""),
                        ["family"] = (elem as FamilySymbol)?.Family?.Name ?? "",
                        ["parameters"] = read.Values,
                        ["parameters_empty"] = read.EmptyNames,
                        ["parameter_units"] = read.Units,
                        ["parameter_display"] = read.Display
                    };
                    types.Add(td);
                }
                catch (Exception ex) { RecordError("type", ex.GetType().Name + ": " + ex.Message, typeId); }
            }
            return types;
        }

        /// <summary>English unit name from the document's project units setting.</summary>
        public string GetDocumentUnits()
        {
            try
            {
                // Only the length display unit is read, so none of the extracted numbers are
                // converted by this result.
                var units = _doc.GetUnits();
                var lengthFormat = units.GetFormatOptions(SpecTypeId.Length);
                var unitId = lengthFormat.GetUnitTypeId();

                if (unitId == UnitTypeId.Millimeters) return "millimeters";
                if (unitId == UnitTypeId.Centimeters) return "centimeters";
                if (unitId == UnitTypeId.Meters) return "meters";
                // Feet-and-fractional-inches reports as "feet" and fractional inches as "inches",
                // so each unit family collapses to one name.
                if (unitId == UnitTypeId.FeetFractionalInches) return "feet";
                if (unitId == UnitTypeId.Feet) return "feet";
                if (unitId == UnitTypeId.Inches) return "inches";
                if (unitId == UnitTypeId.FractionalInches) return "inches";
            }
            catch { }
            // Any unit not listed, such as decimeters, or a failed lookup, reports as "feet".
            return "feet";
        }
    }
}
