/*
 * Maps a distance in centimetres to a proximity zone and exposes that zone as read-only dependency
 * properties for the control's XAML to bind to. Setting DistanceCm triggers OnDistanceCmChanged,
 * which calls UpdateZoneState. That method asks ProximityZoneHelper for the zone, then rewrites
 * the colour brush, both arc flags and all three zone flags together so they stay consistent. The
 * constructor runs the same update once, so the outputs match the default distance of 0 before any
 * change arrives.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SolriRio.Controls;

public sealed partial class ProximityRadar : UserControl
{
    /// <summary>
    /// The default of 0 does not raise OnDistanceCmChanged, because the callback only runs when the
    /// value changes. The constructor covers that initial state instead.
    /// </summary>
    public static readonly DependencyProperty DistanceCmProperty = DependencyProperty.Register(
        nameof(DistanceCm),
        typeof(double),
        typeof(ProximityRadar),
        new PropertyMetadata(0d, OnDistanceCmChanged));

    public static readonly DependencyProperty ZoneColorProperty = DependencyProperty.Register(
        nameof(ZoneColor),
        typeof(SolidColorBrush),
        typeof(ProximityRadar),
        new PropertyMetadata(default(SolidColorBrush)));

    public static readonly DependencyProperty Arc2IsLitProperty = DependencyProperty.Register(
        nameof(Arc2IsLit),
        typeof(bool),
        typeof(ProximityRadar),
        new PropertyMetadata(false));

    public static readonly DependencyProperty Arc3IsLitProperty = DependencyProperty.Register(
        nameof(Arc3IsLit),
        typeof(bool),
        typeof(ProximityRadar),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsNearProperty = DependencyProperty.Register(
        nameof(IsNear),
        typeof(bool),
        typeof(ProximityRadar),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsMediumProperty = DependencyProperty.Register(
        nameof(IsMedium),
        typeof(bool),
        typeof(ProximityRadar),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsFarProperty = DependencyProperty.Register(
        nameof(IsFar),
        typeof(bool),
        typeof(ProximityRadar),
        new PropertyMetadata(false));

    /// <summary>
    /// Each brush is read from application resources on every access, so each update uses whatever
    /// the resource dictionary holds at that moment.
    /// </summary>
    private static SolidColorBrush NearBrush => (SolidColorBrush)Application.Current.Resources["ProximityNearBrush"];
    private static SolidColorBrush MediumBrush => (SolidColorBrush)Application.Current.Resources["ProximityMediumBrush"];
    private static SolidColorBrush FarBrush => (SolidColorBrush)Application.Current.Resources["ProximityFarBrush"];

    public ProximityRadar()
    {
        InitializeComponent();
        // Needed because the change callback does not fire for the default value. Without this
        // call the outputs would stay at their registered defaults: a null brush and every flag
        // false.
        UpdateZoneState();
    }

    public double DistanceCm
    {
        get => (double)GetValue(DistanceCmProperty);
        set => SetValue(DistanceCmProperty, value);
    }

    private static void OnDistanceCmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ProximityRadar)d).UpdateZoneState();
    }

    /// <summary>
    /// Private setters keep this and the flags below derived from DistanceCm alone. Callers can
    /// read or bind them but cannot set them.
    /// </summary>
    public SolidColorBrush ZoneColor
    {
        get => (SolidColorBrush)GetValue(ZoneColorProperty);
        private set => SetValue(ZoneColorProperty, value);
    }

    public bool Arc2IsLit
    {
        get => (bool)GetValue(Arc2IsLitProperty);
        private set => SetValue(Arc2IsLitProperty, value);
    }

    public bool Arc3IsLit
    {
        get => (bool)GetValue(Arc3IsLitProperty);
        private set => SetValue(Arc3IsLitProperty, value);
    }

    public bool IsNear
    {
        get => (bool)GetValue(IsNearProperty);
        private set => SetValue(IsNearProperty, value);
    }

    public bool IsMedium
    {
        get => (bool)GetValue(IsMediumProperty);
        private set => SetValue(IsMediumProperty, value);
    }

    public bool IsFar
    {
        get => (bool)GetValue(IsFarProperty);
        private set => SetValue(IsFarProperty, value);
    }

    /// <summary>
    /// Returns Content when active so UI Automation exposes the element. Otherwise it returns Raw,
    /// which leaves the element out of the automation tree's content and control views.
    /// </summary>
    public static AccessibilityView AccessibilityViewFor(bool isActive)
    {
        return isActive ? AccessibilityView.Content : AccessibilityView.Raw;
    }

    private void UpdateZoneState()
    {
        var zone = ProximityZoneHelper.GetZone(DistanceCm);

        // Any zone other than Medium or Far falls through to the near brush, including a value
        // outside those named cases.
        ZoneColor = zone switch
        {
            ProximityZone.Medium => MediumBrush,
            ProximityZone.Far => FarBrush,
            _ => NearBrush
        };

        // Arcs light cumulatively: Far lights neither arc 2 nor arc 3, Medium lights arc 2, and
        // Near lights both.
        Arc2IsLit = zone == ProximityZone.Medium || zone == ProximityZone.Near;
        Arc3IsLit = zone == ProximityZone.Near;

        // Exactly one of these is true for Near, Medium or Far. A zone outside those three leaves
        // all of them false, while the colour still shows near.
        IsNear = zone == ProximityZone.Near;
        IsMedium = zone == ProximityZone.Medium;
        IsFar = zone == ProximityZone.Far;
    }
}
