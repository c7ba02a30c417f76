/*
 * Draws a framed panel behind one child. Measure and arrange keep Padding around the child, and
 * render draws a filled, outlined shape over the full ActualWidth by ActualHeight. With a positive
 * Para that shape is a parallelogram; otherwise it is an octagon with cut corners. Corner brackets
 * are added only to the octagon. Geometry is rebuilt on every render and is not cached. All shapes
 * go through one helper that builds a frozen single-figure polyline.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Drasavex.New_Controls
{
    /// <summary>
    /// The skin's frame, drawn behind its Child: a shape filled with Fill and outlined thinly with
    /// Stroke, its corners cut at 45 degrees by Cut pixels, or slanted into a parallelogram by
    /// Para pixels, with short brackets of BracketBrush on the corners. The filled shape is its
    /// hit-test area.
    /// </summary>
    public class AscFrame : Decorator
    {
        /// <summary>
        /// The brush, Cut and Para properties are only AffectsRender, so changing them redraws
        /// without a new layout pass.
        /// </summary>
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(AscFrame),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(AscFrame),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty BracketBrushProperty = DependencyProperty.Register("BracketBrush", typeof(Brush), typeof(AscFrame),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CutProperty = DependencyProperty.Register("Cut", typeof(double), typeof(AscFrame),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ParaProperty = DependencyProperty.Register("Para", typeof(double), typeof(AscFrame),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Padding alone is AffectsMeasure, because it changes how much space the child is given.
        /// </summary>
        public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register("Padding", typeof(Thickness), typeof(AscFrame),
            new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.AffectsMeasure));

        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
        public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public Brush BracketBrush { get => (Brush)GetValue(BracketBrushProperty); set => SetValue(BracketBrushProperty, value); }
        public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }
        public double Para { get => (double)GetValue(ParaProperty); set => SetValue(ParaProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

        /// <summary>
        /// How far each bracket runs along a side past the end of the cut, in device-independent
        /// pixels.
        /// </summary>
        private const double BracketLength = 6;

        protected override Size MeasureOverride(Size constraint)
        {
            var p = Padding;
            // With no child, the desired size is just the padding totals.
            double w = p.Left + p.Right, h = p.Top + p.Bottom;
            if (Child == null) return new Size(w, h);
            // Clamped at 0 because a Size cannot be negative. For example, a constraint 100 wide
            // with padding 60 and 60 gives the child 0, not -20.
            Child.Measure(new Size(Math.Max(0, constraint.Width - w), Math.Max(0, constraint.Height - h)));
            // For example, a child wanting 80x20 inside a padding of 4 on every side asks for
            // 88x28.
            return new Size(Child.DesiredSize.Width + w, Child.DesiredSize.Height + h);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var p = Padding;
            // The child gets the arranged area minus padding, clamped the same way as in measure.
            Child?.Arrange(new Rect(p.Left, p.Top,
                Math.Max(0, arrangeSize.Width - p.Left - p.Right), Math.Max(0, arrangeSize.Height - p.Top - p.Bottom)));
            // Returns the whole arranged size, so the frame fills all the space it is given even
            // when the child is smaller.
            return arrangeSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Clamped to half the width so the two slanted edges cannot cross. For example, w = 40
            // and Para = 30 give slant 20: the top runs from 20 to 40 and the bottom from 0 to 20.
            double slant = Math.Min(Para, w / 2);
            // Clamped to half the shorter side. For example, a 100x30 frame with Cut 20 gets c =
            // 15, and the left and right edges shrink to zero length.
            double c = Math.Min(Cut, Math.Min(w, h) / 2);
            // Any positive Para wins over Cut. With c = 0, the octagon's points pair up on the
            // corners and it draws as a plain rectangle.
            Point[] shape = slant > 0
                ? new[] { new Point(slant, 0), new Point(w, 0), new Point(w - slant, h), new Point(0, h) }
                : new[]
                {
                    new Point(c, 0), new Point(w - c, 0), new Point(w, c), new Point(w, h - c),
                    new Point(w - c, h), new Point(c, h), new Point(0, h - c), new Point(0, c)
                };
            // The outline is 1 pixel wide. A null Fill gives only an outline, and a null Stroke
            // gives only the fill.
            dc.DrawGeometry(Fill, Stroke == null ? null : new Pen(Stroke, 1), Polyline(shape, true));

            // Brackets are drawn only on the octagon, and only when a bracket brush is set.
            if (BracketBrush == null || slant > 0) return;
            // Each bracket follows a corner (and its cut) a few pixels along both sides.
            var pen = new Pen(BracketBrush, 2);
            double l = BracketLength;
            // Top-left bracket, drawn clockwise with the other three. For example, c = 10 and l =
            // 6 give (0,16), (0,10), (10,0), (16,0). When c = 0 the middle two points meet and the
            // bracket is a plain L.
            dc.DrawGeometry(null, pen, Polyline(new[] { new Point(0, c + l), new Point(0, c), new Point(c, 0), new Point(c + l, 0) }, false));
            dc.DrawGeometry(null, pen, Polyline(new[] { new Point(w - c - l, 0), new Point(w - c, 0), new Point(w, c), new Point(w, c + l) }, false));
            dc.DrawGeometry(null, pen, Polyline(new[] { new Point(w, h - c - l), new Point(w, h - c), new Point(w - c, h), new Point(w - c - l, h) }, false));
            dc.DrawGeometry(null, pen, Polyline(new[] { new Point(c + l, h), new Point(c, h), new Point(0, h - c), new Point(0, h - c - l) }, false));
        }

        /// <summary>
        /// Needs at least one point, because points[0] is read; every caller passes four or eight.
        /// </summary>
        private static Geometry Polyline(Point[] points, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Open brackets are begun neither filled nor closed, so they are only stroked. The
                // frame shape is both.
                ctx.BeginFigure(points[0], closed, closed);
                // Every segment is stroked, and smooth joins are off so the corners stay sharp.
                ctx.PolyLineTo(new ArraySegment<Point>(points, 1, points.Length - 1), true, false);
            }
            // Freezing makes the geometry read-only, so WPF does not track changes to it.
            geometry.Freeze();
            return geometry;
        }
    }
}
