/*
 * Places three children (identity, metrics, actions) either side by side or with actions on a
 * second row. MeasureOverride measures each child with unbounded space and passes those natural
 * widths to DeviceInfoCardLayoutRules.Choose. It then re-measures children with width limits for
 * the chosen layout and caches the choice in _layout. ArrangeOverride reads that cached choice, so
 * it depends on a measure pass having run first. Spacing changes invalidate measure so the choice
 * is made again.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace SolriRio.Controls;

/// <summary>Lays out identity, metrics and actions in one row or two rows.</summary>
public sealed class DeviceInfoCardLayout : Panel
{
    /// <summary>
    /// GetSections throws unless the panel has exactly this many children.
    /// </summary>
    private const int SectionCount = 3;

    public static readonly DependencyProperty ColumnSpacingProperty =
        DependencyProperty.Register(
            nameof(ColumnSpacing),
            typeof(double),
            typeof(DeviceInfoCardLayout),
            new PropertyMetadata(0d, OnSpacingChanged));

    public static readonly DependencyProperty RowSpacingProperty =
        DependencyProperty.Register(
            nameof(RowSpacing),
            typeof(double),
            typeof(DeviceInfoCardLayout),
            new PropertyMetadata(0d, OnSpacingChanged));

    /// <summary>
    /// Written only by MeasureOverride and read by ArrangeOverride, so both passes use the same row
    /// layout.
    /// </summary>
    private DeviceInfoCardRowLayout _layout;

    public double ColumnSpacing
    {
        get => (double)GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => (double)GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    /// <summary>
    /// Both spacing properties share this callback. It invalidates measure, not just arrange,
    /// because spacing is part of the width test that picks the layout.
    /// </summary>
    private static void OnSpacingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((DeviceInfoCardLayout)d).InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var (identity, metrics, actions) = GetSections();
        var spacing = ColumnSpacing;
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);

        // Measure at natural width to know how much horizontal room
        // each section wants. Only the width is refined after the choice:
        // height is always measured unbounded.
        identity.Measure(unbounded);
        metrics.Measure(unbounded);
        actions.Measure(unbounded);

        // For example, with widths 100, 80 and 90 and spacing 10, the total is 290. That gives one
        // row at 300 available and two rows at 280.
        _layout = DeviceInfoCardLayoutRules.Choose(
            availableSize.Width,
            identity.DesiredSize.Width,
            metrics.DesiredSize.Width,
            actions.DesiredSize.Width,
            spacing);

        if (_layout == DeviceInfoCardRowLayout.OneRow)
        {
            // With infinite width, metrics keeps its natural measurement instead of being given an
            // infinite slot.
            if (!double.IsInfinity(availableSize.Width))
            {
                // Remaining width belongs to the middle section.
                var middleWidth = RemainingWidth(availableSize.Width, identity.DesiredSize.Width + actions.DesiredSize.Width + (2 * spacing));
                // Continuing the example at 300 available, 300 − (100 + 90 + 20) gives metrics a
                // 90-wide slot.
                metrics.Measure(new Size(middleWidth, double.PositiveInfinity));
            }

            var width = identity.DesiredSize.Width + metrics.DesiredSize.Width + actions.DesiredSize.Width + (2 * spacing);
            var height = Math.Max(identity.DesiredSize.Height, Math.Max(metrics.DesiredSize.Height, actions.DesiredSize.Height));
            // The width is capped at the available width, while the height is the tallest of the
            // three sections.
            return new Size(Math.Min(width, availableSize.Width), height);
        }

        // Identity and actions are each capped at the full width. Metrics gets whatever width is
        // left beside identity's re-measured width.
        identity.Measure(new Size(Math.Min(identity.DesiredSize.Width, availableSize.Width), double.PositiveInfinity));
        actions.Measure(new Size(Math.Min(actions.DesiredSize.Width, availableSize.Width), double.PositiveInfinity));
        metrics.Measure(new Size(RemainingWidth(availableSize.Width, identity.DesiredSize.Width + spacing), double.PositiveInfinity));

        var firstRowWidth = identity.DesiredSize.Width + spacing + metrics.DesiredSize.Width;
        var firstRowHeight = Math.Max(identity.DesiredSize.Height, metrics.DesiredSize.Height);
        // The width is the wider of the first row and the actions row, capped at the available
        // width. The height stacks both rows with RowSpacing between them.
        return new Size(
            Math.Min(Math.Max(firstRowWidth, actions.DesiredSize.Width), availableSize.Width),
            firstRowHeight + RowSpacing + actions.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (identity, metrics, actions) = GetSections();
        var spacing = ColumnSpacing;
        // These widths are clipped so neither section can exceed the final width.
        var identityWidth = Math.Min(identity.DesiredSize.Width, finalSize.Width);
        var actionsWidth = Math.Min(actions.DesiredSize.Width, finalSize.Width);

        if (_layout == DeviceInfoCardRowLayout.OneRow)
        {
            // All three sections get the full height and keep left/middle/right order.
            var height = finalSize.Height;
            identity.Arrange(new Rect(0, 0, identityWidth, height));
            metrics.Arrange(new Rect(
                identityWidth + spacing,
                0,
                RemainingWidth(finalSize.Width, identityWidth + actionsWidth + (2 * spacing)),
                height));
            // Actions are right-aligned, and metrics fills the gap between identity and actions.
            actions.Arrange(new Rect(finalSize.Width - actionsWidth, 0, actionsWidth, height));
            return finalSize;
        }

        var firstRowHeight = Math.Max(identity.DesiredSize.Height, metrics.DesiredSize.Height);
        identity.Arrange(new Rect(0, 0, identityWidth, firstRowHeight));
        metrics.Arrange(new Rect(identityWidth + spacing, 0, RemainingWidth(finalSize.Width, identityWidth + spacing), firstRowHeight));
        // In two rows, actions sit right-aligned below the first row at their own desired height.
        actions.Arrange(new Rect(finalSize.Width - actionsWidth, firstRowHeight + RowSpacing, actionsWidth, actions.DesiredSize.Height));
        return finalSize;
    }

    private static double RemainingWidth(double total, double used)
    {
        // Negative leftovers become 0; for example, total 100 with 150 used gives 0.
        return Math.Max(0, total - used);
    }

    private (UIElement Identity, UIElement Metrics, UIElement Actions) GetSections()
    {
        if (Children.Count != SectionCount)
        {
            throw new InvalidOperationException(
                $"{nameof(DeviceInfoCardLayout)} expects {SectionCount} children: identity, metrics and actions.");
        }

        // Child order alone decides each child's role.
        return (Children[0], Children[1], Children[2]);
    }
}
