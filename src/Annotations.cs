using System.Windows;
using System.Windows.Media;

namespace QuickShot;

public enum ToolSize
{
    XS,
    S,
    M,
    L,
    XL
}

public enum ToolFamily
{
    None,
    Pen,
    Arrow,
    Text
}

public enum EditorMode
{
    None,
    ColorPick,
    PenDraw,
    PenSelect,
    PenDelete,
    ArrowDraw,
    ArrowSelect,
    ArrowDelete,
    TextWrite,
    TextSelect,
    TextEdit,
    TextDelete
}

public enum ResizeHandle
{
    None,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

/// <summary>
/// The stored data of a mark, in canvas DIPs before any move; the erase code rebuilds elements
/// from it.
/// </summary>
public abstract record Annotation;

public sealed record PenAnnotation(IReadOnlyList<Point> Points, Color Color, double Thickness) : Annotation;

public sealed record ArrowAnnotation(Point Start, Point End, Color Color, double Thickness) : Annotation;

public sealed record CurvedArrowAnnotation(IReadOnlyList<Point> Points, Color Color, double Thickness) : Annotation;

public sealed record TextAnnotation(Point Position, string Text, Color Color, double FontSize) : Annotation;

/// <summary>
/// A mark as shown on the canvas. Offset is the sum of its moves, applied as a render transform
/// and not folded into the annotation's points.
/// </summary>
public sealed class AnnotationVisual(Annotation annotation, IReadOnlyList<UIElement> elements, ToolFamily family)
{
    public Annotation Annotation { get; set; } = annotation;
    public IReadOnlyList<UIElement> Elements { get; } = elements;
    public ToolFamily Family { get; } = family;
    public Vector Offset { get; set; }
}

/// <summary>
/// One undo entry: an added mark has only Added, an erase has the erased visual in Removed and its
/// remaining pieces in Added.
/// </summary>
public sealed record AnnotationAction(IReadOnlyList<AnnotationVisual> Removed, IReadOnlyList<AnnotationVisual> Added);

public sealed record AnnotationReplacement(Annotation Annotation, IReadOnlyList<UIElement> Elements, ToolFamily Family);
