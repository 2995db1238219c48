#pragma warning disable 1591 // Do not warn for lack of documentation comments

namespace SolriRio.SolriRio_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders == null)
                {
                    _otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    _otherProviders.Add(new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider());
                }
                return _otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType specificXamlType = null;
            foreach(var xmlProvider in OtherProviders)
            {
                xamlType = xmlProvider.GetXamlType(typeName);
                if (null != xamlType)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    specificXamlType = xamlType;
                }
            }
            return specificXamlType;
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType specificXamlType = null;
            foreach (var xmlProvider in OtherProviders)
            {
                xamlType = xmlProvider.GetXamlType(type);
                if (null != xamlType)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    specificXamlType = xamlType;
                }
            }
            return specificXamlType;
        }
        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)Value;
        }
        private object get_1_AuthenticationPromptCard_AuthenticateCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.AuthenticationPromptCard)instance).AuthenticateCommand;
        }
        private void set_1_AuthenticationPromptCard_AuthenticateCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.AuthenticationPromptCard)instance).AuthenticateCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_2_AuthenticationPromptCard_IsPinChangeRequired(object instance)
        {
            return (bool)((global::SolriRio.Controls.AuthenticationPromptCard)instance).IsPinChangeRequired;
        }
        private void set_2_AuthenticationPromptCard_IsPinChangeRequired(object instance, object Value)
        {
            ((global::SolriRio.Controls.AuthenticationPromptCard)instance).IsPinChangeRequired = (bool)Value;
        }
        private object get_3_HwVaultFailureStatus_Failure(object instance)
        {
            return (global::SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto)((global::SolriRio.Controls.HwVaultFailureStatus)instance).Failure;
        }
        private void set_3_HwVaultFailureStatus_Failure(object instance, object Value)
        {
            ((global::SolriRio.Controls.HwVaultFailureStatus)instance).Failure = (global::SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto)Value;
        }
        private object get_4_HwVaultFailureStatus_KeyName(object instance)
        {
            return (string)((global::SolriRio.Controls.HwVaultFailureStatus)instance).KeyName;
        }
        private void set_4_HwVaultFailureStatus_KeyName(object instance, object Value)
        {
            ((global::SolriRio.Controls.HwVaultFailureStatus)instance).KeyName = (string)Value;
        }
        private object get_5_HwVaultFailureStatus_SerialNumber(object instance)
        {
            return (string)((global::SolriRio.Controls.HwVaultFailureStatus)instance).SerialNumber;
        }
        private void set_5_HwVaultFailureStatus_SerialNumber(object instance, object Value)
        {
            ((global::SolriRio.Controls.HwVaultFailureStatus)instance).SerialNumber = (string)Value;
        }
        private object get_6_ProgressRing_IsActive(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }
        private void set_6_ProgressRing_IsActive(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (bool)Value;
        }
        private object get_7_ProgressRing_IsIndeterminate(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }
        private void set_7_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (bool)Value;
        }
        private object get_8_ProgressRing_Maximum(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }
        private void set_8_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (double)Value;
        }
        private object get_9_ProgressRing_Minimum(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }
        private void set_9_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (double)Value;
        }
        private object get_10_ProgressRing_TemplateSettings(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }
        private object get_11_ProgressRing_Value(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }
        private void set_11_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (double)Value;
        }
        private object get_12_ProximityRadar_DistanceCm(object instance)
        {
            return (double)((global::SolriRio.Controls.ProximityRadar)instance).DistanceCm;
        }
        private void set_12_ProximityRadar_DistanceCm(object instance, object Value)
        {
            ((global::SolriRio.Controls.ProximityRadar)instance).DistanceCm = (double)Value;
        }
        private object get_13_ProximityRadar_ZoneColor(object instance)
        {
            return (global::Windows.UI.Color)((global::SolriRio.Controls.ProximityRadar)instance).ZoneColor;
        }
        private object get_14_ProximityRadar_Arc2IsLit(object instance)
        {
            return (bool)((global::SolriRio.Controls.ProximityRadar)instance).Arc2IsLit;
        }
        private object get_15_ProximityRadar_Arc3IsLit(object instance)
        {
            return (bool)((global::SolriRio.Controls.ProximityRadar)instance).Arc3IsLit;
        }
        private object get_16_ProximityRadar_IsNear(object instance)
        {
            return (bool)((global::SolriRio.Controls.ProximityRadar)instance).IsNear;
        }
        private object get_17_ProximityRadar_IsMedium(object instance)
        {
            return (bool)((global::SolriRio.Controls.ProximityRadar)instance).IsMedium;
        }
        private object get_18_ProximityRadar_IsFar(object instance)
        {
            return (bool)((global::SolriRio.Controls.ProximityRadar)instance).IsFar;
        }
        private object get_19_HwVaultConnectionDot_State(object instance)
        {
            return (global::SolriRio.Helpers.HwVaultConnectionIndicatorState)((global::SolriRio.Controls.HwVaultConnectionDot)instance).State;
        }
        private void set_19_HwVaultConnectionDot_State(object instance, object Value)
        {
            ((global::SolriRio.Controls.HwVaultConnectionDot)instance).State = (global::SolriRio.Helpers.HwVaultConnectionIndicatorState)Value;
        }
        private object get_20_HwVaultConnectionDot_Tooltip(object instance)
        {
            return (string)((global::SolriRio.Controls.HwVaultConnectionDot)instance).Tooltip;
        }
        private void set_20_HwVaultConnectionDot_Tooltip(object instance, object Value)
        {
            ((global::SolriRio.Controls.HwVaultConnectionDot)instance).Tooltip = (string)Value;
        }
        private object get_21_DeviceInfoCard_DeviceName(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).DeviceName;
        }
        private void set_21_DeviceInfoCard_DeviceName(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).DeviceName = (string)Value;
        }
        private object get_22_DeviceInfoCard_SerialNumber(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).SerialNumber;
        }
        private void set_22_DeviceInfoCard_SerialNumber(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).SerialNumber = (string)Value;
        }
        private object get_23_DeviceInfoCard_FirmwareVersion(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).FirmwareVersion;
        }
        private void set_23_DeviceInfoCard_FirmwareVersion(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).FirmwareVersion = (string)Value;
        }
        private object get_24_DeviceInfoCard_UserName(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).UserName;
        }
        private void set_24_DeviceInfoCard_UserName(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).UserName = (string)Value;
        }
        private object get_25_DeviceInfoCard_UserEmail(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).UserEmail;
        }
        private void set_25_DeviceInfoCard_UserEmail(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).UserEmail = (string)Value;
        }
        private object get_26_DeviceInfoCard_DistanceCm(object instance)
        {
            return (double)((global::SolriRio.Controls.DeviceInfoCard)instance).DistanceCm;
        }
        private void set_26_DeviceInfoCard_DistanceCm(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).DistanceCm = (double)Value;
        }
        private object get_27_DeviceInfoCard_LockProximityCm(object instance)
        {
            return (int)((global::SolriRio.Controls.DeviceInfoCard)instance).LockProximityCm;
        }
        private void set_27_DeviceInfoCard_LockProximityCm(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).LockProximityCm = (int)Value;
        }
        private object get_28_DeviceInfoCard_IsBeyondLockProximity(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).IsBeyondLockProximity;
        }
        private object get_29_DeviceInfoCard_Battery(object instance)
        {
            return (global::SolriRio.Common.PubSubMessages.HwVault.HwVaultBatteryDto)((global::SolriRio.Controls.DeviceInfoCard)instance).Battery;
        }
        private void set_29_DeviceInfoCard_Battery(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).Battery = (global::SolriRio.Common.PubSubMessages.HwVault.HwVaultBatteryDto)Value;
        }
        private object get_30_DeviceInfoCard_BatteryTooltip(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).BatteryTooltip;
        }
        private void set_30_DeviceInfoCard_BatteryTooltip(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).BatteryTooltip = (string)Value;
        }
        private object get_31_DeviceInfoCard_IsConnected(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).IsConnected;
        }
        private void set_31_DeviceInfoCard_IsConnected(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).IsConnected = (bool)Value;
        }
        private object get_32_DeviceInfoCard_DisconnectCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.DeviceInfoCard)instance).DisconnectCommand;
        }
        private void set_32_DeviceInfoCard_DisconnectCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).DisconnectCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_33_DeviceInfoCard_WipeCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.DeviceInfoCard)instance).WipeCommand;
        }
        private void set_33_DeviceInfoCard_WipeCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).WipeCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_34_DeviceInfoCard_RemovePairCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.DeviceInfoCard)instance).RemovePairCommand;
        }
        private void set_34_DeviceInfoCard_RemovePairCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).RemovePairCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_35_DeviceInfoCard_IsInactive(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).IsInactive;
        }
        private void set_35_DeviceInfoCard_IsInactive(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).IsInactive = (bool)Value;
        }
        private object get_36_DeviceInfoCard_IsDongleMode(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).IsDongleMode;
        }
        private void set_36_DeviceInfoCard_IsDongleMode(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).IsDongleMode = (bool)Value;
        }
        private object get_37_DeviceInfoCard_ConnectionState(object instance)
        {
            return (global::SolriRio.Helpers.HwVaultConnectionIndicatorState)((global::SolriRio.Controls.DeviceInfoCard)instance).ConnectionState;
        }
        private void set_37_DeviceInfoCard_ConnectionState(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).ConnectionState = (global::SolriRio.Helpers.HwVaultConnectionIndicatorState)Value;
        }
        private object get_38_DeviceInfoCard_ConnectionTooltip(object instance)
        {
            return (string)((global::SolriRio.Controls.DeviceInfoCard)instance).ConnectionTooltip;
        }
        private void set_38_DeviceInfoCard_ConnectionTooltip(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).ConnectionTooltip = (string)Value;
        }
        private object get_39_DeviceInfoCard_ConnectCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.DeviceInfoCard)instance).ConnectCommand;
        }
        private void set_39_DeviceInfoCard_ConnectCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).ConnectCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_40_DeviceInfoCard_ShowConnect(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).ShowConnect;
        }
        private void set_40_DeviceInfoCard_ShowConnect(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).ShowConnect = (bool)Value;
        }
        private object get_41_DeviceInfoCard_HideMoreActions(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).HideMoreActions;
        }
        private void set_41_DeviceInfoCard_HideMoreActions(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).HideMoreActions = (bool)Value;
        }
        private object get_42_DeviceInfoCard_IsConnecting(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceInfoCard)instance).IsConnecting;
        }
        private void set_42_DeviceInfoCard_IsConnecting(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).IsConnecting = (bool)Value;
        }
        private object get_43_DeviceInfoCard_HeldFailure(object instance)
        {
            return (global::SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto)((global::SolriRio.Controls.DeviceInfoCard)instance).HeldFailure;
        }
        private void set_43_DeviceInfoCard_HeldFailure(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceInfoCard)instance).HeldFailure = (global::SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto)Value;
        }
        private object get_44_DeviceLockedCard_IsFullLocked(object instance)
        {
            return (bool)((global::SolriRio.Controls.DeviceLockedCard)instance).IsFullLocked;
        }
        private void set_44_DeviceLockedCard_IsFullLocked(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceLockedCard)instance).IsFullLocked = (bool)Value;
        }
        private object get_45_DeviceLockedCard_WipeCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.DeviceLockedCard)instance).WipeCommand;
        }
        private void set_45_DeviceLockedCard_WipeCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.DeviceLockedCard)instance).WipeCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_46_DongleNoticeCard_Glyph(object instance)
        {
            return (string)((global::SolriRio.Controls.DongleNoticeCard)instance).Glyph;
        }
        private void set_46_DongleNoticeCard_Glyph(object instance, object Value)
        {
            ((global::SolriRio.Controls.DongleNoticeCard)instance).Glyph = (string)Value;
        }
        private object get_47_DongleNoticeCard_ResourcePrefix(object instance)
        {
            return (string)((global::SolriRio.Controls.DongleNoticeCard)instance).ResourcePrefix;
        }
        private void set_47_DongleNoticeCard_ResourcePrefix(object instance, object Value)
        {
            ((global::SolriRio.Controls.DongleNoticeCard)instance).ResourcePrefix = (string)Value;
        }
        private object get_48_DongleNoticeCard_Message(object instance)
        {
            return (string)((global::SolriRio.Controls.DongleNoticeCard)instance).Message;
        }
        private void set_48_DongleNoticeCard_Message(object instance, object Value)
        {
            ((global::SolriRio.Controls.DongleNoticeCard)instance).Message = (string)Value;
        }
        private object get_49_DongleNoticeCard_Actions(object instance)
        {
            return (object)((global::SolriRio.Controls.DongleNoticeCard)instance).Actions;
        }
        private void set_49_DongleNoticeCard_Actions(object instance, object Value)
        {
            ((global::SolriRio.Controls.DongleNoticeCard)instance).Actions = (object)Value;
        }
        private object get_50_FirmwareUpdateCard_AvailableVersion(object instance)
        {
            return (string)((global::SolriRio.Controls.FirmwareUpdateCard)instance).AvailableVersion;
        }
        private void set_50_FirmwareUpdateCard_AvailableVersion(object instance, object Value)
        {
            ((global::SolriRio.Controls.FirmwareUpdateCard)instance).AvailableVersion = (string)Value;
        }
        private object get_51_FirmwareUpdateCard_UpdateCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.FirmwareUpdateCard)instance).UpdateCommand;
        }
        private void set_51_FirmwareUpdateCard_UpdateCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.FirmwareUpdateCard)instance).UpdateCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_52_KeystrokeCaptureControl_Keystroke(object instance)
        {
            return (string)((global::SolriRio.Controls.KeystrokeCaptureControl)instance).Keystroke;
        }
        private void set_52_KeystrokeCaptureControl_Keystroke(object instance, object Value)
        {
            ((global::SolriRio.Controls.KeystrokeCaptureControl)instance).Keystroke = (string)Value;
        }
        private object get_53_KeystrokeCaptureControl_ResumeCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.KeystrokeCaptureControl)instance).ResumeCommand;
        }
        private void set_53_KeystrokeCaptureControl_ResumeCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.KeystrokeCaptureControl)instance).ResumeCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_54_KeystrokeCaptureControl_SuspendCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::SolriRio.Controls.KeystrokeCaptureControl)instance).SuspendCommand;
        }
        private void set_54_KeystrokeCaptureControl_SuspendCommand(object instance, object Value)
        {
            ((global::SolriRio.Controls.KeystrokeCaptureControl)instance).SuspendCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_55_LanguageControl_ViewModel(object instance)
        {
            return (object)((global::SolriRio.Controls.LanguageControl)instance).ViewModel;
        }
        private object get_56_PasswordBasedAuthenticatorEnrollmentControl_ViewModel(object instance)
        {
            return (object)((global::SolriRio.Controls.PasswordBasedAuthenticatorEnrollmentControl)instance).ViewModel;
        }
        private object get_57_PasswordlessAuthenticatorEnrollmentControl_ViewModel(object instance)
        {
            return (object)((global::SolriRio.Controls.PasswordlessAuthenticatorEnrollmentControl)instance).ViewModel;
        }
        private object get_58_RangingDongleIndicator_FirmwareVersion(object instance)
        {
            return (string)((global::SolriRio.Controls.RangingDongleIndicator)instance).FirmwareVersion;
        }
        private void set_58_RangingDongleIndicator_FirmwareVersion(object instance, object Value)
        {
            ((global::SolriRio.Controls.RangingDongleIndicator)instance).FirmwareVersion = (string)Value;
        }
        private object get_59_RangingDongleIndicator_SerialNumber(object instance)
        {
            return (string)((global::SolriRio.Controls.RangingDongleIndicator)instance).SerialNumber;
        }
        private void set_59_RangingDongleIndicator_SerialNumber(object instance, object Value)
        {
            ((global::SolriRio.Controls.RangingDongleIndicator)instance).SerialNumber = (string)Value;
        }
        private object get_60_RangingDongleIndicator_IsMultiple(object instance)
        {
            return (bool)((global::SolriRio.Controls.RangingDongleIndicator)instance).IsMultiple;
        }
        private void set_60_RangingDongleIndicator_IsMultiple(object instance, object Value)
        {
            ((global::SolriRio.Controls.RangingDongleIndicator)instance).IsMultiple = (bool)Value;
        }
        private object get_61_RevealedPasswordBox_Password(object instance)
        {
            return (string)((global::SolriRio.Controls.RevealedPasswordBox)instance).Password;
        }
        private void set_61_RevealedPasswordBox_Password(object instance, object Value)
        {
            ((global::SolriRio.Controls.RevealedPasswordBox)instance).Password = (string)Value;
        }
        private object get_62_RevealedPasswordBox_PlaceholderText(object instance)
        {
            return (string)((global::SolriRio.Controls.RevealedPasswordBox)instance).PlaceholderText;
        }
        private void set_62_RevealedPasswordBox_PlaceholderText(object instance, object Value)
        {
            ((global::SolriRio.Controls.RevealedPasswordBox)instance).PlaceholderText = (string)Value;
        }
        private object get_63_ServerAddressEditControl_ViewModel(object instance)
        {
            return (object)((global::SolriRio.Controls.ServerAddressEditControl)instance).ViewModel;
        }
        private object get_64_ServiceRequiredMessageControl_ViewModel(object instance)
        {
            return (object)((global::SolriRio.Controls.ServiceRequiredMessageControl)instance).ViewModel;
        }
        private object get_65_InfoBar_Content(object instance)
        {
            return (object)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
        }
        private void set_65_InfoBar_Content(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = (object)Value;
        }
        private object get_66_InfoBar_IsClosable(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
        }
        private void set_66_InfoBar_IsClosable(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (bool)Value;
        }
        private object get_67_InfoBar_IsOpen(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
        }
        private void set_67_InfoBar_IsOpen(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (bool)Value;
        }
        private object get_68_InfoBar_ActionButton(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
        }
        private void set_68_InfoBar_ActionButton(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)Value;
        }
        private object get_69_InfoBar_CloseButtonCommand(object instance)
        {
            return (global::System.Windows.Input.ICommand)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
        }
        private void set_69_InfoBar_CloseButtonCommand(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_70_InfoBar_CloseButtonCommandParameter(object instance)
        {
            return (object)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
        }
        private void set_70_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (object)Value;
        }
        private object get_71_InfoBar_CloseButtonStyle(object instance)
        {
            return (global::Microsoft.UI.Xaml.Style)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
        }
        private void set_71_InfoBar_CloseButtonStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
        }
        private object get_72_InfoBar_ContentTemplate(object instance)
        {
            return (global::Microsoft.UI.Xaml.DataTemplate)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
        }
        private void set_72_InfoBar_ContentTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_73_InfoBar_IconSource(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.IconSource)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
        }
        private void set_73_InfoBar_IconSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_74_InfoBar_IsIconVisible(object instance)
        {
            return (bool)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
        }
        private void set_74_InfoBar_IsIconVisible(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (bool)Value;
        }
        private object get_75_InfoBar_Message(object instance)
        {
            return (string)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
        }
        private void set_75_InfoBar_Message(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (string)Value;
        }
        private object get_76_InfoBar_Severity(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
        }
        private void set_76_InfoBar_Severity(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)Value;
        }
        private object get_77_InfoBar_TemplateSettings(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
        }
        private object get_78_InfoBar_Title(object instance)
        {
            return (string)((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
        }
        private void set_78_InfoBar_Title(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (string)Value;
        }
        private object get_79_VaultIncompatibleCard_IsFirmwareOutdated(object instance)
        {
            return (bool)((global::SolriRio.Controls.VaultIncompatibleCard)instance).IsFirmwareOutdated;
        }
        private void set_79_VaultIncompatibleCard_IsFirmwareOutdated(object instance, object Value)
        {
            ((global::SolriRio.Controls.VaultIncompatibleCard)instance).IsFirmwareOutdated = (bool)Value;
        }
        private object get_80_RadialGradientBrush_GradientStops(object instance)
        {
            return (global::Microsoft.UI.Xaml.Media.GradientStopCollection)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientStops;
        }
        private object get_81_RadialGradientBrush_Center(object instance)
        {
            return (global::Windows.Foundation.Point)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center;
        }
        private void set_81_RadialGradientBrush_Center(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center = (global::Windows.Foundation.Point)Value;
        }
        private object get_82_RadialGradientBrush_GradientOrigin(object instance)
        {
            return (global::Windows.Foundation.Point)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin;
        }
        private void set_82_RadialGradientBrush_GradientOrigin(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin = (global::Windows.Foundation.Point)Value;
        }
        private object get_83_RadialGradientBrush_InterpolationSpace(object instance)
        {
            return (global::Microsoft.UI.Composition.CompositionColorSpace)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace;
        }
        private void set_83_RadialGradientBrush_InterpolationSpace(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace = (global::Microsoft.UI.Composition.CompositionColorSpace)Value;
        }
        private object get_84_RadialGradientBrush_MappingMode(object instance)
        {
            return (global::Microsoft.UI.Xaml.Media.BrushMappingMode)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode;
        }
        private void set_84_RadialGradientBrush_MappingMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode = (global::Microsoft.UI.Xaml.Media.BrushMappingMode)Value;
        }
        private object get_85_RadialGradientBrush_RadiusX(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX;
        }
        private void set_85_RadialGradientBrush_RadiusX(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX = (double)Value;
        }
        private object get_86_RadialGradientBrush_RadiusY(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY;
        }
        private void set_86_RadialGradientBrush_RadiusY(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY = (double)Value;
        }
    }
}

#pragma warning restore 1591
