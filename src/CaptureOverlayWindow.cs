/*
 * Runs a full-screen overlay over a captured screenshot. On it the user drags out a selection,
 * annotates it with pen strokes, arrows and text, and then saves it or copies a sampled color. The
 * mouse handlers route each press, move and release by the current EditorMode and a set of
 * in-progress flags (selecting, resizing, moving, deleting, drawing), so one gesture at a time is
 * begun, continued and ended. Each finished annotation is an AnnotationVisual that pairs a data
 * record with WPF elements on OverlayCanvas; the list order is both drawing order and hit-search
 * order. Adds and erases go through undo and redo stacks, while a new selection discards all
 * annotations and history. Every annotation element is clipped to the selection, so the masks,
 * handles, toolbar and clips are recomputed whenever the selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using WinDrawing = System.Drawing;

namespace QuickShot;

public partial class CaptureOverlayWindow : Window
{
    /// <summary>
    /// Committed annotations in the order they were added or restored. This order is the z-order
    /// built by AddAnnotationElement and the search order for FindVisual and DeleteAt, which take
    /// the last match so the topmost visual wins.
    /// </summary>
    private readonly List<AnnotationVisual> _annotationVisuals = [];
    /// <summary>
    /// Each action lists the visuals it removed and the visuals it added. Undo reverses an action
    /// and moves it to the redo stack, and Redo does the opposite; PushUndo empties the redo stack.
    /// </summary>
    private readonly Stack<AnnotationAction> _undoStack = [];
    private readonly Stack<AnnotationAction> _redoStack = [];
    /// <summary>
    /// Points of the pen stroke or curved arrow being drawn, kept apart from the live element
    /// because the curved arrow's polyline is rebuilt, trimmed, from these on every move.
    /// </summary>
    private readonly List<Point> _activePoints = [];
    private readonly ScreenCaptureResult _capture;
    private readonly Action<string>? _onSaved;
    private readonly string? _saveFolder;
    /// <summary>
    /// A Bgra32 copy of the capture, read one pixel at a time by GetPixelColor, so the byte order
    /// is known whatever the capture's own pixel format is.
    /// </summary>
    private readonly BitmapSource _colorSamplingBitmap;

    /// <summary>
    /// Each family keeps its own size step. ApplyCurrentSizeForFamily turns the step into the
    /// thickness or text size fields below, and pen and arrow share the same thickness field.
    /// </summary>
    private ToolSize _penSize = ToolSize.XS;
    private ToolSize _arrowSize = ToolSize.XS;
    private ToolSize _textSize = ToolSize.S;
    /// <summary>
    /// _activeFamily says which tool menu is open and decides whether a press outside the selection
    /// starts a new one; _mode picks the gesture that a press inside the selection begins.
    /// </summary>
    private ToolFamily _activeFamily = ToolFamily.None;
    private EditorMode _mode = EditorMode.None;
    private Color _currentColor = Color.FromRgb(82, 88, 255);
    private double _currentThickness = 3;
    private double _currentTextSize = 24;
    private bool _curvedArrow;
    /// <summary>
    /// Rect.Empty means there is no selection. Otherwise the rect is in OverlayCanvas coordinates,
    /// normalized and clamped to the canvas by UpdateSelectionVisual.
    /// </summary>
    private Rect _selection = Rect.Empty;
    /// <summary>
    /// Count of _annotationVisuals when the current tool menu opened; Back removes every visual
    /// from this index on.
    /// </summary>
    private int _toolSessionStart;

    /// <summary>
    /// Start corner of a selection drag and start point of an arrow; the two gestures do not run at
    /// the same time.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Corner opposite the grabbed handle; it stays put while the grabbed corner follows the
    /// pointer.
    /// </summary>
    private Point _resizeFixedPoint;
    private ResizeHandle _resizeHandle = ResizeHandle.None;
    /// <summary>
    /// A press sets one of these flags, a move continues that gesture, and a release clears the
    /// flag and releases mouse capture.
    /// </summary>
    private bool _isSelecting;
    private bool _isResizing;
    private bool _isDrawing;
    private bool _isDeleting;
    /// <summary>
    /// Previous eraser position, so ContinueDelete can fill in the path between two mouse events.
    /// </summary>
    private Point _lastDeletePoint;
    /// <summary>
    /// Live elements of the stroke in progress. On release they become the committed annotation's
    /// elements, or they are removed when the gesture is too small.
    /// </summary>
    private Polyline? _activePolyline;
    private Line? _activeArrowLine;
    private Polygon? _activeArrowHead;
    /// <summary>
    /// The visual being dragged, or null when nothing is moving; _lastMovePoint gives the delta for
    /// each event.
    /// </summary>
    private AnnotationVisual? _movingVisual;
    private Point _lastMovePoint;

    public CaptureOverlayWindow(ScreenCaptureResult capture, Action<string>? onSaved = null, string? saveFolder = null)
    {
        _capture = capture;
        _onSaved = onSaved;
        _saveFolder = saveFolder;
        // Converting to Bgra32 fixes the byte order that GetPixelColor relies on, and freezing
        // makes the converted bitmap read-only.
        _colorSamplingBitmap = new FormatConvertedBitmap(_capture.Bitmap, PixelFormats.Bgra32, null, 0);
        _colorSamplingBitmap.Freeze();
        InitializeComponent();

        // The same capture feeds the background image and the magnifier brush, whose Viewbox
        // UpdateColorMagnifier moves to the sampled pixel.
        ScreenImage.Source = _capture.Bitmap;
        ColorMagnifierBrush.ImageSource = _capture.Bitmap;
        // The window spans the whole virtual desktop across all monitors. Its left and top can be
        // negative when a monitor sits left of or above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        // Focus is taken so the preview key handler receives Escape and the shortcuts at once, and
        // the reset draws the full-screen mask with no selection.
        Loaded += (_, _) =>
        {
            Focus();
            Keyboard.Focus(this);
            ResetSelectionState();
            UpdateUndoRedoButtons();
            UpdateColorBubbles();
        };

        // A size change redraws the masks, since both the empty-selection mask and the clamping
        // use the canvas's actual size.
        SizeChanged += (_, _) => UpdateSelectionVisual();
    }

    /// <summary>
    /// Routes a left press, and the order matters. Color picking takes every press, then a handle
    /// grab is tried, then a new selection starts whenever none exists or no tool is open and the
    /// press is outside. A press outside the selection while a tool is open is ignored; otherwise
    /// _mode picks the gesture.
    /// </summary>
    private void OverlayCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Keyboard focus is taken back from any toolbar control so the shortcuts keep working
        // after a button click.
        Focus();
        var point = e.GetPosition(OverlayCanvas);
        if (_mode == EditorMode.ColorPick)
        {
            PickColor(point);
            return;
        }

        if (TryBeginResize(e.OriginalSource, point))
        {
            return;
        }

        // With no tool open, a press outside the current selection throws the selection away and
        // starts another; BeginSelection also discards all annotations.
        if (_selection.IsEmpty || (_activeFamily == ToolFamily.None && !_selection.Contains(point)))
        {
            BeginSelection(point);
            return;
        }

        if (!_selection.Contains(point))
        {
            return;
        }

        // With _mode None, as after ShowPrimaryMenu, nothing starts. EditText and AddText act on a
        // single press and need no drag or mouse capture.
        switch (_mode)
        {
            case EditorMode.PenDraw:
                BeginPen(point);
                break;
            case EditorMode.ArrowDraw:
                BeginArrow(point);
                break;
            case EditorMode.PenSelect:
                BeginMove(point, ToolFamily.Pen, e.OriginalSource);
                break;
            case EditorMode.ArrowSelect:
                BeginMove(point, ToolFamily.Arrow, e.OriginalSource);
                break;
            case EditorMode.TextSelect:
                BeginMove(point, ToolFamily.Text, e.OriginalSource);
                break;
            case EditorMode.PenDelete:
                BeginDelete(point, ToolFamily.Pen);
                break;
            case EditorMode.ArrowDelete:
                BeginDelete(point, ToolFamily.Arrow);
                break;
            case EditorMode.TextDelete:
                BeginDelete(point, ToolFamily.Text);
                break;
            case EditorMode.TextEdit:
                EditText(e.OriginalSource);
                break;
            case EditorMode.TextWrite:
                AddText(point);
                break;
        }
    }

    /// <summary>
    /// Continues whichever gesture the press began; at most one branch runs for each event.
    /// </summary>
    private void OverlayCanvas_OnMouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(OverlayCanvas);

        // In color pick mode the magnifier follows the pointer and no other gesture runs.
        if (_mode == EditorMode.ColorPick)
        {
            UpdateColorMagnifier(point);
            return;
        }

        // Runs before the gesture branches so the eraser outline tracks the pointer even during a
        // delete drag. It does nothing outside the delete modes.
        UpdateDeleteCursor(point);

        if (_isSelecting)
        {
            // Rect(Point, Point) spans both corners in any direction, so dragging up or to the
            // left works too.
            SetSelectionRect(new Rect(_dragStart, point));
            return;
        }

        if (_isResizing)
        {
            SetSelectionRect(new Rect(_resizeFixedPoint, point));
            return;
        }

        if (_movingVisual is not null)
        {
            // Moves by the delta since the last event, not since the press, so the visual's Offset
            // is the sum of many small steps.
            var delta = point - _lastMovePoint;
            MoveVisual(_movingVisual, delta);
            _lastMovePoint = point;
            return;
        }

        if (_isDeleting)
        {
            ContinueDelete(point);
            return;
        }

        // Pen points are appended as they come, with no spacing filter, unlike the curved arrow,
        // which skips points closer than 2.
        if (_isDrawing && _mode == EditorMode.PenDraw)
        {
            if (_activePolyline is not null)
            {
                _activePoints.Add(point);
                _activePolyline.Points.Add(point);
            }
            return;
        }

        if (_isDrawing && _mode == EditorMode.ArrowDraw)
        {
            UpdateArrow(point);
        }
    }

    private void OverlayCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(OverlayCanvas);
        if (_isSelecting)
        {
            _isSelecting = false;
            OverlayCanvas.ReleaseMouseCapture();
            // The release point is applied once more because the last move event may lie before
            // it.
            SetSelectionRect(new Rect(_dragStart, point));
            // A drag under 6 in either direction counts as a click. For example, a 4 by 200 drag
            // resets to no selection instead of showing the menu.
            if (_selection.Width < 6 || _selection.Height < 6)
            {
                ResetSelectionState();
                return;
            }

            ShowPrimaryMenu();
            return;
        }

        if (_isResizing)
        {
            _isResizing = false;
            _resizeHandle = ResizeHandle.None;
            OverlayCanvas.ReleaseMouseCapture();
            PositionToolbar();
            return;
        }

        if (_movingVisual is not null)
        {
            _movingVisual = null;
            OverlayCanvas.ReleaseMouseCapture();
            return;
        }

        if (_isDeleting)
        {
            _isDeleting = false;
            OverlayCanvas.ReleaseMouseCapture();
            return;
        }

        if (_isDrawing && _mode == EditorMode.PenDraw)
        {
            EndPen();
            return;
        }

        if (_isDrawing && _mode == EditorMode.ArrowDraw)
        {
            EndArrow(point);
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels down from the window, so these shortcuts fire before any focused
    /// child sees the key. HasFlag only tests that Control is held, so Ctrl+Shift+Z also undoes.
    /// </summary>
    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the overlay without saving.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Undo();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Y && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Redo();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SaveSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Starts a fresh selection drag. Every annotation and all undo and redo history are dropped
    /// first, and the toolbar stays hidden until the release shows the primary menu.
    /// </summary>
    private void BeginSelection(Point point)
    {
        ClearAnnotations();
        _selection = Rect.Empty;
        _activeFamily = ToolFamily.None;
        _mode = EditorMode.None;
        HideColorMagnifier();
        _dragStart = point;
        _isSelecting = true;
        Toolbar.Visibility = Visibility.Collapsed;
        // Mouse capture keeps move and release events coming to the canvas when the pointer
        // crosses the toolbar or leaves the window.
        OverlayCanvas.CaptureMouse();
        // A zero-size rect at the press point gives the masks a starting shape before the first
        // move.
        SetSelectionRect(new Rect(point, point));
    }

    /// <summary>
    /// Returns true only when the press hit one of the four corner ellipses of an existing
    /// selection. The handle is matched by reference against OriginalSource, so a press on anything
    /// else falls through to the other gestures.
    /// </summary>
    private bool TryBeginResize(object originalSource, Point point)
    {
        if (_selection.IsEmpty)
        {
            return false;
        }

        _resizeHandle = originalSource switch
        {
            Ellipse ellipse when ReferenceEquals(ellipse, HandleTopLeft) => ResizeHandle.TopLeft,
            Ellipse ellipse when ReferenceEquals(ellipse, HandleTopRight) => ResizeHandle.TopRight,
            Ellipse ellipse when ReferenceEquals(ellipse, HandleBottomLeft) => ResizeHandle.BottomLeft,
            Ellipse ellipse when ReferenceEquals(ellipse, HandleBottomRight) => ResizeHandle.BottomRight,
            _ => ResizeHandle.None
        };

        if (_resizeHandle == ResizeHandle.None)
        {
            return false;
        }

        // The opposite corner stays fixed. Example: with a selection from (100,100) to (300,250),
        // grabbing TopLeft fixes (300,250); dragging to (350,300) yields a 50 by 50 rect at
        // (300,250), so crossing the fixed corner flips the selection.
        _resizeFixedPoint = _resizeHandle switch
        {
            ResizeHandle.TopLeft => new Point(_selection.Right, _selection.Bottom),
            ResizeHandle.TopRight => new Point(_selection.Left, _selection.Bottom),
            ResizeHandle.BottomLeft => new Point(_selection.Right, _selection.Top),
            ResizeHandle.BottomRight => new Point(_selection.Left, _selection.Top),
            _ => point
        };
        _isResizing = true;
        OverlayCanvas.CaptureMouse();
        return true;
    }

    private void SetSelectionRect(Rect rect)
    {
        // Normalizing gives a non-negative width and height before UpdateSelectionVisual clamps
        // the rect.
        _selection = Normalize(rect);
        UpdateSelectionVisual();
    }

    /// <summary>
    /// Redraws everything tied to the selection: the four mask strips, the outline, the handles,
    /// every annotation clip, and the toolbar when it is shown.
    /// </summary>
    private void UpdateSelectionVisual()
    {
        var canvasWidth = Math.Max(0, OverlayCanvas.ActualWidth);
        var canvasHeight = Math.Max(0, OverlayCanvas.ActualHeight);
        // With no selection, one top strip covers the whole canvas and the other three have zero
        // size.
        if (_selection.IsEmpty)
        {
            SetRect(MaskTop, 0, 0, canvasWidth, canvasHeight);
            SetRect(MaskLeft, 0, 0, 0, 0);
            SetRect(MaskRight, 0, 0, 0, 0);
            SetRect(MaskBottom, 0, 0, 0, 0);
            SelectionRectangle.Visibility = Visibility.Collapsed;
            SetHandlesVisible(false);
            return;
        }

        // The selection is clamped into the canvas and kept at least 1 wide and 1 high. The stored
        // field is overwritten, so all later code sees the clamped rect.
        var x = Math.Clamp(_selection.Left, 0, canvasWidth);
        var y = Math.Clamp(_selection.Top, 0, canvasHeight);
        var right = Math.Clamp(_selection.Right, 0, canvasWidth);
        var bottom = Math.Clamp(_selection.Bottom, 0, canvasHeight);
        _selection = new Rect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));

        // The masks tile the canvas around the hole. On a 1000 by 800 canvas with selection
        // (100,50,300,200): top is 1000 by 50; left is 100 by 200 at y 50; right is 600 by 200 at
        // x 400; bottom is 1000 by 550 at y 250.
        SetRect(MaskTop, 0, 0, canvasWidth, _selection.Top);
        SetRect(MaskLeft, 0, _selection.Top, _selection.Left, _selection.Height);
        SetRect(MaskRight, _selection.Right, _selection.Top, Math.Max(0, canvasWidth - _selection.Right), _selection.Height);
        SetRect(MaskBottom, 0, _selection.Bottom, canvasWidth, Math.Max(0, canvasHeight - _selection.Bottom));
        Canvas.SetLeft(SelectionRectangle, _selection.Left);
        Canvas.SetTop(SelectionRectangle, _selection.Top);
        SelectionRectangle.Width = _selection.Width;
        SelectionRectangle.Height = _selection.Height;
        SelectionRectangle.Visibility = Visibility.Visible;
        PositionHandles();
        // Clips are recomputed because each one holds the selection in its element's own
        // coordinates.
        ClipAnnotationElements();
        if (Toolbar.Visibility == Visibility.Visible)
        {
            PositionToolbar();
        }
    }

    /// <summary>
    /// Starts a stroke. The first point goes into both _activePoints and the live polyline, and the
    /// polyline is on the canvas at once so the stroke shows while dragging.
    /// </summary>
    private void BeginPen(Point point)
    {
        _isDrawing = true;
        _activePoints.Clear();
        _activePoints.Add(point);
        // The pen's size step becomes _currentThickness here, so a size change takes effect on the
        // next stroke.
        ApplyCurrentSizeForFamily(ToolFamily.Pen);
        _activePolyline = new Polyline
        {
            Stroke = new SolidColorBrush(_currentColor),
            StrokeThickness = _currentThickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        _activePolyline.Points.Add(point);
        AddAnnotationElement(_activePolyline);
        OverlayCanvas.CaptureMouse();
    }

    /// <summary>
    /// Commits the stroke only when it has at least two points. A press with no movement leaves one
    /// point, and its polyline is removed from the canvas.
    /// </summary>
    private void EndPen()
    {
        _isDrawing = false;
        OverlayCanvas.ReleaseMouseCapture();
        if (_activePoints.Count > 1 && _activePolyline is not null)
        {
            // ToList copies the points because _activePoints is cleared below. The live polyline
            // becomes the annotation's element, so AddAnnotation finds it already on the canvas
            // and does not add it again.
            AddAnnotation(new PenAnnotation(_activePoints.ToList(), _currentColor, _currentThickness), [_activePolyline], ToolFamily.Pen);
        }
        else if (_activePolyline is not null)
        {
            OverlayCanvas.Children.Remove(_activePolyline);
        }

        _activePolyline = null;
        _activePoints.Clear();
    }

    /// <summary>
    /// Creates the live elements of one arrow: a polyline in curved mode or a zero-length line in
    /// straight mode, plus a filled triangle for the head.
    /// </summary>
    private void BeginArrow(Point point)
    {
        _isDrawing = true;
        _dragStart = point;
        _activePoints.Clear();
        _activePoints.Add(point);
        // The arrow thickness is set before ArrowHeadLength and ArrowHeadWidth are read, since
        // both are derived from it.
        ApplyCurrentSizeForFamily(ToolFamily.Arrow);

        if (_curvedArrow)
        {
            _activePolyline = new Polyline
            {
                Stroke = new SolidColorBrush(_currentColor),
                StrokeThickness = _currentThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            _activePolyline.Points.Add(point);
            AddAnnotationElement(_activePolyline);
        }
        else
        {
            _activeArrowLine = new Line
            {
                X1 = point.X,
                Y1 = point.Y,
                X2 = point.X,
                Y2 = point.Y,
                Stroke = new SolidColorBrush(_currentColor),
                StrokeThickness = _currentThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            AddAnnotationElement(_activeArrowLine);
        }
        _activeArrowHead = new Polygon
        {
            Fill = new SolidColorBrush(_currentColor)
        };
        AddAnnotationElement(_activeArrowHead);
        OverlayCanvas.CaptureMouse();
    }

    /// <summary>
    /// Reshapes the live arrow so it ends at the pointer.
    /// </summary>
    private void UpdateArrow(Point end)
    {
        if (_curvedArrow)
        {
            // Curved arrows record a new point only when it is at least 2 from the previous one,
            // which keeps the list from growing on tiny moves.
            if (_activePoints.Count == 0 || Distance(_activePoints[^1], end) >= 2)
            {
                _activePoints.Add(end);
            }
        }

        if (_curvedArrow && _activePolyline is not null)
        {
            RefreshCurvedArrowPolyline(end);
            // The head's direction comes from GetArrowHeadStart, the last recorded point at least
            // 8 away, so jitter right at the tip does not spin the head.
            _activeArrowHead!.Points = BuildArrowHead(GetArrowHeadStart(_activePoints, end), end, ArrowHeadLength, ArrowHeadWidth);
            return;
        }

        if (_activeArrowLine is not null && _activeArrowHead is not null)
        {
            // A straight shaft stops ArrowHeadLength short of the tip so its round cap stays under
            // the triangle. The head is aimed along the whole line from start to end.
            var shaftEnd = CalculateShaftEnd(_dragStart, end, ArrowHeadLength);
            _activeArrowLine.X2 = shaftEnd.X;
            _activeArrowLine.Y2 = shaftEnd.Y;
            _activeArrowHead.Points = BuildArrowHead(_dragStart, end, ArrowHeadLength, ArrowHeadWidth);
        }
    }

    /// <summary>
    /// Rebuilds the live polyline from a copy of the recorded points. The pointer position is
    /// appended to the copy only, when it is more than 0.5 past the last point, so the shaft
    /// reaches the cursor between samples without storing it.
    /// </summary>
    private void RefreshCurvedArrowPolyline(Point end)
    {
        if (_activePolyline is null || _activePoints.Count == 0)
        {
            return;
        }

        var points = _activePoints.ToList();
        if (Distance(points[^1], end) > 0.5)
        {
            points.Add(end);
        }

        points = BuildCurvedArrowShaftPoints(points, end, ArrowHeadLength);
        _activePolyline.Points.Clear();
        foreach (var point in points)
        {
            _activePolyline.Points.Add(point);
        }
    }

    /// <summary>
    /// Returns the shaft points: the recorded points up to a cut, then a shaft end headLength short
    /// of the tip. With no points at all, the result is just the tip.
    /// </summary>
    private static List<Point> BuildCurvedArrowShaftPoints(IReadOnlyList<Point> points, Point end, double headLength)
    {
        if (points.Count == 0)
        {
            return [end];
        }

        var cutIndex = 0;
        // Walks back from the second-to-last point to the latest point at least headLength from
        // the tip. If no point qualifies, the cut stays at the first point.
        for (var i = points.Count - 2; i >= 0; i--)
        {
            if (Distance(points[i], end) >= headLength)
            {
                cutIndex = i;
                break;
            }
        }

        // Example: points (0,0), (50,0), (90,0), (100,0) with head 16. (90,0) is only 10 away, so
        // the cut is at (50,0); the shaft end is 34/50 of the way to the tip, at (84,0), giving
        // (0,0), (50,0), (84,0).
        var shaftEnd = CalculateShaftEnd(points[cutIndex], end, headLength);
        var shaftPoints = points.Take(cutIndex + 1).ToList();
        // A shaft end within 0.5 of the last kept point replaces that point instead of adding a
        // near-duplicate.
        if (shaftPoints.Count == 0 || Distance(shaftPoints[^1], shaftEnd) > 0.5)
        {
            shaftPoints.Add(shaftEnd);
        }
        else
        {
            shaftPoints[^1] = shaftEnd;
        }

        return shaftPoints;
    }

    /// <summary>
    /// Applies a final update at the release point, then commits the arrow or discards it.
    /// </summary>
    private void EndArrow(Point end)
    {
        _isDrawing = false;
        OverlayCanvas.ReleaseMouseCapture();
        UpdateArrow(end);
        // The test is the straight distance from press to release, so any arrow, curved or not,
        // that ends within 5 of its start is removed.
        if (Distance(_dragStart, end) <= 5)
        {
            RemoveActiveArrow();
        }
        else if (_curvedArrow && _activePolyline is not null && _activeArrowHead is not null)
        {
            // The tip is made the exact release point, so the stored annotation's last point is
            // the tip that CreateCurvedArrowElements reads.
            if (_activePoints.Count == 0 || Distance(_activePoints[^1], end) > 0.5)
            {
                _activePoints.Add(end);
            }
            else
            {
                _activePoints[^1] = end;
            }

            RefreshCurvedArrowPolyline(end);
            AddAnnotation(new CurvedArrowAnnotation(_activePoints.ToList(), _currentColor, _currentThickness), [_activePolyline, _activeArrowHead], ToolFamily.Arrow);
        }
        else if (_activeArrowLine is not null && _activeArrowHead is not null)
        {
            // A straight arrow stores only its start and tip; its element sizes are derived later
            // from the thickness.
            AddAnnotation(new ArrowAnnotation(_dragStart, end, _currentColor, _currentThickness), [_activeArrowLine, _activeArrowHead], ToolFamily.Arrow);
        }

        // The live references are cleared in every branch, so the next gesture starts without
        // leftovers.
        _activePolyline = null;
        _activeArrowLine = null;
        _activeArrowHead = null;
        _activePoints.Clear();
    }

    /// <summary>
    /// The modal prompt blocks until the user answers, and empty or whitespace text cancels. The
    /// block's top-left corner sits at the click; AddAnnotationElement first clips it for the
    /// canvas origin, and AddAnnotation then corrects the clip.
    /// </summary>
    private void AddText(Point point)
    {
        var text = TextEntryWindow.Prompt(this);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        ApplyCurrentSizeForFamily(ToolFamily.Text);
        var textBlock = CreateTextBlock(text);
        Canvas.SetLeft(textBlock, point.X);
        Canvas.SetTop(textBlock, point.Y);
        AddAnnotationElement(textBlock);
        AddAnnotation(new TextAnnotation(point, text, _currentColor, _currentTextSize), [textBlock], ToolFamily.Text);
    }

    /// <summary>
    /// Changes a text annotation's wording in place; the TextBlock is the first element of its
    /// visual. Color and size stay as they were, nothing is pushed on the undo stack, and a
    /// with-expression copies the record with the new text.
    /// </summary>
    private void EditText(object source)
    {
        var visual = FindVisual(source, ToolFamily.Text);
        if (visual?.Elements.FirstOrDefault() is not TextBlock textBlock)
        {
            return;
        }

        var text = TextEntryWindow.Prompt(this, textBlock.Text);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        textBlock.Text = text;
        if (visual.Annotation is TextAnnotation current)
        {
            visual.Annotation = current with { Text = text };
        }
    }

    /// <summary>
    /// Uses the current color and text size, so callers apply the size step first.
    /// </summary>
    private TextBlock CreateTextBlock(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(_currentColor),
            FontSize = _currentTextSize,
            FontWeight = FontWeights.SemiBold
        };
    }

    /// <summary>
    /// Builds a standalone polyline with the same round caps and joins as a live pen stroke, so
    /// rebuilt pieces look like drawn ones.
    /// </summary>
    private Polyline CreatePolyline(IReadOnlyList<Point> points, Color color, double thickness)
    {
        var polyline = new Polyline
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        foreach (var point in points)
        {
            polyline.Points.Add(point);
        }

        return polyline;
    }

    private IReadOnlyList<UIElement> CreatePenElements(PenAnnotation annotation)
    {
        return [CreatePolyline(annotation.Points, annotation.Color, annotation.Thickness)];
    }

    /// <summary>
    /// Rebuilds a straight arrow from its record. The head size uses the same formula as
    /// ArrowHeadLength and ArrowHeadWidth, but with the record's thickness: thickness 3 gives 16
    /// and 9.3, and thickness 12 gives 62.4 and 37.2.
    /// </summary>
    private IReadOnlyList<UIElement> CreateArrowElements(ArrowAnnotation annotation)
    {
        var headLength = Math.Max(16, annotation.Thickness * 5.2);
        var headWidth = Math.Max(9, annotation.Thickness * 3.1);
        var shaftEnd = CalculateShaftEnd(annotation.Start, annotation.End, headLength);
        var line = new Line
        {
            X1 = annotation.Start.X,
            Y1 = annotation.Start.Y,
            X2 = shaftEnd.X,
            Y2 = shaftEnd.Y,
            Stroke = new SolidColorBrush(annotation.Color),
            StrokeThickness = annotation.Thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        var polygon = new Polygon
        {
            Fill = new SolidColorBrush(annotation.Color),
            Points = BuildArrowHead(annotation.Start, annotation.End, headLength, headWidth)
        };

        return [line, polygon];
    }

    /// <summary>
    /// Treats the last point as the tip and builds the trimmed shaft and the head the same way live
    /// drawing does; the record must hold at least one point.
    /// </summary>
    private IReadOnlyList<UIElement> CreateCurvedArrowElements(CurvedArrowAnnotation annotation)
    {
        var end = annotation.Points[^1];
        var headLength = Math.Max(16, annotation.Thickness * 5.2);
        var headWidth = Math.Max(9, annotation.Thickness * 3.1);
        var shaftPoints = BuildCurvedArrowShaftPoints(annotation.Points, end, headLength);
        var polyline = CreatePolyline(shaftPoints, annotation.Color, annotation.Thickness);
        var polygon = new Polygon
        {
            Fill = new SolidColorBrush(annotation.Color),
            Points = BuildArrowHead(GetArrowHeadStart(annotation.Points, end), end, headLength, headWidth)
        };

        return [polyline, polygon];
    }

    /// <summary>
    /// Starts a drag only when the pressed element belongs to a visual of the given family. A press
    /// on empty space or on another family's element does nothing.
    /// </summary>
    private void BeginMove(Point point, ToolFamily family, object source)
    {
        var visual = FindVisual(source, family);
        if (visual is null)
        {
            return;
        }

        _movingVisual = visual;
        _lastMovePoint = point;
        OverlayCanvas.CaptureMouse();
    }

    /// <summary>
    /// Offsets add up, and each element gets a fresh TranslateTransform of the total that replaces
    /// any earlier transform. The annotation's points stay where they were drawn; erase code adds
    /// the Offset back when it rebuilds pieces.
    /// </summary>
    private void MoveVisual(AnnotationVisual visual, Vector delta)
    {
        visual.Offset += delta;
        foreach (var element in visual.Elements)
        {
            element.RenderTransform = new TranslateTransform(visual.Offset.X, visual.Offset.Y);
        }

        ClipAnnotationElements(visual);
    }

    /// <summary>
    /// Erases at the press point at once, then keeps erasing along the drag.
    /// </summary>
    private void BeginDelete(Point point, ToolFamily family)
    {
        _isDeleting = true;
        _lastDeletePoint = point;
        DeleteAt(point, family);
        OverlayCanvas.CaptureMouse();
    }

    /// <summary>
    /// Fills the path between pointer events with evenly spaced erase points so a fast drag does
    /// not skip strokes. The spacing is a third of the eraser size but at least 4: with size 34 the
    /// step is about 11.3, so a 50-long move gives 5 points at t 0.2 through 1.0. The index starts
    /// at 1 so the previous point is not erased twice.
    /// </summary>
    private void ContinueDelete(Point point)
    {
        if (!TryGetDeleteFamily(out var family))
        {
            return;
        }

        var cursorSize = DeleteCursorSizeForActiveTool();
        var step = Math.Max(4, cursorSize / 3);
        var distance = Distance(_lastDeletePoint, point);
        var steps = Math.Max(1, (int)Math.Ceiling(distance / step));
        for (var index = 1; index <= steps; index++)
        {
            var t = index / (double)steps;
            var interpolated = new Point(
                _lastDeletePoint.X + (point.X - _lastDeletePoint.X) * t,
                _lastDeletePoint.Y + (point.Y - _lastDeletePoint.Y) * t);
            DeleteAt(interpolated, family);
        }

        _lastDeletePoint = point;
    }

    /// <summary>
    /// Maps a delete mode to its family. Any other mode gives None and false, which makes
    /// ContinueDelete stop.
    /// </summary>
    private bool TryGetDeleteFamily(out ToolFamily family)
    {
        family = _mode switch
        {
            EditorMode.PenDelete => ToolFamily.Pen,
            EditorMode.ArrowDelete => ToolFamily.Arrow,
            EditorMode.TextDelete => ToolFamily.Text,
            _ => ToolFamily.None
        };
        return family != ToolFamily.None;
    }

    /// <summary>
    /// Climbs from the hit element through its visual parents up to the canvas. It returns the
    /// last-added visual of the family that owns one of those elements. A source that is not a
    /// DependencyObject gives null.
    /// </summary>
    private AnnotationVisual? FindVisual(object source, ToolFamily family)
    {
        DependencyObject? dependencyObject = source as DependencyObject;
        while (dependencyObject is not null && !ReferenceEquals(dependencyObject, OverlayCanvas))
        {
            if (dependencyObject is UIElement element)
            {
                var visual = _annotationVisuals.LastOrDefault(v => v.Family == family && v.Elements.Contains(element));
                if (visual is not null)
                {
                    return visual;
                }
            }

            dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
        }

        return null;
    }

    /// <summary>
    /// Erases from at most one visual per call. The target is the topmost visual of the family
    /// whose bounding box touches a square hit box of the eraser's size, centred on the point.
    /// </summary>
    private void DeleteAt(Point point, ToolFamily family)
    {
        var cursorSize = DeleteCursorSizeForActiveTool();
        var hitBox = new Rect(point.X - cursorSize / 2, point.Y - cursorSize / 2, cursorSize, cursorSize);
        var visual = _annotationVisuals.LastOrDefault(item => item.Family == family && VisualIntersects(item, hitBox));
        if (visual is null)
        {
            return;
        }

        // Null means the box touched the bounds but no stroke segment, so nothing changes.
        var replacements = BuildEraseReplacements(visual, hitBox);
        if (replacements is null)
        {
            return;
        }

        // The old visual is swapped for its surviving pieces. The pieces are added without undo
        // entries of their own and are then recorded with the old visual as one action, so a
        // single undo restores the whole stroke. Text yields no pieces and is simply removed.
        _annotationVisuals.Remove(visual);
        RemoveVisualElements(visual);

        var addedVisuals = new List<AnnotationVisual>();
        foreach (var replacement in replacements)
        {
            addedVisuals.Add(
                AddAnnotation(
                    replacement.Annotation,
                    replacement.Elements,
                    replacement.Family,
                    recordUndo: false));
        }

        PushUndo(new AnnotationAction([visual], addedVisuals));
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// The move offset is folded into the points, so the pieces sit in canvas coordinates and their
    /// fresh elements carry no transform. Curved arrows are split like pen strokes but can keep
    /// their head; any other annotation type gives null and is left alone.
    /// </summary>
    private List<AnnotationReplacement>? BuildEraseReplacements(AnnotationVisual visual, Rect hitBox)
    {
        return visual.Annotation switch
        {
            PenAnnotation pen => BuildPolylineEraseReplacements(ApplyOffset(pen.Points, visual.Offset), hitBox, pen.Color, pen.Thickness, visual.Family, false),
            CurvedArrowAnnotation arrow => BuildPolylineEraseReplacements(ApplyOffset(arrow.Points, visual.Offset), hitBox, arrow.Color, arrow.Thickness, visual.Family, true),
            ArrowAnnotation arrow => BuildStraightArrowEraseReplacements(arrow, visual.Offset, hitBox, visual.Family),
            TextAnnotation => [],
            _ => null
        };
    }

    /// <summary>
    /// Resamples the straight arrow into points about 4 apart so the eraser can cut it anywhere. A
    /// 100-long arrow gives 25 steps and 26 points, and even a zero-length one gets 2 steps and 3
    /// points.
    /// </summary>
    private List<AnnotationReplacement>? BuildStraightArrowEraseReplacements(ArrowAnnotation arrow, Vector offset, Rect hitBox, ToolFamily family)
    {
        var start = ApplyOffset(arrow.Start, offset);
        var end = ApplyOffset(arrow.End, offset);
        var steps = Math.Max(2, (int)Math.Ceiling(Distance(start, end) / 4));
        var points = new List<Point>(steps + 1);
        for (var step = 0; step <= steps; step++)
        {
            var t = step / (double)steps;
            points.Add(new Point(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t));
        }

        return BuildPolylineEraseReplacements(points, hitBox, arrow.Color, arrow.Thickness, family, keepArrowHeadOnFinalSegment: true);
    }

    /// <summary>
    /// Turns the runs left after cutting into new annotations; runs with fewer than two points are
    /// dropped.
    /// </summary>
    private List<AnnotationReplacement>? BuildPolylineEraseReplacements(
        IReadOnlyList<Point> points,
        Rect hitBox,
        Color color,
        double thickness,
        ToolFamily family,
        bool keepArrowHeadOnFinalSegment)
    {
        var segments = SplitPolylineAroundHitBox(points, hitBox);
        if (segments is null)
        {
            return null;
        }

        var replacements = new List<AnnotationReplacement>();
        var finalPoint = points[^1];
        foreach (var segment in segments)
        {
            if (segment.Count < 2)
            {
                continue;
            }

            // Only a run whose last point is within 4 of the original tip keeps an arrowhead: two
            // points make a straight arrow, more make a curved one. All other runs, including the
            // tail of a cut arrow, become plain pen strokes.
            var includeArrowHead = keepArrowHeadOnFinalSegment && Distance(segment[^1], finalPoint) <= 4;
            Annotation annotation;
            IReadOnlyList<UIElement> newElements;
            if (includeArrowHead)
            {
                if (segment.Count == 2)
                {
                    var arrow = new ArrowAnnotation(segment[0], segment[^1], color, thickness);
                    annotation = arrow;
                    newElements = CreateArrowElements(arrow);
                }
                else
                {
                    var curved = new CurvedArrowAnnotation(segment, color, thickness);
                    annotation = curved;
                    newElements = CreateCurvedArrowElements(curved);
                }
            }
            else
            {
                var pen = new PenAnnotation(segment, color, thickness);
                annotation = pen;
                newElements = CreatePenElements(pen);
            }

            replacements.Add(new AnnotationReplacement(annotation, newElements, family));
        }

        return replacements;
    }

    /// <summary>
    /// Drops, whole, every segment between consecutive points that touches the hit box, and returns
    /// the runs in between. Example: for A-B-C-D with only B-C hit, the result is [A,B] and [C,D].
    /// Null means nothing was hit and callers leave the visual alone; a hit on every segment gives
    /// an empty list, which removes the visual.
    /// </summary>
    private static List<List<Point>>? SplitPolylineAroundHitBox(IReadOnlyList<Point> points, Rect hitBox)
    {
        if (points.Count < 2)
        {
            return null;
        }

        var hit = false;
        var segments = new List<List<Point>>();
        var current = new List<Point>();
        for (var index = 0; index < points.Count - 1; index++)
        {
            var from = points[index];
            var to = points[index + 1];
            if (!SegmentIntersectsRect(from, to, hitBox))
            {
                if (current.Count == 0)
                {
                    current.Add(from);
                }

                current.Add(to);
                continue;
            }

            hit = true;
            if (current.Count > 1)
            {
                segments.Add(current);
            }

            // A hit closes the current run; the next clear segment starts a new run from its own
            // first point.
            current = [];
        }

        if (current.Count > 1)
        {
            segments.Add(current);
        }

        return hit ? segments : null;
    }

    /// <summary>
    /// An approximate test: both endpoints first, then interior samples about 3 apart. A 10-long
    /// segment gets 4 steps and checks t 0.25, 0.5 and 0.75.
    /// </summary>
    private static bool SegmentIntersectsRect(Point start, Point end, Rect rect)
    {
        if (rect.Contains(start) || rect.Contains(end))
        {
            return true;
        }

        var steps = Math.Max(1, (int)Math.Ceiling(Distance(start, end) / 3));
        for (var step = 1; step < steps; step++)
        {
            var t = step / (double)steps;
            var point = new Point(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t);
            if (rect.Contains(point))
            {
                return true;
            }
        }

        return false;
    }

    private static List<Point> ApplyOffset(IReadOnlyList<Point> points, Vector offset)
    {
        return points.Select(point => ApplyOffset(point, offset)).ToList();
    }

    private static Point ApplyOffset(Point point, Vector offset)
    {
        return new Point(point.X + offset.X, point.Y + offset.Y);
    }

    /// <summary>
    /// A coarse bounding-box test that picks a candidate before the exact split in
    /// SplitPolylineAroundHitBox.
    /// </summary>
    private bool VisualIntersects(AnnotationVisual visual, Rect hitBox)
    {
        foreach (var element in visual.Elements)
        {
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var bounds = VisualTreeHelper.GetDescendantBounds(element);
            if (bounds.IsEmpty)
            {
                bounds = new Rect(0, 0, element.RenderSize.Width, element.RenderSize.Height);
            }

            // NaN positions are read as 0, as in ClipAnnotationElements. The move transform is
            // added, and width and height are at least 1 so a perfectly flat line can still be
            // hit.
            var left = Canvas.GetLeft(element);
            var top = Canvas.GetTop(element);
            if (double.IsNaN(left))
            {
                left = 0;
            }

            if (double.IsNaN(top))
            {
                top = 0;
            }

            var transform = element.RenderTransform as TranslateTransform;
            var elementBounds = new Rect(
                left + (transform?.X ?? 0) + bounds.Left,
                top + (transform?.Y ?? 0) + bounds.Top,
                Math.Max(bounds.Width, 1),
                Math.Max(bounds.Height, 1));

            if (elementBounds.IntersectsWith(hitBox))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Passes the capture, the selection, the canvas size and all annotation visuals to
    /// SaveRenderer, closes the window, and then hands the returned path to the callback. If
    /// anything throws, the error is logged and shown and the window stays open with the selection
    /// and annotations unchanged.
    /// </summary>
    private void SaveSelection()
    {
        if (_selection.IsEmpty)
        {
            return;
        }

        try
        {
            var outputPath = SaveRenderer.Save(_capture.Bitmap, _selection, OverlayCanvas.ActualWidth, OverlayCanvas.ActualHeight, _annotationVisuals, _saveFolder);
            Close();
            _onSaved?.Invoke(outputPath);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(
                $"Capturo could not save the screenshot.\n\n{ex.Message}",
                "Capturo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Leaves any tool: mode and family go to None, the eraser outline and magnifier hide, and only
    /// the primary menu shows. Annotations made with the tool are kept.
    /// </summary>
    private void ShowPrimaryMenu()
    {
        _activeFamily = ToolFamily.None;
        _mode = EditorMode.None;
        HideColorMagnifier();
        OverlayCanvas.Cursor = Cursors.Arrow;
        HideDeleteCursor();
        PrimaryMenu.Visibility = Visibility.Visible;
        PenMenu.Visibility = Visibility.Collapsed;
        ArrowMenu.Visibility = Visibility.Collapsed;
        TextMenu.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Visible;
        UpdateUndoRedoButtons();
        PositionToolbar();
    }

    /// <summary>
    /// Opens one family's menu in its draw mode and records the annotation count so that Back can
    /// remove what this session adds.
    /// </summary>
    private void ShowToolMenu(ToolFamily family)
    {
        _toolSessionStart = _annotationVisuals.Count;
        _activeFamily = family;
        PrimaryMenu.Visibility = Visibility.Collapsed;
        PenMenu.Visibility = family == ToolFamily.Pen ? Visibility.Visible : Visibility.Collapsed;
        ArrowMenu.Visibility = family == ToolFamily.Arrow ? Visibility.Visible : Visibility.Collapsed;
        TextMenu.Visibility = family == ToolFamily.Text ? Visibility.Visible : Visibility.Collapsed;
        _mode = family switch
        {
            ToolFamily.Pen => EditorMode.PenDraw,
            ToolFamily.Arrow => EditorMode.ArrowDraw,
            ToolFamily.Text => EditorMode.TextWrite,
            _ => EditorMode.None
        };
        UpdateToolButtonStates();
        UpdateColorBubbles();
        UpdateDeleteCursorVisibility();
        PositionToolbar();
    }

    /// <summary>
    /// Places the toolbar 10 below the selection, aligned to its left edge but no closer than 12 to
    /// the right edge. If it would run off the bottom, it goes above the selection, at least 10
    /// from the top.
    /// </summary>
    private void PositionToolbar()
    {
        if (_selection.IsEmpty)
        {
            return;
        }

        // Measuring with unlimited space gives the toolbar's natural size, even before layout has
        // run.
        Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Example: on a 1920 by 1080 canvas with a 400 by 50 toolbar and selection
        // (1700,900,200,150), left is min(1700, 1508) = 1508. Top would be 1060, and 1110 is past
        // 1080, so top becomes 900 - 60 = 840.
        var left = Math.Min(_selection.Left, Math.Max(0, OverlayCanvas.ActualWidth - Toolbar.DesiredSize.Width - 12));
        var top = _selection.Bottom + 10;
        if (top + Toolbar.DesiredSize.Height > OverlayCanvas.ActualHeight)
        {
            top = Math.Max(10, _selection.Top - Toolbar.DesiredSize.Height - 10);
        }

        Canvas.SetLeft(Toolbar, left);
        Canvas.SetTop(Toolbar, top);
    }

    /// <summary>
    /// Highlights the button that matches _mode, refreshes the type and size labels, and syncs the
    /// eraser outline; every mode and size click goes through here.
    /// </summary>
    private void UpdateToolButtonStates()
    {
        var toolBrush = new SolidColorBrush(Color.FromRgb(226, 228, 255));
        var normalBrush = Brushes.White;
        PenDrawButton.Background = _mode == EditorMode.PenDraw ? toolBrush : normalBrush;
        PenSelectButton.Background = _mode == EditorMode.PenSelect ? toolBrush : normalBrush;
        PenDeleteButton.Background = _mode == EditorMode.PenDelete ? toolBrush : normalBrush;
        ArrowDrawButton.Background = _mode == EditorMode.ArrowDraw ? toolBrush : normalBrush;
        ArrowSelectButton.Background = _mode == EditorMode.ArrowSelect ? toolBrush : normalBrush;
        ArrowDeleteButton.Background = _mode == EditorMode.ArrowDelete ? toolBrush : normalBrush;
        TextWriteButton.Background = _mode == EditorMode.TextWrite ? toolBrush : normalBrush;
        TextSelectButton.Background = _mode == EditorMode.TextSelect ? toolBrush : normalBrush;
        TextEditButton.Background = _mode == EditorMode.TextEdit ? toolBrush : normalBrush;
        TextDeleteButton.Background = _mode == EditorMode.TextDelete ? toolBrush : normalBrush;
        ArrowTypeButton.Content = _curvedArrow ? "Type: Curvy" : "Type: Straight";
        PenSizeButton.Content = SizeLabel(_penSize);
        ArrowSizeButton.Content = SizeLabel(_arrowSize);
        TextSizeButton.Content = SizeLabel(_textSize);
        UpdateDeleteCursorVisibility();
    }

    private void PenTool_OnClick(object sender, RoutedEventArgs e) => ShowToolMenu(ToolFamily.Pen);
    private void ArrowTool_OnClick(object sender, RoutedEventArgs e) => ShowToolMenu(ToolFamily.Arrow);
    private void TextTool_OnClick(object sender, RoutedEventArgs e) => ShowToolMenu(ToolFamily.Text);

    /// <summary>
    /// Enters color pick mode, which the mouse handlers check before anything else. The family goes
    /// to None and the handles hide until PickColor shows them again, and the button label is reset
    /// from an earlier copy result.
    /// </summary>
    private void ColorPicker_OnClick(object sender, RoutedEventArgs e)
    {
        _activeFamily = ToolFamily.None;
        _mode = EditorMode.ColorPick;
        ColorPickerButton.Content = "Color";
        HideDeleteCursor();
        SetHandlesVisible(false);
        OverlayCanvas.Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Shows a zoomed view and the hex code of the pixel under the pointer, only inside the
    /// selection.
    /// </summary>
    private void UpdateColorMagnifier(Point point)
    {
        if (_selection.IsEmpty || !_selection.Contains(point) || OverlayCanvas.ActualWidth <= 0 || OverlayCanvas.ActualHeight <= 0)
        {
            HideColorMagnifier();
            return;
        }

        // Canvas units map to bitmap pixels by the ratio of the two sizes. On a 1920-wide canvas
        // with a 2880-pixel capture, x 100 maps to pixel 150, and clamping keeps the right edge in
        // range.
        var pixelX = Math.Clamp((int)Math.Floor(point.X * _colorSamplingBitmap.PixelWidth / OverlayCanvas.ActualWidth), 0, _colorSamplingBitmap.PixelWidth - 1);
        var pixelY = Math.Clamp((int)Math.Floor(point.Y * _colorSamplingBitmap.PixelHeight / OverlayCanvas.ActualHeight), 0, _colorSamplingBitmap.PixelHeight - 1);
        var color = GetPixelColor(pixelX, pixelY);
        // The hex code is red, green and blue as two uppercase digits each; alpha is left out.
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        // The brush window is 15 pixels square in the bitmap's device-independent units, centred
        // on the sampled pixel and clamped inside the bitmap. At 0.667 units per pixel the window
        // is 10 wide, and pixel 150 gives x = 150.5 × 0.667 − 5 ≈ 95.3.
        var dipPerPixelX = _capture.Bitmap.Width / _capture.Bitmap.PixelWidth;
        var dipPerPixelY = _capture.Bitmap.Height / _capture.Bitmap.PixelHeight;
        var sampleWidthDip = 15 * dipPerPixelX;
        var sampleHeightDip = 15 * dipPerPixelY;
        var sampleX = Math.Clamp((pixelX + 0.5) * dipPerPixelX - sampleWidthDip / 2, 0, Math.Max(0, _capture.Bitmap.Width - sampleWidthDip));
        var sampleY = Math.Clamp((pixelY + 0.5) * dipPerPixelY - sampleHeightDip / 2, 0, Math.Max(0, _capture.Bitmap.Height - sampleHeightDip));
        ColorMagnifierBrush.Viewbox = new Rect(sampleX, sampleY, sampleWidthDip, sampleHeightDip);
        ColorPreview.Fill = new SolidColorBrush(color);
        ColorHexText.Text = hex;

        // The magnifier sits 22 to the right of the pointer, or flips to the left when it would
        // run off the canvas. It is centred vertically on the pointer and kept on screen.
        var left = point.X + 22;
        if (left + ColorMagnifier.Width > OverlayCanvas.ActualWidth)
        {
            left = point.X - ColorMagnifier.Width - 22;
        }

        var top = Math.Clamp(point.Y - ColorMagnifier.Height / 2, 0, Math.Max(0, OverlayCanvas.ActualHeight - ColorMagnifier.Height));
        Canvas.SetLeft(ColorMagnifier, Math.Max(0, left));
        Canvas.SetTop(ColorMagnifier, top);
        ColorMagnifier.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies the clicked pixel's hex code to the clipboard and leaves pick mode; the drawing color
    /// is not changed. A clipboard error is logged and reported on the button instead of being
    /// thrown.
    /// </summary>
    private void PickColor(Point point)
    {
        if (_selection.IsEmpty || !_selection.Contains(point) || OverlayCanvas.ActualWidth <= 0 || OverlayCanvas.ActualHeight <= 0)
        {
            return;
        }

        var pixelX = Math.Clamp((int)Math.Floor(point.X * _colorSamplingBitmap.PixelWidth / OverlayCanvas.ActualWidth), 0, _colorSamplingBitmap.PixelWidth - 1);
        var pixelY = Math.Clamp((int)Math.Floor(point.Y * _colorSamplingBitmap.PixelHeight / OverlayCanvas.ActualHeight), 0, _colorSamplingBitmap.PixelHeight - 1);
        var color = GetPixelColor(pixelX, pixelY);
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        try
        {
            Clipboard.SetText(hex);
            ColorPickerButton.Content = $"Copied {hex}";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            ColorPickerButton.Content = "Copy failed";
        }

        _mode = EditorMode.None;
        HideColorMagnifier();
        SetHandlesVisible(true);
        OverlayCanvas.Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Copies one pixel with a stride of 4 bytes for a rect one pixel wide. Bgra32 stores blue,
    /// green, red, alpha, so bytes 2, 1 and 0 give red, green and blue, and alpha is dropped.
    /// </summary>
    private Color GetPixelColor(int pixelX, int pixelY)
    {
        var pixels = new byte[4];
        _colorSamplingBitmap.CopyPixels(new Int32Rect(pixelX, pixelY, 1, 1), pixels, 4, 0);
        return Color.FromRgb(pixels[2], pixels[1], pixels[0]);
    }

    private void HideColorMagnifier()
    {
        ColorMagnifier.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The mode buttons only switch _mode; the menu shown and _activeFamily stay the same.
    /// </summary>
    private void PenDraw_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.PenDraw; UpdateToolButtonStates(); }
    private void PenSelect_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.PenSelect; UpdateToolButtonStates(); }
    private void PenDelete_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.PenDelete; UpdateToolButtonStates(); }
    private void ArrowDraw_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.ArrowDraw; UpdateToolButtonStates(); }
    private void ArrowSelect_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.ArrowSelect; UpdateToolButtonStates(); }
    private void ArrowDelete_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.ArrowDelete; UpdateToolButtonStates(); }
    private void TextWrite_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.TextWrite; UpdateToolButtonStates(); }
    private void TextSelect_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.TextSelect; UpdateToolButtonStates(); }
    private void TextEdit_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.TextEdit; UpdateToolButtonStates(); }
    private void TextDelete_OnClick(object sender, RoutedEventArgs e) { _mode = EditorMode.TextDelete; UpdateToolButtonStates(); }

    /// <summary>
    /// Affects the next arrow drawn; existing arrows keep their shape.
    /// </summary>
    private void ArrowType_OnClick(object sender, RoutedEventArgs e)
    {
        _curvedArrow = !_curvedArrow;
        UpdateToolButtonStates();
    }

    /// <summary>
    /// Opens the Windows Forms color dialog seeded with the current color. Only OK changes the
    /// color, which then refreshes the color bubbles on all three menus; alpha is not carried in
    /// either direction.
    /// </summary>
    private void Color_OnClick(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.ColorDialog
        {
            AllowFullOpen = true,
            FullOpen = true,
            Color = WinDrawing.Color.FromArgb(_currentColor.R, _currentColor.G, _currentColor.B)
        };

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            _currentColor = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            UpdateColorBubbles();
        }
    }

    /// <summary>
    /// Steps through XS, S, M, L, XL and back to XS. The new step also sets this family's eraser
    /// size.
    /// </summary>
    private void PenSize_OnClick(object sender, RoutedEventArgs e)
    {
        _penSize = NextSize(_penSize);
        ApplyCurrentSizeForFamily(ToolFamily.Pen);
        UpdateToolButtonStates();
    }

    private void ArrowSize_OnClick(object sender, RoutedEventArgs e)
    {
        _arrowSize = NextSize(_arrowSize);
        ApplyCurrentSizeForFamily(ToolFamily.Arrow);
        UpdateToolButtonStates();
    }

    private void TextSize_OnClick(object sender, RoutedEventArgs e)
    {
        _textSize = NextSize(_textSize);
        ApplyCurrentSizeForFamily(ToolFamily.Text);
        UpdateToolButtonStates();
    }

    private void ConfirmTool_OnClick(object sender, RoutedEventArgs e) => ShowPrimaryMenu();
    /// <summary>
    /// Back removes what this tool session added and, through RemoveAnnotationsFrom, also clears
    /// all undo and redo history; Confirm keeps everything.
    /// </summary>
    private void BackTool_OnClick(object sender, RoutedEventArgs e) { RemoveAnnotationsFrom(_toolSessionStart); ShowPrimaryMenu(); }
    private void Reset_OnClick(object sender, RoutedEventArgs e) => ResetSelectionState();
    private void Save_OnClick(object sender, RoutedEventArgs e) => SaveSelection();
    private void Cancel_OnClick(object sender, RoutedEventArgs e) => Close();
    private void Undo_OnClick(object sender, RoutedEventArgs e) => Undo();
    private void Redo_OnClick(object sender, RoutedEventArgs e) => Redo();

    /// <summary>
    /// Registers a finished annotation. Elements already on the canvas, which are the live ones
    /// from drawing, are not added twice, while rebuilt ones are inserted. With recordUndo false
    /// the caller records the action itself, as DeleteAt does for a whole erase.
    /// </summary>
    private AnnotationVisual AddAnnotation(
        Annotation annotation,
        IReadOnlyList<UIElement> elements,
        ToolFamily family,
        bool recordUndo = true)
    {
        var visual = new AnnotationVisual(annotation, elements, family);
        _annotationVisuals.Add(visual);

        foreach (var element in elements)
        {
            if (!OverlayCanvas.Children.Contains(element))
            {
                AddAnnotationElement(element);
            }
        }

        ClipAnnotationElements(visual);
        if (recordUndo)
        {
            PushUndo(new AnnotationAction([], [visual]));
        }
        UpdateUndoRedoButtons();
        return visual;
    }

    /// <summary>
    /// Inserting just before the Toolbar keeps every annotation under the toolbar while placing it
    /// above earlier annotations. The clip set here is the selection in canvas coordinates, which
    /// is right for elements at 0,0 with no offset; ClipAnnotationElements adjusts it for the
    /// others.
    /// </summary>
    private void AddAnnotationElement(UIElement element)
    {
        element.Clip = new RectangleGeometry(_selection);
        var toolbarIndex = OverlayCanvas.Children.IndexOf(Toolbar);
        if (toolbarIndex >= 0)
        {
            OverlayCanvas.Children.Insert(toolbarIndex, element);
        }
        else
        {
            OverlayCanvas.Children.Add(element);
        }
    }

    /// <summary>
    /// Reverses the latest action by removing what it added and then putting back what it removed.
    /// For an erase, the pieces go and the original stroke returns.
    /// </summary>
    private void Undo()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }

        var action = _undoStack.Pop();
        foreach (var visual in action.Added)
        {
            RemoveAnnotationVisual(visual);
        }

        foreach (var visual in action.Removed)
        {
            RestoreAnnotationVisual(visual);
        }

        _redoStack.Push(action);
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// Replays an undone action: it removes what the action had removed, then restores what it had
    /// added.
    /// </summary>
    private void Redo()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }

        var action = _redoStack.Pop();
        foreach (var visual in action.Removed)
        {
            RemoveAnnotationVisual(visual);
        }

        foreach (var visual in action.Added)
        {
            RestoreAnnotationVisual(visual);
        }

        _undoStack.Push(action);
        UpdateUndoRedoButtons();
    }

    private void ClearAnnotations()
    {
        RemoveAnnotationsFrom(0);
        _undoStack.Clear();
        _redoStack.Clear();
    }

    /// <summary>
    /// Removes the visuals from startIndex to the end. It walks backwards so RemoveAt never shifts
    /// an index still to be visited, and it clears history so no action can bring back a visual
    /// removed here.
    /// </summary>
    private void RemoveAnnotationsFrom(int startIndex)
    {
        for (var index = _annotationVisuals.Count - 1; index >= startIndex; index--)
        {
            RemoveVisualElements(_annotationVisuals[index]);
            _annotationVisuals.RemoveAt(index);
        }

        _undoStack.Clear();
        _redoStack.Clear();
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// A new action ends any redo chain.
    /// </summary>
    private void PushUndo(AnnotationAction action)
    {
        _undoStack.Push(action);
        _redoStack.Clear();
    }

    private void RemoveAnnotationVisual(AnnotationVisual visual)
    {
        _annotationVisuals.Remove(visual);
        RemoveVisualElements(visual);
    }

    /// <summary>
    /// Puts a visual back at the end of the list and its elements just below the toolbar, so it
    /// returns on top of the others, then reapplies its move offset and clip.
    /// </summary>
    private void RestoreAnnotationVisual(AnnotationVisual visual)
    {
        if (!_annotationVisuals.Contains(visual))
        {
            _annotationVisuals.Add(visual);
        }

        foreach (var element in visual.Elements)
        {
            AddAnnotationElement(element);
            element.RenderTransform = new TranslateTransform(visual.Offset.X, visual.Offset.Y);
        }

        ClipAnnotationElements(visual);
    }

    private void RemoveVisualElements(AnnotationVisual visual)
    {
        foreach (var element in visual.Elements)
        {
            OverlayCanvas.Children.Remove(element);
        }
    }

    /// <summary>
    /// Returns to the start: no selection, no annotations or history, a hidden toolbar and the
    /// full-screen mask. Used on load, by Reset and after a drag too small to be a selection.
    /// </summary>
    private void ResetSelectionState()
    {
        ClearAnnotations();
        _selection = Rect.Empty;
        _activeFamily = ToolFamily.None;
        _mode = EditorMode.None;
        Toolbar.Visibility = Visibility.Collapsed;
        UpdateSelectionVisual();
    }

    private void UpdateUndoRedoButtons()
    {
        UndoButton.IsEnabled = _undoStack.Count > 0;
        RedoButton.IsEnabled = _redoStack.Count > 0;
    }

    /// <summary>
    /// Centres the eraser outline on the pointer at the same size DeleteAt uses for its hit box, so
    /// the shown area matches the erased area.
    /// </summary>
    private void UpdateDeleteCursor(Point point)
    {
        if (!IsDeleteMode())
        {
            return;
        }

        var size = DeleteCursorSizeForActiveTool();
        DeleteCursor.Width = size;
        DeleteCursor.Height = size;
        Canvas.SetLeft(DeleteCursor, point.X - size / 2);
        Canvas.SetTop(DeleteCursor, point.Y - size / 2);
    }

    /// <summary>
    /// In a delete mode the system pointer is hidden and the outline stands in for it.
    /// </summary>
    private void UpdateDeleteCursorVisibility()
    {
        DeleteCursor.Visibility = IsDeleteMode() ? Visibility.Visible : Visibility.Collapsed;
        OverlayCanvas.Cursor = IsDeleteMode() ? Cursors.None : Cursors.Arrow;
    }

    private void HideDeleteCursor()
    {
        DeleteCursor.Visibility = Visibility.Collapsed;
        OverlayCanvas.Cursor = Cursors.Arrow;
    }

    private bool IsDeleteMode()
    {
        return _mode is EditorMode.PenDelete or EditorMode.ArrowDelete or EditorMode.TextDelete;
    }

    private void ClipAnnotationElements()
    {
        foreach (var visual in _annotationVisuals)
        {
            ClipAnnotationElements(visual);
        }
    }

    /// <summary>
    /// The clip is in the element's own coordinates, so the selection is shifted by the element's
    /// Canvas position. Text blocks are positioned with Canvas.SetLeft and SetTop, while lines and
    /// polylines sit at 0,0, which is the reason NaN is read as 0. The render transform of a move
    /// shifts the clip too, so the visual's Offset is taken back out to hold it on the selection.
    /// </summary>
    private void ClipAnnotationElements(AnnotationVisual visual)
    {
        foreach (var element in visual.Elements)
        {
            var elementLeft = Canvas.GetLeft(element);
            var elementTop = Canvas.GetTop(element);
            if (double.IsNaN(elementLeft))
            {
                elementLeft = 0;
            }

            if (double.IsNaN(elementTop))
            {
                elementTop = 0;
            }

            // Example: with selection (100,50,300,200), a text block at (150,80) and Offset
            // (20,10), the clip is (-70,-40,300,200) in the block's own coordinates.
            element.Clip = new RectangleGeometry(new Rect(
                _selection.Left - elementLeft - visual.Offset.X,
                _selection.Top - elementTop - visual.Offset.Y,
                _selection.Width,
                _selection.Height));
        }
    }

    /// <summary>
    /// Removes whichever live arrow parts exist; EndArrow clears the fields afterwards.
    /// </summary>
    private void RemoveActiveArrow()
    {
        if (_activePolyline is not null)
        {
            OverlayCanvas.Children.Remove(_activePolyline);
        }

        if (_activeArrowLine is not null)
        {
            OverlayCanvas.Children.Remove(_activeArrowLine);
        }

        if (_activeArrowHead is not null)
        {
            OverlayCanvas.Children.Remove(_activeArrowHead);
        }
    }

    private void SetHandlesVisible(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        HandleTopLeft.Visibility = visibility;
        HandleTopRight.Visibility = visibility;
        HandleBottomLeft.Visibility = visibility;
        HandleBottomRight.Visibility = visibility;
    }

    private void PositionHandles()
    {
        SetHandlesVisible(true);
        PositionHandle(HandleTopLeft, _selection.Left, _selection.Top);
        PositionHandle(HandleTopRight, _selection.Right, _selection.Top);
        PositionHandle(HandleBottomLeft, _selection.Left, _selection.Bottom);
        PositionHandle(HandleBottomRight, _selection.Right, _selection.Bottom);
    }

    /// <summary>
    /// Centres the handle on the corner by shifting it back half its own size.
    /// </summary>
    private static void PositionHandle(Ellipse handle, double x, double y)
    {
        Canvas.SetLeft(handle, x - handle.Width / 2);
        Canvas.SetTop(handle, y - handle.Height / 2);
    }

    /// <summary>
    /// Negative sizes are raised to 0, since WPF rejects a negative Width or Height.
    /// </summary>
    private static void SetRect(Rectangle rectangle, double left, double top, double width, double height)
    {
        Canvas.SetLeft(rectangle, left);
        Canvas.SetTop(rectangle, top);
        rectangle.Width = Math.Max(0, width);
        rectangle.Height = Math.Max(0, height);
    }

    private static Rect Normalize(Rect rect)
    {
        return new Rect(
            Math.Min(rect.Left, rect.Right),
            Math.Min(rect.Top, rect.Bottom),
            Math.Abs(rect.Width),
            Math.Abs(rect.Height));
    }

    /// <summary>
    /// Head length is 5.2 times the current thickness but at least 16, and width is 3.1 times but
    /// at least 9. The width is applied to each side, so the base is twice as wide. XS thickness 3
    /// gives 16 and 9.3; XL thickness 16 gives 83.2 and 49.6.
    /// </summary>
    private double ArrowHeadLength => Math.Max(16, _currentThickness * 5.2);
    private double ArrowHeadWidth => Math.Max(9, _currentThickness * 3.1);

    /// <summary>
    /// One brush shows the single shared color on all three menus.
    /// </summary>
    private void UpdateColorBubbles()
    {
        var brush = new SolidColorBrush(_currentColor);
        PenColorBubble.Fill = brush;
        ArrowColorBubble.Fill = brush;
        TextColorBubble.Fill = brush;
    }

    /// <summary>
    /// Pen and arrow share _currentThickness, so each one sets it from its own family's step when
    /// it starts drawing or changes size.
    /// </summary>
    private void ApplyCurrentSizeForFamily(ToolFamily family)
    {
        switch (family)
        {
            case ToolFamily.Pen:
                _currentThickness = StrokeSizeFor(_penSize);
                break;
            case ToolFamily.Arrow:
                _currentThickness = StrokeSizeFor(_arrowSize);
                break;
            case ToolFamily.Text:
                _currentTextSize = TextSizeFor(_textSize);
                break;
        }
    }

    private static ToolSize NextSize(ToolSize size)
    {
        return size switch
        {
            ToolSize.XS => ToolSize.S,
            ToolSize.S => ToolSize.M,
            ToolSize.M => ToolSize.L,
            ToolSize.L => ToolSize.XL,
            _ => ToolSize.XS
        };
    }

    private static double StrokeSizeFor(ToolSize size)
    {
        return size switch
        {
            ToolSize.XS => 3,
            ToolSize.S => 5,
            ToolSize.M => 8,
            ToolSize.L => 12,
            ToolSize.XL => 16,
            _ => 3
        };
    }

    private static double TextSizeFor(ToolSize size)
    {
        return size switch
        {
            ToolSize.XS => 18,
            ToolSize.S => 24,
            ToolSize.M => 34,
            ToolSize.L => 46,
            ToolSize.XL => 60,
            _ => 24
        };
    }

    /// <summary>
    /// The eraser follows the open family's size step, so a pen set to M erases with a box 34
    /// square. With no family open it uses the XS size of 16.
    /// </summary>
    private double DeleteCursorSizeForActiveTool()
    {
        var size = _activeFamily switch
        {
            ToolFamily.Pen => _penSize,
            ToolFamily.Arrow => _arrowSize,
            ToolFamily.Text => _textSize,
            _ => ToolSize.XS
        };

        return size switch
        {
            ToolSize.XS => 16,
            ToolSize.S => 24,
            ToolSize.M => 34,
            ToolSize.L => 48,
            ToolSize.XL => 64,
            _ => 16
        };
    }

    private static string SizeLabel(ToolSize size)
    {
        return size switch
        {
            ToolSize.XS => "XS",
            ToolSize.S => "S",
            ToolSize.M => "M",
            ToolSize.L => "L",
            ToolSize.XL => "XL",
            _ => "XS"
        };
    }

    /// <summary>
    /// Picks the point the head aims from: walking back from the second-to-last point, the first
    /// one at least 8 from the tip. If none is that far it falls back to the first point, or to the
    /// tip itself for an empty list.
    /// </summary>
    private static Point GetArrowHeadStart(IReadOnlyList<Point> points, Point end)
    {
        for (var i = points.Count - 2; i >= 0; i--)
        {
            if (Distance(points[i], end) >= 8)
            {
                return points[i];
            }
        }

        return points.Count > 0 ? points[0] : end;
    }

    /// <summary>
    /// Builds a triangle with its tip at end and its base length back along the start-to-end
    /// direction, reaching width to each side. Start (0,0), end (100,0), length 16 and width 9.3
    /// give base (84,0) and corners (84,9.3) and (84,-9.3).
    /// </summary>
    private static PointCollection BuildArrowHead(Point start, Point end, double length, double width)
    {
        // A start on top of the end gives no direction, so a point 1 to the left is used and the
        // head points right.
        if (Distance(start, end) < .5)
        {
            start = new Point(end.X - 1, end.Y);
        }

        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        var basePoint = new Point(end.X - length * Math.Cos(angle), end.Y - length * Math.Sin(angle));
        var left = new Point(
            basePoint.X + width * Math.Cos(angle + Math.PI / 2),
            basePoint.Y + width * Math.Sin(angle + Math.PI / 2));
        var right = new Point(
            basePoint.X + width * Math.Cos(angle - Math.PI / 2),
            basePoint.Y + width * Math.Sin(angle - Math.PI / 2));

        var points = new PointCollection();
        points.Add(end);
        points.Add(left);
        points.Add(right);
        return points;
    }

    /// <summary>
    /// Returns the point headLength back from end along the line. A distance of 100 with head 16
    /// gives t 0.84, so the shaft ends 84% of the way. At a distance of 17 or less it returns
    /// start, which leaves a zero-length shaft.
    /// </summary>
    private static Point CalculateShaftEnd(Point start, Point end, double headLength)
    {
        var distance = Distance(start, end);
        if (distance <= headLength + 1)
        {
            return start;
        }

        var t = (distance - headLength) / distance;
        return new Point(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t);
    }

    private static double Distance(Point a, Point b)
    {
        var x = a.X - b.X;
        var y = a.Y - b.Y;
        return Math.Sqrt(x * x + y * y);
    }
}
