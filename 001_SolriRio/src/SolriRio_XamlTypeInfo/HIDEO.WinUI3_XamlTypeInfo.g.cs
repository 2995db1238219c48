namespace SolriRio.SolriRio_XamlTypeInfo{
    using System;
    
    
    partial class XamlTypeInfoProvider
    {

#pragma warning disable 0169 // Suppress unused private method warning, for chunking activators and static initializers

        int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }

            for (int i = 0; i < _typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
                        
            return -1;
        }
                
        int LookupTypeIndexByType(Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i = 0; i < _typeTable.Length; i++)
            {
                if (type == _typeTable[i])
                {
                    return i;
                }
            }
                        
            return -1;
        }
        
        object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        object Activate_4_AuthenticationPromptCard() { return new global::SolriRio.Controls.AuthenticationPromptCard(); }
        object Activate_7_HwVaultFailureStatus() { return new global::SolriRio.Controls.HwVaultFailureStatus(); }
        object Activate_12_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        object Activate_17_ProximityRadar() { return new global::SolriRio.Controls.ProximityRadar(); }
        object Activate_19_HwVaultConnectionDot() { return new global::SolriRio.Controls.HwVaultConnectionDot(); }
        object Activate_21_DeviceInfoCard() { return new global::SolriRio.Controls.DeviceInfoCard(); }
        object Activate_23_HwVaultBatteryDto() { return new global::SolriRio.Common.PubSubMessages.HwVault.HwVaultBatteryDto(); }
        object Activate_24_DeviceLockedCard() { return new global::SolriRio.Controls.DeviceLockedCard(); }
        object Activate_25_DongleNoticeCard() { return new global::SolriRio.Controls.DongleNoticeCard(); }
        object Activate_26_FirmwareUpdateCard() { return new global::SolriRio.Controls.FirmwareUpdateCard(); }
        object Activate_27_HotkeyErrorToStringConverter() { return new global::SolriRio.Helpers.Converters.HotkeyErrorToStringConverter(); }
        object Activate_28_KeystrokeCaptureControl() { return new global::SolriRio.Controls.KeystrokeCaptureControl(); }
        object Activate_29_HotkeySettingsControl() { return new global::SolriRio.Controls.HotkeySettingsControl(); }
        object Activate_30_LanguageControl() { return new global::SolriRio.Controls.LanguageControl(); }
        object Activate_34_PasswordBasedAuthenticatorEnrollmentControl() { return new global::SolriRio.Controls.PasswordBasedAuthenticatorEnrollmentControl(); }
        object Activate_36_PasswordlessAuthenticatorEnrollmentControl() { return new global::SolriRio.Controls.PasswordlessAuthenticatorEnrollmentControl(); }
        object Activate_38_PasswordManagerControl() { return new global::SolriRio.Controls.PasswordManagerControl(); }
        object Activate_39_RangingDongleIndicator() { return new global::SolriRio.Controls.RangingDongleIndicator(); }
        object Activate_40_RevealedPasswordBox() { return new global::SolriRio.Controls.RevealedPasswordBox(); }
        object Activate_41_ServerAddressEditControl() { return new global::SolriRio.Controls.ServerAddressEditControl(); }
        object Activate_43_ServiceRequiredMessageControl() { return new global::SolriRio.Controls.ServiceRequiredMessageControl(); }
        object Activate_44_ServiceRequiredMessageControlViewModel() { return new global::SolriRio.ViewModels.Controls.ServiceRequiredMessageControlViewModel(); }
        object Activate_45_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        object Activate_51_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        object Activate_52_ToastHostControl() { return new global::SolriRio.Controls.ToastHostControl(); }
        object Activate_53_VaultIncompatibleCard() { return new global::SolriRio.Controls.VaultIncompatibleCard(); }
        object Activate_54_VaultUnverifiedCard() { return new global::SolriRio.Controls.VaultUnverifiedCard(); }
        object Activate_56_RadialGradientBrush() { return new global::Microsoft.UI.Xaml.Media.RadialGradientBrush(); }
        object Activate_66_BoolToVisibilityConverter() { return new global::CommunityToolkit.WinUI.Converters.BoolToVisibilityConverter(); }
        object Activate_67_BoolToObjectConverter() { return new global::CommunityToolkit.WinUI.Converters.BoolToObjectConverter(); }
        object Activate_68_BatteryLevelToGlyphConverter() { return new global::SolriRio.Helpers.Converters.BatteryLevelToGlyphConverter(); }
        object Activate_69_StringNotEmptyToVisibilityConverter() { return new global::SolriRio.Helpers.Converters.StringNotEmptyToVisibilityConverter(); }
        object Activate_70_PasswordManagerAvatarBrushConverter() { return new global::SolriRio.Helpers.Converters.PasswordManagerAvatarBrushConverter(); }
        object Activate_78_HwVaultBindDialogViewModel() { return new global::SolriRio.ViewModels.Dialogs.HwVaultBindDialogViewModel(); }
        object Activate_80_HwVaultFirmwareUpdateDialogViewModel() { return new global::SolriRio.ViewModels.Dialogs.HwVaultFirmwareUpdateDialogViewModel(); }
        object Activate_81_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
        object Activate_85_HwVaultPinDialogViewModel() { return new global::SolriRio.ViewModels.Dialogs.HwVaultPinDialogViewModel(); }
        object Activate_87_HwVaultWipeDialogViewModel() { return new global::SolriRio.ViewModels.Dialogs.HwVaultWipeDialogViewModel(); }
        object Activate_90_SelectorBar() { return new global::Microsoft.UI.Xaml.Controls.SelectorBar(); }
        object Activate_92_SelectorBarItem() { return new global::Microsoft.UI.Xaml.Controls.SelectorBarItem(); }
        object Activate_93_ItemContainer() { return new global::Microsoft.UI.Xaml.Controls.ItemContainer(); }
        object Activate_96_ItemsRepeater() { return new global::Microsoft.UI.Xaml.Controls.ItemsRepeater(); }
        object Activate_99_ItemCollectionTransitionProvider() { return new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider(); }
        object Activate_102_ComboBoxWithoutWheelSelection() { return new global::SolriRio.Controls.ComboBoxWithoutWheelSelection(); }
        object Activate_109_HwVaultPage() { return new global::SolriRio.Views.HwVaultPage(); }
        object Activate_112_MobileAuthenticatorPage() { return new global::SolriRio.Views.MobileAuthenticatorPage(); }
        object Activate_114_NotificationsPage() { return new global::SolriRio.Views.NotificationsPage(); }
        object Activate_116_EnumToBooleanConverter() { return new global::SolriRio.Helpers.Converters.EnumToBooleanConverter(); }
        object Activate_117_SettingsPage() { return new global::SolriRio.Views.SettingsPage(); }
        object Activate_119_NavigationView() { return new global::Microsoft.UI.Xaml.Controls.NavigationView(); }
        object Activate_130_NavigationViewTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings(); }
        object Activate_132_BehaviorCollection() { return new global::Microsoft.Xaml.Interactivity.BehaviorCollection(); }
        object Activate_134_NavigationViewItem() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem(); }
        object Activate_136_InfoBadge() { return new global::Microsoft.UI.Xaml.Controls.InfoBadge(); }
        object Activate_137_NavigationHelper() { return new global::SolriRio.Helpers.NavigationHelper(); }
        object Activate_138_InfoBadgeTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings(); }
        object Activate_139_NavigationViewHeaderBehavior() { return new global::SolriRio.Behaviors.NavigationViewHeaderBehavior(); }
        object Activate_143_TaskbarIcon() { return new global::H.NotifyIcon.TaskbarIcon(); }
        object Activate_144_TrayIcon() { return new global::H.NotifyIcon.Core.TrayIcon(); }
        object Activate_157_LoginDisplayConverter() { return new global::SolriRio.Helpers.Converters.LoginDisplayConverter(); }
        object Activate_160_TaskCompletionSource() { return new global::System.Threading.Tasks.TaskCompletionSource<global::SolriRio.Common.PasswordManager.Storage.AccountRecord>(); }
        object Activate_161_MainWindow() { return new global::SolriRio.Windows.MainWindow(); }
        object Activate_163_TaskCompletionSource() { return new global::System.Threading.Tasks.TaskCompletionSource<byte[]>(); }
        object Activate_164_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }
        void StaticInitializer_0_XamlControlsResources()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }
        void StaticInitializer_4_AuthenticationPromptCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.AuthenticationPromptCard).TypeHandle);
        }
        void StaticInitializer_6_ICommand()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }
        void StaticInitializer_7_HwVaultFailureStatus()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.HwVaultFailureStatus).TypeHandle);
        }
        void StaticInitializer_8_HwVaultHeldFailureDto()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto).TypeHandle);
        }
        void StaticInitializer_9_Enum()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }
        void StaticInitializer_10_ValueType()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }
        void StaticInitializer_12_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        void StaticInitializer_15_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        void StaticInitializer_17_ProximityRadar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.ProximityRadar).TypeHandle);
        }
        void StaticInitializer_19_HwVaultConnectionDot()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.HwVaultConnectionDot).TypeHandle);
        }
        void StaticInitializer_20_HwVaultConnectionIndicatorState()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Helpers.HwVaultConnectionIndicatorState).TypeHandle);
        }
        void StaticInitializer_21_DeviceInfoCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.DeviceInfoCard).TypeHandle);
        }
        void StaticInitializer_23_HwVaultBatteryDto()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Common.PubSubMessages.HwVault.HwVaultBatteryDto).TypeHandle);
        }
        void StaticInitializer_24_DeviceLockedCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.DeviceLockedCard).TypeHandle);
        }
        void StaticInitializer_25_DongleNoticeCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.DongleNoticeCard).TypeHandle);
        }
        void StaticInitializer_26_FirmwareUpdateCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.FirmwareUpdateCard).TypeHandle);
        }
        void StaticInitializer_27_HotkeyErrorToStringConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Helpers.Converters.HotkeyErrorToStringConverter).TypeHandle);
        }
        void StaticInitializer_28_KeystrokeCaptureControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.KeystrokeCaptureControl).TypeHandle);
        }
        void StaticInitializer_29_HotkeySettingsControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.HotkeySettingsControl).TypeHandle);
        }
        void StaticInitializer_30_LanguageControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.LanguageControl).TypeHandle);
        }
        void StaticInitializer_31_LanguageControlViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Controls.LanguageControlViewModel).TypeHandle);
        }
        void StaticInitializer_32_ObservableRecipient()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient).TypeHandle);
        }
        void StaticInitializer_33_ObservableObject()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject).TypeHandle);
        }
        void StaticInitializer_34_PasswordBasedAuthenticatorEnrollmentControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.PasswordBasedAuthenticatorEnrollmentControl).TypeHandle);
        }
        void StaticInitializer_35_PasswordBasedAuthenticatorEnrollmentControlViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Controls.PasswordBasedAuthenticatorEnrollmentControlViewModel).TypeHandle);
        }
        void StaticInitializer_36_PasswordlessAuthenticatorEnrollmentControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.PasswordlessAuthenticatorEnrollmentControl).TypeHandle);
        }
        void StaticInitializer_37_PasswordlessAuthenticatorEnrollmentControlViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Controls.PasswordlessAuthenticatorEnrollmentControlViewModel).TypeHandle);
        }
        void StaticInitializer_38_PasswordManagerControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.PasswordManagerControl).TypeHandle);
        }
        void StaticInitializer_39_RangingDongleIndicator()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.RangingDongleIndicator).TypeHandle);
        }
        void StaticInitializer_40_RevealedPasswordBox()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.RevealedPasswordBox).TypeHandle);
        }
        void StaticInitializer_41_ServerAddressEditControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.ServerAddressEditControl).TypeHandle);
        }
        void StaticInitializer_42_ServerAddressEditControlViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Controls.ServerAddressEditControlViewModel).TypeHandle);
        }
        void StaticInitializer_43_ServiceRequiredMessageControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.ServiceRequiredMessageControl).TypeHandle);
        }
        void StaticInitializer_44_ServiceRequiredMessageControlViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Controls.ServiceRequiredMessageControlViewModel).TypeHandle);
        }
        void StaticInitializer_45_InfoBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle);
        }
        void StaticInitializer_50_InfoBarSeverity()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle);
        }
        void StaticInitializer_51_InfoBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle);
        }
        void StaticInitializer_52_ToastHostControl()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.ToastHostControl).TypeHandle);
        }
        void StaticInitializer_53_VaultIncompatibleCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.VaultIncompatibleCard).TypeHandle);
        }
        void StaticInitializer_54_VaultUnverifiedCard()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.VaultUnverifiedCard).TypeHandle);
        }
        void StaticInitializer_56_RadialGradientBrush()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.RadialGradientBrush).TypeHandle);
        }
        void StaticInitializer_58_IObservableVector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Foundation.Collections.IObservableVector<global::Microsoft.UI.Xaml.Media.GradientStop>).TypeHandle);
        }
        void StaticInitializer_61_CompositionColorSpace()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.CompositionColorSpace).TypeHandle);
        }
        void StaticInitializer_64_Color()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }
        void StaticInitializer_65_Byte()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(byte).TypeHandle);
        }
        void StaticInitializer_66_BoolToVisibilityConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.WinUI.Converters.BoolToVisibilityConverter).TypeHandle);
        }
        void StaticInitializer_67_BoolToObjectConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.WinUI.Converters.BoolToObjectConverter).TypeHandle);
        }
        void StaticInitializer_68_BatteryLevelToGlyphConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Helpers.Converters.BatteryLevelToGlyphConverter).TypeHandle);
        }
        void StaticInitializer_69_StringNotEmptyToVisibilityConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Helpers.Converters.StringNotEmptyToVisibilityConverter).TypeHandle);
        }
        void StaticInitializer_70_PasswordManagerAvatarBrushConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Helpers.Converters.PasswordManagerAvatarBrushConverter).TypeHandle);
        }
        void StaticInitializer_71_Thickness()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }
        void StaticInitializer_72_CornerRadius()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle);
        }
        void StaticInitializer_73_AddDongleDeviceDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.AddDongleDeviceDialog).TypeHandle);
        }
        void StaticInitializer_76_AddDongleDeviceDialogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.AddDongleDeviceDialogViewModel).TypeHandle);
        }
        void StaticInitializer_77_HwVaultBindDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.HwVaultBindDialog).TypeHandle);
        }
        void StaticInitializer_78_HwVaultBindDialogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.HwVaultBindDialogViewModel).TypeHandle);
        }
        void StaticInitializer_79_HwVaultFirmwareUpdateDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.HwVaultFirmwareUpdateDialog).TypeHandle);
        }
        void StaticInitializer_80_HwVaultFirmwareUpdateDialogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.HwVaultFirmwareUpdateDialogViewModel).TypeHandle);
        }
        void StaticInitializer_81_ProgressBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }
        void StaticInitializer_83_ProgressBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }
        void StaticInitializer_84_HwVaultPinDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.HwVaultPinDialog).TypeHandle);
        }
        void StaticInitializer_85_HwVaultPinDialogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.HwVaultPinDialogViewModel).TypeHandle);
        }
        void StaticInitializer_86_HwVaultWipeDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.HwVaultWipeDialog).TypeHandle);
        }
        void StaticInitializer_87_HwVaultWipeDialogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.HwVaultWipeDialogViewModel).TypeHandle);
        }
        void StaticInitializer_88_PasswordAccountDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.PasswordAccountDialog).TypeHandle);
        }
        void StaticInitializer_89_PasswordAccountDialogViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.PasswordManager.PasswordAccountDialogViewModel).TypeHandle);
        }
        void StaticInitializer_90_SelectorBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.SelectorBar).TypeHandle);
        }
        void StaticInitializer_91_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>).TypeHandle);
        }
        void StaticInitializer_92_SelectorBarItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.SelectorBarItem).TypeHandle);
        }
        void StaticInitializer_93_ItemContainer()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemContainer).TypeHandle);
        }
        void StaticInitializer_96_ItemsRepeater()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle);
        }
        void StaticInitializer_99_ItemCollectionTransitionProvider()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle);
        }
        void StaticInitializer_100_ItemsSourceView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle);
        }
        void StaticInitializer_101_Layout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle);
        }
        void StaticInitializer_102_ComboBoxWithoutWheelSelection()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Controls.ComboBoxWithoutWheelSelection).TypeHandle);
        }
        void StaticInitializer_105_Password_basedAuthenticatorEnrollmentDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.Password_basedAuthenticatorEnrollmentDialog).TypeHandle);
        }
        void StaticInitializer_106_PasswordBasedAuthenticatorEnrollmentViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.PasswordBasedAuthenticatorEnrollmentViewModel).TypeHandle);
        }
        void StaticInitializer_107_PasswordlessAuthenticatorEnrollmentDialog()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.Dialogs.PasswordlessAuthenticatorEnrollmentDialog).TypeHandle);
        }
        void StaticInitializer_108_PasswordlessAuthenticatorEnrollmentViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.Dialogs.PasswordlessAuthenticatorEnrollmentViewModel).TypeHandle);
        }
        void StaticInitializer_109_HwVaultPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.HwVaultPage).TypeHandle);
        }
        void StaticInitializer_111_HwVaultViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.HwVaultViewModel).TypeHandle);
        }
        void StaticInitializer_112_MobileAuthenticatorPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.MobileAuthenticatorPage).TypeHandle);
        }
        void StaticInitializer_113_MobileAuthenticatorViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.MobileAuthenticatorViewModel).TypeHandle);
        }
        void StaticInitializer_114_NotificationsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.NotificationsPage).TypeHandle);
        }
        void StaticInitializer_115_NotificationsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.ViewModels.NotificationsViewModel).TypeHandle);
        }
        void StaticInitializer_116_EnumToBooleanConverter()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Helpers.Converters.EnumToBooleanConverter).TypeHandle);
        }
        void StaticInitializer_117_SettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolriRio.Views.SettingsPage).TypeHandle);
        }
#pragma warning restore 0169
    }
}
