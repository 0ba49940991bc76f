using System;
using Microsoft.UI.Xaml;

namespace Melsanex.X2.Windows.Look;

/// <summary>
/// A wrapping grid of cards, giving every card in a row a uniform height.
/// Children get equal cells; rows are as tall as their tallest card.
/// </summary>
public sealed class CardGrid : Microsoft.UI.Xaml.Controls.Panel
{
    /// <summary>
    /// Cells are never narrower than this when the width is finite, except with a single column.
    /// </summary>
    public double MinItemWidth { get; set; } = 220;
    public double Spacing { get; set; } = 14;

    // Columns that fit, at least one.
    private int Columns(double width) => double.IsInfinity(width)
        ? 3 : Math.Max(1, (int)((width + Spacing) / (MinItemWidth + Spacing)));

    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size available)
    {
        var cols = Columns(available.Width);
        // Example: 700 wide with 3 columns gives (700 - 28) / 3 = 224 per cell.
        var cellW = double.IsInfinity(available.Width) ? MinItemWidth : (available.Width - Spacing * (cols - 1)) / cols;
        double height = 0, rowH = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new global::Windows.Foundation.Size(cellW, double.PositiveInfinity));
            rowH = Math.Max(rowH, Children[i].DesiredSize.Height);
            // A row closes at its last column or at the final child; spacing is added only between
            // rows, so an empty panel measures 0 high.
            if (i % cols == cols - 1 || i == Children.Count - 1) { height += rowH + (height > 0 ? Spacing : 0); rowH = 0; }
        }
        // With unlimited width the panel reports three MinItemWidth cells and the gaps between
        // them, so arrange finds the same three columns.
        return new global::Windows.Foundation.Size(
            double.IsInfinity(available.Width) ? cellW * cols + Spacing * (cols - 1) : available.Width, height);
    }

    protected override global::Windows.Foundation.Size ArrangeOverride(global::Windows.Foundation.Size final)
    {
        var cols = Columns(final.Width);
        // Arrange recomputes the columns from the final width, which can differ from the measured
        // width.
        var cellW = (final.Width - Spacing * (cols - 1)) / cols;
        double y = 0;
        for (var r = 0; r < Children.Count; r += cols)
        {
            double rowH = 0;
            // First pass finds the tallest card; the second stretches every card in the row to
            // that height.
            for (var c = r; c < Math.Min(r + cols, Children.Count); c++) rowH = Math.Max(rowH, Children[c].DesiredSize.Height);
            for (var c = r; c < Math.Min(r + cols, Children.Count); c++)
                Children[c].Arrange(new global::Windows.Foundation.Rect((c - r) * (cellW + Spacing), y, cellW, rowH));
            // This also adds spacing after the last row, but the measured height is what sizes the
            // panel.
            y += rowH + Spacing;
        }
        return final;
    }
}
