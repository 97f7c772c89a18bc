/*
 * Lays out non-collapsed children side by side, splitting the width either evenly or in proportion
 * to each child's measured content width. In content-width mode MeasureOverride stores one base
 * width per child in _contentWidths, including 0 for collapsed ones, and ArrangeOverride reads
 * that list by child index, so arrange relies on the preceding measure. The desired height is the
 * tallest child, and each child is arranged at the full final height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace L_Welvolin.WpfP0
{
    /// <summary>
    /// 按可见子元素数量自动切分宽度：1 个占满，2 个各半，3 个各三分之一。
    /// 子元素横向铺满切片、顶部对齐；本面板只负责宽度分配。
    /// </summary>
    public sealed class AdaptivePanel : Panel
    {
        /// <summary>仅作文档用途（布局中未使用）。</summary>
        public int Columns { get; set; }

        /// <summary>
        /// 为 true 时，先按每个子项自身 DesiredWidth 给出基准宽度，
        /// 再按总可用宽度做比例缩放（每项至少 1）。
        /// 默认 false，按可见子项均分可用宽度。
        /// </summary>
        public bool UseContentWidths { get; set; }

        /// <summary>
        /// In even mode each child is measured at its slice width with unlimited height; for a
        /// width of 300 with 3 visible children the slice is 100.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var visibleCount = CountVisible();
            if (visibleCount == 0) return new Size(0, 0);
            var maxHeight = 0.0;
            if (!UseContentWidths)
            {
                var slice = availableSize.Width / visibleCount;
                var maxWidth = 0.0;
                foreach (UIElement child in InternalChildren)
                {
                    if (child.Visibility == Visibility.Collapsed) continue;
                    child.Measure(new Size(slice, double.PositiveInfinity));
                    maxWidth = Math.Max(maxWidth, child.DesiredSize.Width);
                    maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
                }
                // When the available width is infinite the slice is infinite too, so the desired
                // width becomes the widest child times the visible count.
                return new Size(double.IsInfinity(availableSize.Width) ? maxWidth * visibleCount : availableSize.Width, maxHeight);
            }
            // 每个可见子项按自身 DesiredWidth 测量并记录，折叠的子项记 0。
            _contentWidths.Clear();
            var total = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed) { _contentWidths.Add(0); continue; }
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The floor of 1 keeps the sum positive whenever any child is visible, even if a
                // child wants no width.
                var w = Math.Max(1, child.DesiredSize.Width);
                _contentWidths.Add(w);
                total += w;
                maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
            }
            return new Size(double.IsInfinity(availableSize.Width) ? total : availableSize.Width, maxHeight);
        }

        /// <summary>
        /// Hidden children count as visible and receive a slice; only Collapsed ones are skipped.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var visibleCount = CountVisible();
            if (visibleCount == 0) return finalSize;
            if (!UseContentWidths)
            {
                var slice = finalSize.Width / visibleCount;
                // x counts only the visible children placed so far; a width of 300 with 2 visible
                // gives rects at 0 and at 150, each 150 wide.
                var x = 0;
                foreach (UIElement child in InternalChildren)
                {
                    if (child.Visibility == Visibility.Collapsed) continue;
                    child.Arrange(new Rect(x * slice, 0, slice, finalSize.Height));
                    x++;
                }
                return finalSize;
            }
            // 按各子项基准宽度之和与可用宽度的比例缩放，每项至少 1。
            var sum = 0.0;
            foreach (var v in _contentWidths) sum += v;
            // Base widths 100 and 300 with a final width of 200 give a scale of 0.5, so the
            // children get 50 and 150.
            var scale = sum <= 0 ? 1.0 : finalSize.Width / sum;
            var i = 0;
            var cursor = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                // i advances for collapsed children too, so it stays aligned with the per-child
                // entries in _contentWidths.
                if (child.Visibility == Visibility.Collapsed) { i++; continue; }
                // If children were added after the last measure, the missing entries use a base
                // width of 1.
                var width = (i < _contentWidths.Count ? _contentWidths[i] : 1.0) * scale;
                // The minimum of 1 applies after scaling, so many tiny children can together
                // exceed the final width.
                if (width < 1) width = 1;
                child.Arrange(new Rect(cursor, 0, width, finalSize.Height));
                cursor += width;
                i++;
            }
            return finalSize;
        }

        private readonly List<double> _contentWidths = new List<double>();

        private int CountVisible()
        {
            var count = 0;
            foreach (UIElement child in InternalChildren) if (child.Visibility != Visibility.Collapsed) count++;
            return count;
        }
    }
}
