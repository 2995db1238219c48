using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Behaviors;

/// <summary>
/// Lets a page choose the shell's NavigationView header: the page sets a context and a template,
/// and the shell applies them after each navigation. A page that sets neither gets no header.
/// </summary>
public static class NavigationViewHeaderBehavior
{
    public static readonly DependencyProperty HeaderContextProperty = DependencyProperty.RegisterAttached(
        "HeaderContext", typeof(object), typeof(NavigationViewHeaderBehavior), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.RegisterAttached(
        "HeaderTemplate", typeof(DataTemplate), typeof(NavigationViewHeaderBehavior), new PropertyMetadata(null));

    public static object? GetHeaderContext(Page item) => item.GetValue(HeaderContextProperty);

    public static void SetHeaderContext(Page item, object? value) => item.SetValue(HeaderContextProperty, value);

    public static DataTemplate? GetHeaderTemplate(Page item) => (DataTemplate?)item.GetValue(HeaderTemplateProperty);

    public static void SetHeaderTemplate(Page item, DataTemplate? value) => item.SetValue(HeaderTemplateProperty, value);

    /// <summary>Shows the header of the page the shell's frame now holds.</summary>
    public static void Apply(NavigationView navigationView, object? content)
    {
        var page = content as Page;
        navigationView.Header = page is null ? null : GetHeaderContext(page);
        navigationView.HeaderTemplate = page is null ? null : GetHeaderTemplate(page);
        navigationView.AlwaysShowHeader = navigationView.Header is not null;
    }
}
