/*
 * Drives the two hardware-vault dialog view models directly, with no UI. The PIN tests build a
 * dialog through a helper that sets its mode, minimum length and all three fields, then check
 * whether a primary click yields a result. The bind test steps its dialog through a failed result,
 * a retry and a success.
 */
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.ViewModels.Dialogs;

namespace Security.Tests.App;

public class DialogViewModelTests
{
    /// <summary>
    /// Mode and minimum are set before the fields, since the fields are judged against that mode's
    /// rows and length.
    /// </summary>
    private static HwVaultPinDialogViewModel Pin(HwVaultPinDialogMode mode, int min, string current, string pin, string confirm)
    {
        var vm = new HwVaultPinDialogViewModel();
        vm.Initialize(mode, min);
        vm.SetCurrentPin(current);
        vm.SetNewPin(pin);
        vm.SetConfirmPin(confirm);
        return vm;
    }

    [Fact]
    public void Pin_dialog_checks_length_confirmation_and_current_pin_by_mode()
    {
        // A 5-digit PIN under a minimum of 6 fails, and so does a mismatched confirmation. In
        // WithConfirm mode the typed current PIN "9999" is ignored and comes back as null.
        Assert.False(Pin(HwVaultPinDialogMode.WithConfirm, 6, "", "12345", "12345").TryGetResultOnPrimaryClick(out _, out _, out _));
        Assert.False(Pin(HwVaultPinDialogMode.WithConfirm, 6, "", "123456", "123457").TryGetResultOnPrimaryClick(out _, out _, out _));
        Assert.True(Pin(HwVaultPinDialogMode.WithConfirm, 6, "9999", "123456", "123456").TryGetResultOnPrimaryClick(out var pin, out var current, out _));
        Assert.Equal(("123456", null), (pin, current));

        // The enter mode has no confirmation row; its one field is the PIN.
        Assert.True(Pin(HwVaultPinDialogMode.EnterOnly, 4, "", "1234", "").TryGetResultOnPrimaryClick(out pin, out _, out _));
        Assert.Equal("1234", pin);

        // ChangeRequiredWithCurrent refuses an empty current PIN. When one is given, it is
        // returned alongside the new PIN.
        Assert.False(Pin(HwVaultPinDialogMode.ChangeRequiredWithCurrent, 4, "", "5678", "5678").TryGetResultOnPrimaryClick(out _, out _, out _));
        Assert.True(Pin(HwVaultPinDialogMode.ChangeRequiredWithCurrent, 4, "1234", "5678", "5678").TryGetResultOnPrimaryClick(out pin, out current, out _));
        Assert.Equal(("5678", "1234"), (pin, current));
    }

    [Fact]
    public void Pin_dialog_switching_mode_or_showing_a_rejection_drops_the_typed_pins()
    {
        var vm = Pin(HwVaultPinDialogMode.EnterOnly, 4, "", "1234", "");
        int cleared = 0, focused = 0;
        vm.ClearInputRequested += (_, _) => cleared++;
        vm.FocusFirstFieldRequested += (_, _) => focused++;

        // Switching mode raises both clear and focus events and drops the typed 1234, so a click
        // fails until new values arrive. A 4-digit PIN then also fails the new minimum of 6.
        vm.SwitchMode(HwVaultPinDialogMode.ChangeRequired, 6);

        Assert.Equal((false, true, true), (vm.ShowCurrentPinRow, vm.ShowNewPinRow, vm.ShowConfirmPinRow));
        Assert.False(vm.TryGetResultOnPrimaryClick(out _, out _, out _));
        vm.SetNewPin("1234");
        vm.SetConfirmPin("1234");
        Assert.False(vm.TryGetResultOnPrimaryClick(out _, out _, out _));

        vm.SetNewPin("123456");
        vm.SetConfirmPin("123456");
        // ShowError sets ValidationError and drops the valid 123456 pair again, so each counter
        // reaches 2: once for the switch and once for the rejection.
        vm.ShowError("wrong PIN, 2 tries left");
        Assert.Equal("wrong PIN, 2 tries left", vm.ValidationError);
        Assert.False(vm.TryGetResultOnPrimaryClick(out _, out _, out _));
        Assert.Equal((2, 2), (cleared, focused));
    }

    [Fact]
    public void Bind_dialog_goes_back_to_the_button_prompt_only_on_an_offered_retry()
    {
        var vm = new HwVaultBindDialogViewModel();
        // NotConfirmed with a retry offered counts as a failure and leaves BeginRetry available.
        vm.SetResult(HwVaultBindingOutcome.NotConfirmed, isRetryOffered: true);
        Assert.True(vm.IsRetryOffered && vm.IsFailure);

        // BeginRetry succeeds only while a retry is offered: it sets busy and clears the retry and
        // completed flags. After Bound with no retry it returns false and leaves IsBusy false.
        Assert.True(vm.BeginRetry());
        Assert.True(vm.IsBusy && !vm.IsRetryOffered && !vm.IsCompleted);

        vm.SetResult(HwVaultBindingOutcome.Bound, isRetryOffered: false);
        Assert.True(vm.IsSuccess);
        Assert.False(vm.BeginRetry());
        Assert.False(vm.IsBusy);
    }
}
