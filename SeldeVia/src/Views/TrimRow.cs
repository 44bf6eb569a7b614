using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SeldeVia.Views
{
    /// <summary>
    /// Ordered trim row: every child is measured at its natural width and packed end-to-end
    /// with a uniform Spacing gap. One child can be flagged Flex and is measured against
    /// whatever width is left over, so its own content is free to adapt / ellipsise.
    /// </summary>
    public sealed class TrimRow : Panel
    {
        // The single child that is measured against the leftover width.
        public Control? Flex { get; set; }
        public double Spacing { get; set; } = 10;

        protected override Size MeasureOverride(Size available)
        {
            double widthSum = 0;
            double maxHeight = 0;
            int visible = 0;
            foreach (Control child in Children)
            {
                if (!child.IsVisible) continue;
                visible++;
                // The flex child is counted for gaps but measured after the others, once the
                // leftover width is known.
                if (child == Flex) continue;

                // Natural extent: nothing is stretched inside the trim's own width budget.
                child.Measure(new Size(double.PositiveInfinity, available.Height));
                widthSum += child.DesiredSize.Width;
                maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
            }

            // Gaps count every visible child, including the flex one, so n visible children add
            // n-1 gaps; three children at Spacing 10 add 20.
            widthSum += Math.Max(0, visible - 1) * Spacing;

            Control? flex = Flex;
            if (flex is not null && flex.IsVisible)
            {
                // With an unbounded width there is nothing left over to reserve, so the flex child
                // measures at its natural width; otherwise it gets the remaining width, floored at
                // zero when the fixed children already overflow.
                double reserved = double.IsInfinity(available.Width) ? double.PositiveInfinity : Math.Max(0, available.Width - widthSum);
                flex.Measure(new Size(reserved, available.Height));
                widthSum += flex.DesiredSize.Width;
                maxHeight = Math.Max(maxHeight, flex.DesiredSize.Height);
            }

            // Report only what the content needs, clamped to the offered width.
            return new Size(double.IsInfinity(available.Width) ? widthSum : Math.Min(widthSum, available.Width), maxHeight);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double x = 0;
            foreach (Control child in Children)
            {
                if (!child.IsVisible) continue;

                Size size = child.DesiredSize;
                // Children taller than the row are pinned to the top rather than given a negative
                // offset.
                child.Arrange(new Rect(x, Math.Max(0, (final.Height - size.Height) / 2), size.Width, size.Height));
                // Arrangement uses the measured widths, so the flex child keeps the width it was
                // measured at.
                x += size.Width + Spacing;
            }

            return final;
        }
    }
}
