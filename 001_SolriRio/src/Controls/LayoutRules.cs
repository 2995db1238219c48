namespace SolriRio.Controls;

/// <summary>How device-card sections should be arranged.</summary>
public enum DeviceInfoCardRowLayout
{
    /// <summary>identity, metrics and actions share one row.</summary>
    OneRow,

    /// <summary>identity and metrics share one row; actions drop onto the second.</summary>
    TwoRows,
}

public static class DeviceInfoCardLayoutRules
{
    /// <summary>
    /// Chooses the layout from the widths each section wants:
    /// one row when all sections and their spacing fit, otherwise
    /// the actions move to the second row. An unbounded width always chooses one row.
    /// </summary>
    public static DeviceInfoCardRowLayout Choose(
        double availableWidth,
        double identityWidth,
        double metricsWidth,
        double actionsWidth,
        double columnSpacing)
    {
        // A parent that offers unlimited width, such as a horizontal scroller, has no limit to
        // overflow, so the actions stay on the first row.
        if (double.IsInfinity(availableWidth))
        {
            return DeviceInfoCardRowLayout.OneRow;
        }

        var sectionsWidth = identityWidth + metricsWidth + actionsWidth + (2 * columnSpacing);
        // The fit test is inclusive. For example, widths 120, 200 and 80 with spacing 8 need 416,
        // so 416 stays one row and 415.9 drops to two.
        return sectionsWidth <= availableWidth
            ? DeviceInfoCardRowLayout.OneRow
            : DeviceInfoCardRowLayout.TwoRows;
    }
}
