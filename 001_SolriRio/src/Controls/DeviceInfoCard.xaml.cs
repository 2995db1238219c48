/*
 * A WinUI user control that shows device, user, connection, battery and proximity details, and
 * takes command slots, all through dependency properties for XAML binding. Most properties only
 * store values for the markup. Two groups also derive state. A change to DistanceCm or
 * LockProximityCm recomputes IsBeyondLockProximity. A change to Battery, and every Loaded event,
 * switches the control between two battery visual states. Public static helpers turn bound values
 * into display text, visibility, layout sizes and an accessibility view.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Helpers;
using System.Windows.Input;

namespace SolriRio.Controls;

/// <summary>
/// User control displaying device and user information.
/// </summary>
public sealed partial class DeviceInfoCard : UserControl
{
    /// <summary>
    /// Names passed to VisualStateManager.GoToState in UpdateBatteryState; they must match visual
    /// state names declared in the control's markup, or the state switch finds nothing and has no
    /// visible effect.
    /// </summary>
    private const string BATTERY_NORMAL_STATE = "BatteryNormal";
    private const string BATTERY_LOW_STATE = "BatteryLow";

    /// <summary>
    /// Starts as NotConnected, so a card with no bound state shows the disconnected indicator.
    /// </summary>
    public static readonly DependencyProperty ConnectionStateProperty = DependencyProperty.Register(
        nameof(ConnectionState),
        typeof(HwVaultConnectionIndicatorState),
        typeof(DeviceInfoCard),
        new PropertyMetadata(HwVaultConnectionIndicatorState.NotConnected));

    public static readonly DependencyProperty ConnectionTooltipProperty = DependencyProperty.Register(
        nameof(ConnectionTooltip),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DeviceNameProperty = DependencyProperty.Register(
        nameof(DeviceName),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register(
        nameof(SerialNumber),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FirmwareVersionProperty = DependencyProperty.Register(
        nameof(FirmwareVersion),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register(
        nameof(UserName),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty UserEmailProperty = DependencyProperty.Register(
        nameof(UserEmail),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    /// <summary>
    /// Shares OnProximityChanged with LockProximityCm, so a change to either recomputes
    /// IsBeyondLockProximity; the callback runs only when the value actually changes.
    /// </summary>
    public static readonly DependencyProperty DistanceCmProperty = DependencyProperty.Register(
        nameof(DistanceCm),
        typeof(double),
        typeof(DeviceInfoCard),
        new PropertyMetadata(0.0, OnProximityChanged));

    /// <summary>
    /// Zero, the default, turns the proximity check off: IsBeyondLockProximity stays false whatever
    /// the distance.
    /// </summary>
    public static readonly DependencyProperty LockProximityCmProperty = DependencyProperty.Register(
        nameof(LockProximityCm),
        typeof(int),
        typeof(DeviceInfoCard),
        new PropertyMetadata(0, OnProximityChanged));

    /// <summary>
    /// Derived value with a private setter; only OnProximityChanged writes it, and bindings may
    /// only read it.
    /// </summary>
    public static readonly DependencyProperty IsBeyondLockProximityProperty = DependencyProperty.Register(
        nameof(IsBeyondLockProximity),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    /// <summary>
    /// Null by default; OnBatteryChanged reapplies the battery visual state whenever a new value is
    /// set.
    /// </summary>
    public static readonly DependencyProperty BatteryProperty = DependencyProperty.Register(
        nameof(Battery),
        typeof(HwVaultBatteryDto),
        typeof(DeviceInfoCard),
        new PropertyMetadata(null, OnBatteryChanged));

    public static readonly DependencyProperty BatteryTooltipProperty = DependencyProperty.Register(
        nameof(BatteryTooltip),
        typeof(string),
        typeof(DeviceInfoCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsConnectedProperty = DependencyProperty.Register(
        nameof(IsConnected),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    /// <summary>
    /// Command slots default to null and are filled by whoever hosts the card; this class never
    /// executes them itself.
    /// </summary>
    public static readonly DependencyProperty DisconnectCommandProperty = DependencyProperty.Register(
        nameof(DisconnectCommand),
        typeof(ICommand),
        typeof(DeviceInfoCard),
        new PropertyMetadata(null));

    public static readonly DependencyProperty WipeCommandProperty = DependencyProperty.Register(
        nameof(WipeCommand),
        typeof(ICommand),
        typeof(DeviceInfoCard),
        new PropertyMetadata(null));

    public static readonly DependencyProperty RemovePairCommandProperty = DependencyProperty.Register(
        nameof(RemovePairCommand),
        typeof(ICommand),
        typeof(DeviceInfoCard),
        new PropertyMetadata(null));

    public static readonly DependencyProperty IsInactiveProperty = DependencyProperty.Register(
        nameof(IsInactive),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsDongleModeProperty = DependencyProperty.Register(
        nameof(IsDongleMode),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    public static readonly DependencyProperty ConnectCommandProperty = DependencyProperty.Register(
        nameof(ConnectCommand),
        typeof(ICommand),
        typeof(DeviceInfoCard),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ShowConnectProperty = DependencyProperty.Register(
        nameof(ShowConnect),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    public static readonly DependencyProperty HideMoreActionsProperty = DependencyProperty.Register(
        nameof(HideMoreActions),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsConnectingProperty = DependencyProperty.Register(
        nameof(IsConnecting),
        typeof(bool),
        typeof(DeviceInfoCard),
        new PropertyMetadata(false));

    /// <summary>
    /// Feeds StatusRowVisibility; the status row appears only when this value maps to a message
    /// key.
    /// </summary>
    public static readonly DependencyProperty HeldFailureProperty = DependencyProperty.Register(
        nameof(HeldFailure),
        typeof(HwVaultHeldFailureDto),
        typeof(DeviceInfoCard),
        new PropertyMetadata(default(HwVaultHeldFailureDto)));

    public DeviceInfoCard()
    {
        InitializeComponent();

        // A Battery value set before the control is in the visual tree may be applied too early to
        // take effect, so the state is applied again on every Loaded, including each time the
        // control is re-added to the tree.
        Loaded += (_, _) => UpdateBatteryState();
    }

    public string DeviceName
    {
        get => (string)GetValue(DeviceNameProperty);
        set => SetValue(DeviceNameProperty, value);
    }

    public string SerialNumber
    {
        get => (string)GetValue(SerialNumberProperty);
        set => SetValue(SerialNumberProperty, value);
    }

    public string FirmwareVersion
    {
        get => (string)GetValue(FirmwareVersionProperty);
        set => SetValue(FirmwareVersionProperty, value);
    }

    public string UserName
    {
        get => (string)GetValue(UserNameProperty);
        set => SetValue(UserNameProperty, value);
    }

    public string UserEmail
    {
        get => (string)GetValue(UserEmailProperty);
        set => SetValue(UserEmailProperty, value);
    }

    public double DistanceCm
    {
        get => (double)GetValue(DistanceCmProperty);
        set => SetValue(DistanceCmProperty, value);
    }

    public int LockProximityCm
    {
        get => (int)GetValue(LockProximityCmProperty);
        set => SetValue(LockProximityCmProperty, value);
    }

    public bool IsBeyondLockProximity
    {
        get => (bool)GetValue(IsBeyondLockProximityProperty);
        // Private so that callers cannot set a value that contradicts DistanceCm and
        // LockProximityCm.
        private set => SetValue(IsBeyondLockProximityProperty, value);
    }

    public HwVaultBatteryDto Battery
    {
        get => (HwVaultBatteryDto)GetValue(BatteryProperty);
        set => SetValue(BatteryProperty, value);
    }

    public string BatteryTooltip
    {
        get => (string)GetValue(BatteryTooltipProperty);
        set => SetValue(BatteryTooltipProperty, value);
    }

    public bool IsConnected
    {
        get => (bool)GetValue(IsConnectedProperty);
        set => SetValue(IsConnectedProperty, value);
    }

    public ICommand DisconnectCommand
    {
        get => (ICommand)GetValue(DisconnectCommandProperty);
        set => SetValue(DisconnectCommandProperty, value);
    }

    public ICommand WipeCommand
    {
        get => (ICommand)GetValue(WipeCommandProperty);
        set => SetValue(WipeCommandProperty, value);
    }

    public ICommand RemovePairCommand
    {
        get => (ICommand)GetValue(RemovePairCommandProperty);
        set => SetValue(RemovePairCommandProperty, value);
    }

    public bool IsInactive
    {
        get => (bool)GetValue(IsInactiveProperty);
        set => SetValue(IsInactiveProperty, value);
    }

    public bool IsDongleMode
    {
        get => (bool)GetValue(IsDongleModeProperty);
        set => SetValue(IsDongleModeProperty, value);
    }

    public HwVaultConnectionIndicatorState ConnectionState
    {
        get => (HwVaultConnectionIndicatorState)GetValue(ConnectionStateProperty);
        set => SetValue(ConnectionStateProperty, value);
    }

    public string ConnectionTooltip
    {
        get => (string)GetValue(ConnectionTooltipProperty);
        set => SetValue(ConnectionTooltipProperty, value);
    }

    public ICommand ConnectCommand
    {
        get => (ICommand)GetValue(ConnectCommandProperty);
        set => SetValue(ConnectCommandProperty, value);
    }

    public bool ShowConnect
    {
        get => (bool)GetValue(ShowConnectProperty);
        set => SetValue(ShowConnectProperty, value);
    }

    public bool HideMoreActions
    {
        get => (bool)GetValue(HideMoreActionsProperty);
        set => SetValue(HideMoreActionsProperty, value);
    }

    public bool IsConnecting
    {
        get => (bool)GetValue(IsConnectingProperty);
        set => SetValue(IsConnectingProperty, value);
    }

    public HwVaultHeldFailureDto HeldFailure
    {
        get => (HwVaultHeldFailureDto)GetValue(HeldFailureProperty);
        set => SetValue(HeldFailureProperty, value);
    }

    /// <summary>
    /// A null battery or a Percent with no value gives an em dash. Otherwise the percent is clamped
    /// to 0..100 and put into the localized format string, so 130 shows as 100 and -5 as 0.
    /// </summary>
    public static string BatteryPercentText(HwVaultBatteryDto battery)
        => battery?.Percent is int percent
            ? string.Format("DeviceInfoCard_Battery_Percent".Localize(), Math.Clamp(percent, 0, 100))
            : "—";

    /// <summary>
    /// Visible only when the presentation helper returns a message key for the held failure; a null
    /// key collapses the row.
    /// </summary>
    public static Visibility StatusRowVisibility(HwVaultHeldFailureDto heldFailure)
        => HwVaultHeldFailurePresentation.MessageKey(heldFailure) is not null
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Paired with ActionsMargin: when the connect action is shown, the actions are centered;
    /// otherwise they are top-aligned.
    /// </summary>
    public static VerticalAlignment ActionsVerticalAlignment(bool showConnect)
        => showConnect ? VerticalAlignment.Center : VerticalAlignment.Top;

    /// <summary>
    /// An inactive card gets a zero-width gap column; otherwise the star width gives the gap all
    /// the remaining space.
    /// </summary>
    public static GridLength GapWidth(bool isInactive)
        => isInactive ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

    /// <summary>
    /// Keeps the gap at least 24 wide when active, so the star column cannot shrink to nothing;
    /// when inactive the minimum is 0, matching GapWidth.
    /// </summary>
    public static double GapMinWidth(bool isInactive)
        => isInactive ? 0 : 24;

    /// <summary>
    /// Passes the inverse of isConnecting to ProximityRadar.AccessibilityViewFor, so the resting
    /// caption's accessibility view is the one that helper gives for "not connecting".
    /// </summary>
    public static AccessibilityView RestingCaptionAccessibilityView(bool isConnecting)
        => ProximityRadar.AccessibilityViewFor(!isConnecting);

    /// <summary>
    /// Both layouts pull the actions 12 into the right edge; without the connect action, the top is
    /// also pulled up by 12, to match the top alignment from ActionsVerticalAlignment.
    /// </summary>
    public static Thickness ActionsMargin(bool showConnect)
        => showConnect ? new Thickness(0, 0, -12, 0) : new Thickness(0, -12, -12, 0);

    private static void OnProximityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var card = (DeviceInfoCard)d;
        // The comparison is strict, and the int limit is promoted to double. With LockProximityCm
        // = 50, a distance of 50.0 gives false and 50.1 gives true. A limit of 0 or below always
        // gives false.
        card.IsBeyondLockProximity = card.LockProximityCm > 0 && card.DistanceCm > card.LockProximityCm;
    }

    /// <summary>
    /// The d parameter is always a DeviceInfoCard, because this callback is registered only on
    /// BatteryProperty of this class.
    /// </summary>
    private static void OnBatteryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DeviceInfoCard)d).UpdateBatteryState();

    /// <summary>
    /// Battery may be null here, since it is null by default and on the first Loaded; the
    /// low/normal choice is made by HwVaultBatteryThresholds.IsLow. Passing false switches states
    /// without animated transitions.
    /// </summary>
    private void UpdateBatteryState()
        => VisualStateManager.GoToState(
            this,
            HwVaultBatteryThresholds.IsLow(Battery) ? BATTERY_LOW_STATE : BATTERY_NORMAL_STATE,
            false);
}
