/*
 * Shows a connection state by moving the control into the visual state whose name matches the
 * State enum value, with no transitions. The control also exposes a tooltip that doubles as its
 * accessible name. UpdateState runs both on every State change and on Loaded.
 */
using SolriRio.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace SolriRio.Controls
{
    public sealed partial class HwVaultConnectionDot : UserControl
    {
        /// <summary>
        /// The default is NotConnected, and a default value raises no change callback, so the
        /// Loaded handler is what first applies this state.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            nameof(State), typeof(HwVaultConnectionIndicatorState), typeof(HwVaultConnectionDot),
            new PropertyMetadata(HwVaultConnectionIndicatorState.NotConnected, OnStateChanged));

        public HwVaultConnectionIndicatorState State
        {
            get => (HwVaultConnectionIndicatorState)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        public static readonly DependencyProperty TooltipProperty = DependencyProperty.Register(
            nameof(Tooltip), typeof(string), typeof(HwVaultConnectionDot),
            new PropertyMetadata(string.Empty, OnTooltipChanged));

        public string Tooltip
        {
            get => (string)GetValue(TooltipProperty);
            set => SetValue(TooltipProperty, value);
        }

        public HwVaultConnectionDot()
        {
            InitializeComponent();
            // Reapplies the state once the control is loaded, so the default or a value set before
            // loading still reaches the visual states.
            Loaded += (_, _) => UpdateState();
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HwVaultConnectionDot)d).UpdateState();
        }

        private static void OnTooltipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dot = (HwVaultConnectionDot)d;
            var tooltip = (string)e.NewValue;
            // A null or empty value removes the tooltip instead of showing an empty popup.
            ToolTipService.SetToolTip(dot, string.IsNullOrEmpty(tooltip) ? null : tooltip);
            // The accessible name takes the raw value, even when it is empty.
            AutomationProperties.SetName(dot, tooltip);
        }

        private void UpdateState()
        {
            // The visual state names must match the enum member names exactly; when no state
            // matches, GoToState returns false and the visuals stay as they were.
            VisualStateManager.GoToState(this, State.ToString(), useTransitions: false);
        }
    }
}
