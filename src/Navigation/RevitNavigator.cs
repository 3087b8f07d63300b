using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace SelleLix.RevitPlugin.Navigation
{
    /// <summary>
    /// Handles a queued NavRequest: open the owning sheet (or plain view),
    /// zoom to the element, and select it.
    ///
    /// All UIDocument / Document operations run in an API context
    /// (Idling handler).
    /// </summary>
    public static class RevitNavigator
    {
        // Minted UniqueIds are document-scoped: the first 36 chars are the
        // source doc's creation GUID. GetElement(UniqueId) is tried first
        // even when that GUID differs from the open doc's; the raw element
        // id fallback is used only when the lookup misses.

        public sealed class NavRequest
        {
            /// <summary>
            /// Only used to tag log lines and can stay empty, while UniqueId is the key every
            /// lookup starts from.
            /// </summary>
            public string IssueId { get; init; } = "";
            public required string UniqueId { get; init; }
            /// <summary>
            /// Raw element id as decimal text. It is only tried when the UniqueId lookup returns
            /// null, and only if it parses as a long.
            /// </summary>
            public string? FallbackElementSourceId { get; init; }
            /// <summary>
            /// When false, every failure is only logged and the user sees nothing.
            /// </summary>
            public bool SurfaceMissingElementWarning { get; init; }
        }

        // Padding around the element so it sits inside the viewport with
        // context around it: 18% of each bbox edge in feet, floored at a
        // minimum of 1 foot.
        private const double PaddingFraction = 0.18;
        /// <summary>
        /// Worked example: a 10 ft wide box gets 1.8 ft on each side, while a 2 ft box would get
        /// 0.36 ft and is raised to 1 ft.
        /// </summary>
        private const double MinPaddingFeet  = 1.0;

        /// <summary>
        /// Single slot: a second ScheduleNavigation before the next idle replaces the first
        /// request, which is then never run.
        /// </summary>
        private static NavRequest? _pending;

        // Post-zoom state. OnIdleNavigate handles the NavRequest on the first
        // idle after ScheduleNavigation; it then defers the zoom to a later
        // idle so Revit has time to commit the view swap triggered by
        // uidoc.ShowElements(). The later idle also validates that the active
        // view's zoom-corners actually changed before giving up and falling
        // back to select.
        private const int MaxZoomRetries = 5;
        /// <summary>
        /// Each retry costs one idle cycle, so a zoom gets at most MaxZoomRetries + 1 attempts (6)
        /// before it gives up. An InvalidElementId as expectedViewId turns off the view-swap check.
        /// </summary>
        private static (ElementId targetId, ElementId expectedViewId, int retriesLeft)? _pendingZoom;
        /// <summary>
        /// min and max are already in host coordinates and are unpadded; TryZoomToRect adds the
        /// padding when the zoom runs.
        /// </summary>
        private static (XYZ min, XYZ max, ElementId expectedViewId, int retriesLeft)? _pendingLinkedZoom;

        // One-time subscription flags, set in OnViewActivated (UIApplication
        // context). Once set to true the next OnViewActivated becomes a no-op.
        private static bool _idleSubscribedOnUiApp;
        /// <summary>
        /// True only while SafeShowElementsSuppressDialog is inside ShowElements, so dialogs raised
        /// at any other time are left alone.
        /// </summary>
        private static bool _suppressShowElementsDialog;
        private static bool _dialogHookSubscribed;

        /// <summary>Store the navigation request; actual work happens during
        /// the next Revit idle notification.</summary>
        public static bool ScheduleNavigation(NavRequest req)
        {
            // A null request leaves any pending request in place.
            if (req is null) return false;
            _pending = req;
            PluginLog.Write(
                $"[Navigate] scheduled issue_id={req.IssueId} " +
                $"unique_id={req.UniqueId} " +
                $"fallback_source_id={req.FallbackElementSourceId ?? "null"}");
            return true;
        }

        /// <summary>
        /// Wire <see cref="OnIdleNavigate"/> to <c>UIApplication.Idling</c>
        /// and <see cref="OnDialogShowing"/> to
        /// <c>UIApplication.DialogBoxShowing</c>, using the UIApplication
        /// passed as sender. One-time subscription.
        /// </summary>
        public static void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            // Once the Idling subscription has succeeded, this returns before the dialog-hook
            // step, so a dialog hook that failed to subscribe is not tried again.
            if (_idleSubscribedOnUiApp) return;

            // The UIApplication is taken from sender, so the subscription happens only when Revit
            // raises this with a UIApplication.
            if (sender is not UIApplication uiApp) return;
            try
            {
                uiApp.Idling += OnIdleNavigate;
                // Set only after += succeeds, so a failed subscription is tried again on the next
                // view activation.
                _idleSubscribedOnUiApp = true;
                PluginLog.Write("[Navigate] idling_subscribed_via_view_activated");
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] idling_subscribe_failed " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
            }

            // Auto-OK Revit's "There is no open view" dialog fired by
            // uidoc.ShowElements() so it doesn't block the idle handler.
            if (!_dialogHookSubscribed)
            {
                try
                {
                    uiApp.DialogBoxShowing += OnDialogShowing;
                    _dialogHookSubscribed = true;
                    PluginLog.Write("[Navigate] dialog_hook_subscribed");
                }
                catch (Exception ex)
                {
                    PluginLog.Write(
                        $"[Navigate] dialog_hook_subscribe_failed " +
                        $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                }
            }
        }

        /// <summary>Auto-dismiss Revit dialogs triggered by a failed ShowElements
        /// activation when <see cref="_suppressShowElementsDialog"/> is set.
        /// Matches on dialog body text rather than DialogId.</summary>
        public static void OnDialogShowing(object? sender, DialogBoxShowingEventArgs e)
        {
            // Dialogs are only touched while a ShowElements call made by this class is running.
            if (!_suppressShowElementsDialog) return;

            string? body = null;
            // Only task dialogs carry a readable message here; any other dialog type leaves body
            // null and is never overridden.
            if (e is TaskDialogShowingEventArgs tda)
            {
                body = tda.Message;
            }

            // Matches on the message text, case-insensitive, anywhere in the body.
            if (body is not null &&
                body.IndexOf("no open view", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Answers OK on the user's behalf so the dialog cannot block the idle handler.
                e.OverrideResult((int)TaskDialogResult.Ok);
                PluginLog.Write(
                    $"[Navigate] dialog_auto_ok dialog_id=\"{e.DialogId ?? "null"}\"");
            }
        }

        /// <summary>Idle handler: performs the NavRequest if one is queued,
        /// otherwise services a deferred zoom from a previous idle.</summary>
        public static void OnIdleNavigate(object? sender, IdlingEventArgs e)
        {
            var req = _pending;
            if (req is not null)
            {
                // Cleared before any work so a request that throws is not run again on every later
                // idle.
                _pending = null;
                try
                {
                    if (sender is not UIApplication uiApp)
                    {
                        // A sender that is not a UIApplication drops the request, because _pending
                        // was already cleared.
                        PluginLog.Write("[Navigate] idle_bad_sender issue_id=" + req.IssueId);
                        return;
                    }
                    var uidoc = uiApp.ActiveUIDocument;
                    if (uidoc is null)
                    {
                        PluginLog.Write("[Navigate] idle_no_uidoc issue_id=" + req.IssueId);
                        if (req.SurfaceMissingElementWarning)
                            ShowWarning("No active Revit document.");
                        return;
                    }
                    NavigateInApiContext(uidoc, req);
                }
                catch (Exception ex)
                {
                    PluginLog.Write(
                        $"[Navigate] idle_unhandled issue_id={req.IssueId} " +
                        $"exception={ex.GetType().Name} msg=\"{ex.Message}\" " +
                        $"first_frame=\"{FirstStackFrame(ex)}\"");
                    if (req.SurfaceMissingElementWarning)
                        ShowWarning(
                            "Couldn't navigate to this issue. " +
                            "See debug.log for details.");
                }
                // A fresh request takes the whole idle, and any deferred zoom waits for a later
                // idle. NavigateInApiContext usually replaces that zoom with a new one anyway.
                return;
            }

            // No fresh NavRequest — service a deferred zoom if one is queued.
            if (_pendingZoom is { } pz)
            {
                // Cleared first, so a throw below ends the deferred zoom instead of retrying it;
                // only the explicit retry branches put it back.
                _pendingZoom = null;
                try
                {
                    if (sender is not UIApplication uiApp) return;
                    var uidoc = uiApp.ActiveUIDocument;
                    if (uidoc is null) return;

                    // Did the view swap commit in time?
                    ElementId activeViewId = ElementId.InvalidElementId;
                    // If ActiveView throws or is null, the id stays Invalid and will not match a
                    // real expected view, so the step counts as a retry.
                    try { activeViewId = uidoc.ActiveView?.Id ?? ElementId.InvalidElementId; }
                    catch { /* leave Invalid */ }

                    // Compared by IdValue() rather than by ElementId reference. An Invalid
                    // expected id means no view was known when the zoom was queued, so the zoom
                    // runs in whatever view is active.
                    bool idMatch =
                        pz.expectedViewId.IdValue() == activeViewId.IdValue() ||
                        Equals(pz.expectedViewId, ElementId.InvalidElementId);

                    if (!idMatch)
                    {
                        if (pz.retriesLeft > 0)
                        {
                            // Re-queued with one fewer retry, so it is picked up on the next idle
                            // provided no new NavRequest arrives first.
                            _pendingZoom = (pz.targetId, pz.expectedViewId, pz.retriesLeft - 1);
                            PluginLog.Write(
                                $"[Navigate] zoom_retry_view_not_ready " +
                                $"active_view_id={activeViewId.IdValue()} " +
                                $"expected_view_id={pz.expectedViewId.IdValue()} " +
                                $"retries_left={pz.retriesLeft - 1}");
                        }
                        else
                        {
                            PluginLog.Write(
                                $"[Navigate] zoom_gave_up reason=view_swap_never_committed " +
                                $"active_view_id={activeViewId.IdValue()} " +
                                $"expected_view_id={pz.expectedViewId.IdValue()}");
                        }
                        return;
                    }

                    var doc = uidoc.Document;
                    // The target is looked up again by id, because the element may have been
                    // deleted during the idle cycles in between.
                    var elem = doc.GetElement(pz.targetId);
                    if (elem is null)
                    {
                        PluginLog.Write(
                            $"[Navigate] zoom_skipped_no_element target_id={pz.targetId.IdValue()}");
                        return;
                    }

                    // The zoom must succeed AND move the view's corners.
                    var prevCorners = TryGetZoomCorners(uidoc, activeViewId);
                    bool zoomLanded = TryZoomToElementBbox(uidoc, elem);
                    var newCorners = TryGetZoomCorners(uidoc, activeViewId);
                    // ZoomCornersEqual returns false when either read fails, so unreadable corners
                    // count as changed, and a successful zoom then selects at once.
                    bool cornersChanged = !ZoomCornersEqual(prevCorners, newCorners);

                    if (zoomLanded && cornersChanged)
                    {
                        // Selection comes after the zoom so that the selected element is the one
                        // centred in the view.
                        TrySelectElement(uidoc, elem);
                        return;
                    }

                    if (pz.retriesLeft > 0)
                    {
                        _pendingZoom = (pz.targetId, pz.expectedViewId, pz.retriesLeft - 1);
                        PluginLog.Write(
                            $"[Navigate] zoom_retry_no_corner_change " +
                            $"zoom_landed={zoomLanded} corners_changed={cornersChanged} " +
                            $"retries_left={pz.retriesLeft - 1}");
                    }
                    else
                    {
                        PluginLog.Write(
                            $"[Navigate] zoom_gave_up reason=corners_unchanged " +
                            $"zoom_landed={zoomLanded}");
                        // Even after all retries fail, the element is still selected so the user
                        // gets the selection without the zoom.
                        TrySelectElement(uidoc, elem);
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.Write(
                        $"[Navigate] zoom_idle_unhandled " +
                        $"exception={ex.GetType().Name} msg=\"{ex.Message}\" " +
                        $"first_frame=\"{FirstStackFrame(ex)}\"");
                }
                return;
            }

            // Service a deferred linked-element zoom if one is queued.
            if (_pendingLinkedZoom is { } pl)
            {
                // Handled only on an idle with no fresh request and no element zoom pending;
                // otherwise it waits.
                _pendingLinkedZoom = null;
                try
                {
                    if (sender is not UIApplication uiApp) return;
                    var uidoc = uiApp.ActiveUIDocument;
                    if (uidoc is null) return;

                    ElementId activeViewId = ElementId.InvalidElementId;
                    try { activeViewId = uidoc.ActiveView?.Id ?? ElementId.InvalidElementId; }
                    catch { }

                    bool idMatch =
                        pl.expectedViewId.IdValue() == activeViewId.IdValue() ||
                        Equals(pl.expectedViewId, ElementId.InvalidElementId);

                    if (!idMatch)
                    {
                        // Retries here are logged only when they run out, unlike the element-zoom
                        // branch.
                        if (pl.retriesLeft > 0)
                            _pendingLinkedZoom = (pl.min, pl.max, pl.expectedViewId, pl.retriesLeft - 1);
                        else
                            PluginLog.Write("[Navigate] linked_zoom_gave_up reason=view_swap_never_committed");
                        return;
                    }

                    // Same corner-change test as the element zoom: an unchanged view costs one
                    // retry.
                    var prevLinked = TryGetZoomCorners(uidoc, activeViewId);
                    bool linkedDone = TryZoomToRect(uidoc, pl.min, pl.max);
                    var newLinked = TryGetZoomCorners(uidoc, activeViewId);
                    bool linkedChanged = !ZoomCornersEqual(prevLinked, newLinked);

                    // No selection here: FocusLinkedElement already set the link reference
                    // selection before the zoom was queued.
                    if (linkedDone && linkedChanged) { return; }

                    if (pl.retriesLeft > 0)
                        _pendingLinkedZoom = (pl.min, pl.max, pl.expectedViewId, pl.retriesLeft - 1);
                    else
                        PluginLog.Write("[Navigate] linked_zoom_gave_up reason=corners_unchanged");
                }
                catch (Exception ex)
                {
                    PluginLog.Write(
                        $"[Navigate] linked_zoom_idle_unhandled " +
                        $"exception={ex.GetType().Name} msg=\"{ex.Message}\" " +
                        $"first_frame=\"{FirstStackFrame(ex)}\"");
                }
            }
        }

        // ------------------------------------------------------------------
        // Corner-change detection — distinguishes "zoom applied to new view"
        // from "zoom applied to a view whose corners didn't move".
        // ------------------------------------------------------------------

        private static (XYZ min, XYZ max)? TryGetZoomCorners(UIDocument uidoc, ElementId viewId)
        {
            try
            {
                // Finds the open UI view whose id equals viewId. An Invalid id or a closed view
                // gives null, and so does any exception.
                var uiv = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == viewId);
                if (uiv is null) return null;
                var corners = uiv.GetZoomCorners();
                // Only the first two corners are used, as the lower-left and upper-right of the
                // view.
                if (corners is null || corners.Count < 2) return null;
                return (corners[0], corners[1]);
            }
            catch { return null; }
        }

        private static bool ZoomCornersEqual(
            (XYZ min, XYZ max)? a,
            (XYZ min, XYZ max)? b)
        {
            // A missing reading is never equal, so callers treat it as a changed view.
            if (!a.HasValue || !b.HasValue) return false;
            // Only X and Y are compared, within 0.001 ft (about 0.3 mm); Z changes are ignored.
            const double toleranceFeet = 0.001;
            return Math.Abs(a.Value.min.X - b.Value.min.X) < toleranceFeet &&
                   Math.Abs(a.Value.min.Y - b.Value.min.Y) < toleranceFeet &&
                   Math.Abs(a.Value.max.X - b.Value.max.X) < toleranceFeet &&
                   Math.Abs(a.Value.max.Y - b.Value.max.Y) < toleranceFeet;
        }

        // ------------------------------------------------------------------
        // Actual navigation — runs inside an API context callback.
        // ------------------------------------------------------------------

        private static void NavigateInApiContext(UIDocument uidoc, NavRequest req)
        {
            Document doc;
            // Failure here ends the request without a user warning.
            try { doc = uidoc.Document; }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] doc_access_failed issue_id={req.IssueId} " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                return;
            }

            // Episode-guid check. Minted UniqueIds are
            // `{creation_guid}-{element_id_hex}`. A mismatch with the open
            // doc's guid is only logged; the lookup below still runs.
            if (TryExtractEpisodeGuid(req.UniqueId, out var reqGuid))
            {
                System.Guid openGuid = System.Guid.Empty;
                try { openGuid = doc.CreationGUID; } catch { /* ignore */ }

                // An unreadable or empty CreationGUID skips the comparison, so no mismatch is
                // logged.
                if (openGuid != System.Guid.Empty && reqGuid != openGuid)
                {
                    PluginLog.Write(
                        $"[Navigate] episode_mismatch issue_id={req.IssueId} " +
                        $"issue_episode={reqGuid} doc_episode={openGuid} " +
                        $"note=\"trying GetElement anyway — likely legitimate cross-family element\"");
                }
            }

            // Try the element the issue was resolved to first.
            Element? elem = null;
            // GetElement(string) returns null when no element matches; that case falls through to
            // the raw-id fallback below.
            try { elem = doc.GetElement(req.UniqueId); }
            catch (Exception ex)
            {
                // Revit's UniqueId lookup can throw for uids whose format
                // strays from the canonical layout.
                PluginLog.Write(
                    $"[Navigate] resolve_element_failed issue_id={req.IssueId} " +
                    $"unique_id={req.UniqueId} exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                if (req.SurfaceMissingElementWarning)
                    ShowWarning("Couldn't resolve this element in the open model.");
                // A throwing UniqueId lookup ends the request here, so the raw-id fallback is
                // never tried in that case.
                return;
            }

            // Fallback: if the UniqueId lookup returned null AND a scalar
            // element_id was supplied, try the raw id.
            if (elem is null &&
                !string.IsNullOrEmpty(req.FallbackElementSourceId) &&
                long.TryParse(req.FallbackElementSourceId, out var fbId))
            {
                try
                {
                    // The raw id is resolved in the open document even when the GUID check above
                    // logged a mismatch, so it may hit a different element with the same number.
                    elem = doc.GetElement(fbId.ToElementId());
                    if (elem is not null)
                    {
                        PluginLog.Write(
                            $"[Navigate] resolve_element_fallback issue_id={req.IssueId} " +
                            $"element_id={fbId}");
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.Write(
                        $"[Navigate] resolve_element_fallback_failed issue_id={req.IssueId} " +
                        $"element_id={fbId} exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                }
            }

            if (elem is null)
            {
                PluginLog.Write(
                    $"[Navigate] resolve_element found=false " +
                    $"issue_id={req.IssueId} unique_id={req.UniqueId}");
                if (req.SurfaceMissingElementWarning)
                    ShowWarning(
                        "Element not found in the open model — it may have been " +
                        "deleted or belong to a different .rvt file.");
                return;
            }
            PluginLog.Write(
                $"[Navigate] resolve_element found=true " +
                $"issue_id={req.IssueId} unique_id={req.UniqueId} " +
                $"class={elem.GetType().Name}");

            // --- Determine what to show as the view ---

            // If the element IS a sheet, we need ShowElements on the
            // sheet itself so Revit activates it.
            if (elem is ViewSheet sheetElem)
            {
                PluginLog.Write(
                    $"[Navigate] target_view kind=sheet " +
                    $"sheet_number={sheetElem.SheetNumber}");

                // Prefer the title block element on the sheet as the
                // zoom target so the full drawing border is in view.
                var tb = FindTitleBlockOnSheet(doc, sheetElem);
                if (tb is not null)
                {
                    PluginLog.Write(
                        $"[Navigate] zoom_target_remapped " +
                        $"to_title_block_id={tb.Id.IdValue()}");
                    SafeShowElementsSuppressDialog(uidoc, tb);
                    // The expected view is the sheet itself, not the title block, because
                    // ShowElements on the title block should activate the sheet that owns it.
                    _pendingZoom = (tb.Id, sheetElem.Id, MaxZoomRetries);
                    PluginLog.Write(
                        $"[Navigate] zoom_deferred_to_next_idle target_id={tb.Id.IdValue()} " +
                        $"expected_view_id={sheetElem.Id.IdValue()} retries={MaxZoomRetries}");
                    return;
                }

                PluginLog.Write("[Navigate] no_title_block_on_sheet");
                SafeShowElementsSuppressDialog(uidoc, sheetElem);
                // Without a title block, the sheet element is both the zoom target and the
                // expected view. Its bounding box decides the zoom rect.
                _pendingZoom = (sheetElem.Id, sheetElem.Id, MaxZoomRetries);
                return;
            }

            // Normal element — call ShowElements, which opens a view
            // containing it.
            SafeShowElementsSuppressDialog(uidoc, elem);

            // Log the resulting active view so the trace shows the
            // user's actual landing view.
            try
            {
                var av = uidoc.ActiveView;
                if (av is not null)
                {
                    var viewKind = av switch
                    {
                        ViewSheet vs => "sheet sheet_number=" + vs.SheetNumber,
                        _ => av.ViewType.ToString().ToLowerInvariant()
                    };
                    PluginLog.Write(
                        $"[Navigate] target_view view_id={av.Id.IdValue()} kind={viewKind}");
                }
            }
            catch { }

            // Capture the expected view — the active view if available,
            // otherwise the element's owner view — so OnIdleNavigate can
            // detect whether the view swap actually happened before zooming.
            var expectedViewId = elem.OwnerViewId;
            try
            {
                var av = uidoc.ActiveView;
                // The view read right after ShowElements is recorded as the view the zoom should
                // land in. The idle check only proves that this view is still active.
                if (av is not null) expectedViewId = av.Id;
            }
            catch { /* leave the ownerView fallback */ }

            _pendingZoom = (elem.Id, expectedViewId, MaxZoomRetries);
            PluginLog.Write(
                $"[Navigate] zoom_deferred_to_next_idle target_id={elem.Id.IdValue()} " +
                $"expected_view_id={expectedViewId.IdValue()} retries={MaxZoomRetries}");
        }

        /// <summary>Run <see cref="SafeShowElements"/> with dialog-suppression
        /// flag set, so the "There is no open view" dialog (if it fires) is
        /// auto-OK'd by <see cref="OnDialogShowing"/> rather than blocking
        /// the idle handler.</summary>
        private static void SafeShowElementsSuppressDialog(UIDocument uidoc, Element elem)
        {
            // Reset in finally so that an exception from ShowElements cannot leave every later
            // dialog suppressed.
            _suppressShowElementsDialog = true;
            try { SafeShowElements(uidoc, elem); }
            finally { _suppressShowElementsDialog = false; }
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// 1-click navigation: open the view containing this element and
        /// select it.
        /// </summary>
        public static bool FocusElement(UIDocument? uidoc, ElementId? id)
        {
            // Synchronous path with no deferred zoom: it relies on ShowElements alone to frame the
            // element, then selects it.
            if (uidoc is null || id is null) return false;

            Element? elem;
            try { elem = uidoc.Document.GetElement(id); }
            catch { return false; }
            if (elem is null) return false;

            SafeShowElementsSuppressDialog(uidoc, elem);

            // Selects by the caller's id, which was just resolved to elem.
            try { uidoc.Selection.SetElementIds(new[] { id }); }
            catch { /* selection failure is non-fatal */ }

            return true;
        }

        /// <summary>
        /// Select a linked element through its RevitLinkInstance in the host
        /// doc, show the link instance, then defer a zoom to the linked
        /// element's bounding box transformed through
        /// <see cref="RevitLinkInstance.GetTotalTransform"/>.
        /// </summary>
        public static bool FocusLinkedElement(
            UIDocument? uidoc,
            ElementId linkInstanceId,
            long linkedElementId)
        {
            if (uidoc is null) return false;

            Document hostDoc;
            try { hostDoc = uidoc.Document; }
            catch { return false; }

            RevitLinkInstance? linkInstance;
            try { linkInstance = hostDoc.GetElement(linkInstanceId) as RevitLinkInstance; }
            catch { return false; }
            if (linkInstance is null) return false;

            Document? linkedDoc;
            try { linkedDoc = linkInstance.GetLinkDocument(); }
            catch { return false; }

            if (linkedDoc is null)
            {
                PluginLog.Write("[Navigate] linked_focus_link_not_loaded");
                return false;
            }

            Element? linkedElem;
            try { linkedElem = linkedDoc.GetElement(linkedElementId.ToElementId()); }
            catch { return false; }
            if (linkedElem is null) return false;

            // Select the linked element by its link reference.
            try
            {
                // Selection goes through a link reference because the linked element's id is
                // meaningless in the host document.
                var linkedRef = new Reference(linkedElem).CreateLinkReference(linkInstance);
                uidoc.Selection.SetReferences(new[] { linkedRef });
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] linked_select_failed exception={ex.GetType().Name} msg=\"{ex.Message}\"");
            }

            // Shows the link instance, not the linked element, because only host elements can be
            // passed to ShowElements.
            SafeShowElementsSuppressDialog(uidoc, linkInstance);

            // Zoom to linked element's bbox transformed to host coordinates.
            try
            {
                // Null view means a model-space box in the linked document's coordinates.
                var bb = linkedElem.get_BoundingBox(null);
                if (bb is not null)
                {
                    var t = linkInstance.GetTotalTransform();
                    // All eight corners are transformed because a rotated link turns the box, and
                    // min and max alone would not enclose it.
                    var corners = new[]
                    {
                        t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z)),
                        t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
                        t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)),
                        t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)),
                        t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)),
                        t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)),
                        t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)),
                        t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)),
                    };
                    // Rebuilds an axis-aligned host box around the transformed corners. Example: a
                    // 2 x 1 box in a link rotated 90° becomes 1 x 2 in the host.
                    double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                    foreach (var p in corners)
                    {
                        if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                        if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                        if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
                    }
                    ElementId viewIdForZoom = ElementId.InvalidElementId;
                    // The expected view is whatever became active after ShowElements on the link
                    // instance; if that cannot be read, the check is skipped.
                    try { viewIdForZoom = uidoc.ActiveView?.Id ?? ElementId.InvalidElementId; } catch { }
                    _pendingLinkedZoom = (
                        new XYZ(minX, minY, minZ),
                        new XYZ(maxX, maxY, maxZ),
                        viewIdForZoom,
                        MaxZoomRetries);
                    PluginLog.Write($"[Navigate] linked_zoom_deferred expected_view_id={viewIdForZoom.IdValue()} retries={MaxZoomRetries}");
                }
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] linked_bbox_failed exception={ex.GetType().Name} msg=\"{ex.Message}\"");
            }

            // True once the element is found, even if selection, bbox or zoom queuing failed;
            // those failures are only logged.
            return true;
        }

        private static void SafeShowElements(UIDocument uidoc, Element elem)
        {
            try
            {
                uidoc.ShowElements(elem);
                PluginLog.Write(
                    $"[Navigate] show_elements_complete element_id={elem.Id.IdValue()}");
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] show_elements_failed " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
            }
        }

        private static bool TryZoomToElementBbox(UIDocument uidoc, Element zoomTarget)
        {
            View? activeView;
            try { activeView = uidoc.ActiveView; }
            catch { return false; }
            if (activeView is null) return false;

            BoundingBoxXYZ? bbox;
            // A view-scoped box can be null when the element is not visible in that view.
            try { bbox = zoomTarget.get_BoundingBox(activeView); }
            catch { return false; }

            // If the view-scoped bbox comes back empty, fall back to the
            // unscoped bbox.
            if (bbox is null)
            {
                try { bbox = zoomTarget.get_BoundingBox(null); }
                catch { bbox = null; }
            }

            if (bbox is null)
            {
                PluginLog.Write(
                    $"[Navigate] zoom_skipped reason=no_bbox " +
                    $"view_id={activeView.Id.IdValue()}");
                return false;
            }

            // Add padding in model feet.
            var min = bbox.Min;
            var max = bbox.Max;
            double dx = max.X - min.X;
            double dy = max.Y - min.Y;
            double padX = Math.Max(dx * PaddingFraction, MinPaddingFeet);
            double padY = Math.Max(dy * PaddingFraction, MinPaddingFeet);

            // Sheets are 2D, so Z is flattened to 0 for both corners.
            double zMin = activeView is ViewSheet ? 0.0 : min.Z;
            double zMax = activeView is ViewSheet ? 0.0 : max.Z;

            double loX = min.X - padX;
            double loY = min.Y - padY;
            double hiX = max.X + padX;
            double hiY = max.Y + padY;

            // Clamp the zoom rect to the sheet's outline when the clamped
            // rect is still non-empty.
            if (activeView is ViewSheet)
            {
                try
                {
                    var outline = activeView.Outline;
                    if (outline is not null)
                    {
                        double sMinU = outline.Min.U, sMinV = outline.Min.V;
                        double sMaxU = outline.Max.U, sMaxV = outline.Max.V;
                        double cLoX = Math.Max(loX, sMinU);
                        double cLoY = Math.Max(loY, sMinV);
                        double cHiX = Math.Min(hiX, sMaxU);
                        double cHiY = Math.Min(hiY, sMaxV);
                        // Clamping is used only if the clamped rect still has positive width and
                        // height. Example: a rect that lies fully off the sheet would clamp to an
                        // empty one, so the raw rect is kept.
                        if (cHiX > cLoX && cHiY > cLoY)
                        {
                            // Exact comparison is enough here because an unchanged edge is the
                            // same double copied by Math.Max or Math.Min.
                            if (cLoX != loX || cLoY != loY || cHiX != hiX || cHiY != hiY)
                            {
                                PluginLog.Write(
                                    $"[Navigate] zoom_clamped_to_sheet " +
                                    $"raw=({loX:F2},{loY:F2})-({hiX:F2},{hiY:F2}) " +
                                    $"clamped=({cLoX:F2},{cLoY:F2})-({cHiX:F2},{cHiY:F2}) " +
                                    $"sheet=({sMinU:F2},{sMinV:F2})-({sMaxU:F2},{sMaxV:F2})");
                            }
                            loX = cLoX; loY = cLoY; hiX = cHiX; hiY = cHiY;
                        }
                    }
                }
                catch (Exception exOutline)
                {
                    PluginLog.Write(
                        $"[Navigate] sheet_outline_query_failed " +
                        $"exception={exOutline.GetType().Name} msg=\"{exOutline.Message}\" " +
                        $"— using unclamped rect");
                }
            }

            var lo = new XYZ(loX, loY, zMin);
            var hi = new XYZ(hiX, hiY, zMax);

            UIView? uiv = null;
            try
            {
                // A view can be active without an open UIView, for example right after a swap, and
                // then the zoom fails and the caller retries.
                uiv = uidoc.GetOpenUIViews()
                           .FirstOrDefault(v => v.ViewId == activeView.Id);
            }
            catch { return false; }

            if (uiv is null)
            {
                PluginLog.Write(
                    $"[Navigate] zoom_skipped reason=no_open_uiview " +
                    $"view_id={activeView.Id.IdValue()}");
                return false;
            }

            try
            {
                // Returning true here only means the call did not throw. Callers still compare
                // corners to see whether the view moved.
                uiv.ZoomAndCenterRectangle(lo, hi);
                PluginLog.Write(
                    $"[Navigate] zoom view_id={activeView.Id.IdValue()} " +
                    $"element_id={zoomTarget.Id.IdValue()} " +
                    $"rect_min=({lo.X:F2},{lo.Y:F2}) " +
                    $"rect_max=({hi.X:F2},{hi.Y:F2})");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] zoom_failed view_id={activeView.Id.IdValue()} " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                return false;
            }
        }

        private static void TrySelectElement(UIDocument uidoc, Element elem)
        {
            try
            {
                uidoc.Selection.SetElementIds(new[] { elem.Id });
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] select_failed " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
            }
        }

        /// <summary>Zoom the active view to an explicit XYZ rect — used for
        /// linked-element bbox transforms that don't produce an Element.</summary>
        private static bool TryZoomToRect(UIDocument uidoc, XYZ min, XYZ max)
        {
            View? activeView;
            try { activeView = uidoc.ActiveView; }
            catch { return false; }
            if (activeView is null) return false;

            // Same padding and sheet-Z rules as TryZoomToElementBbox, but with no sheet-outline
            // clamping.
            double dx = max.X - min.X, dy = max.Y - min.Y;
            double padX = Math.Max(dx * PaddingFraction, MinPaddingFeet);
            double padY = Math.Max(dy * PaddingFraction, MinPaddingFeet);
            double zMin = activeView is ViewSheet ? 0.0 : min.Z;
            double zMax = activeView is ViewSheet ? 0.0 : max.Z;

            var lo = new XYZ(min.X - padX, min.Y - padY, zMin);
            var hi = new XYZ(max.X + padX, max.Y + padY, zMax);

            UIView? uiv;
            try
            {
                uiv = uidoc.GetOpenUIViews()
                           .FirstOrDefault(v => v.ViewId == activeView.Id);
            }
            catch { return false; }
            if (uiv is null) return false;

            try
            {
                uiv.ZoomAndCenterRectangle(lo, hi);
                PluginLog.Write(
                    $"[Navigate] linked_zoom view_id={activeView.Id.IdValue()} " +
                    $"rect_min=({lo.X:F2},{lo.Y:F2}) rect_max=({hi.X:F2},{hi.Y:F2})");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] linked_zoom_failed " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        /// <summary>Find the first FamilyInstance on a sheet whose category
        /// is Titleblocks. Returns null if none is placed.</summary>
        private static FamilyInstance? FindTitleBlockOnSheet(Document doc, ViewSheet sheet)
        {
            try
            {
                // Only instances owned by this sheet's view are returned; when several exist, the
                // first in collector order is used.
                return new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                PluginLog.Write(
                    $"[Navigate] title_block_lookup_failed " +
                    $"sheet_id={sheet.Id.IdValue()} " +
                    $"exception={ex.GetType().Name} msg=\"{ex.Message}\"");
                return null;
            }
        }

        /// <summary>Find the first sheet that has this view placed on it.</summary>
        private static ViewSheet? FindSheetContainingView(Document doc, ElementId viewId)
        {
            try
            {
                // Scans every sheet, and the first sheet in collector order that has viewId placed
                // wins.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .FirstOrDefault(s => s.GetAllPlacedViews().Contains(viewId));
            }
            catch
            {
                return null;
            }
        }

        private static bool TryExtractEpisodeGuid(string uniqueId, out System.Guid episode)
        {
            episode = System.Guid.Empty;
            // At least 37 characters are needed: a 36-character GUID plus the '-' that must follow
            // it.
            if (string.IsNullOrEmpty(uniqueId) || uniqueId.Length < 37)
                return false;
            // 36-char guid then '-' then hex element id.
            if (uniqueId[36] != '-') return false;
            return System.Guid.TryParse(uniqueId[..36], out episode);
        }

        private static string FirstStackFrame(Exception ex)
        {
            var s = ex.StackTrace;
            // The result is empty when there is no stack trace, for example for an exception that
            // was never thrown.
            if (string.IsNullOrEmpty(s)) return "";
            var nl = s.IndexOf('\n');
            // Keeps only the first line, and double quotes become single quotes, because the frame
            // is written inside a quoted log field.
            return (nl > 0 ? s[..nl] : s).Trim().Replace("\"", "'");
        }

        private static void ShowWarning(string text)
        {
            PluginLog.Write($"[Navigate] warning_shown text=\"{text}\"");
            try
            {
                ShowWarningBox(text);
            }
            catch { }
        }

        // The WPF part stands in its own method, so that where WPF cannot load the failure is
        // caught in ShowWarning instead of escaping the idle handler.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowWarningBox(string text)
        {
            // BeginInvoke queues the box and returns at once, so the idle handler is not
            // blocked by a modal dialog. If there is no WPF Application, nothing is shown.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Windows.MessageBox.Show(text, "SelleLix",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }));
        }
    }
}
