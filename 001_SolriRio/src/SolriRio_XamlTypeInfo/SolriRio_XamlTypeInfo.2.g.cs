#pragma warning disable 1591

namespace SolriRio.SolriRio_XamlTypeInfo
{
    using global::Microsoft;
    using global::Microsoft.UI;
    using global::Microsoft.UI.Dispatching;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Automation;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Media.Media3D;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::Microsoft.UI.Text;
    using global::Microsoft.UI.Xaml.Media.Imaging;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::Windows.Foundation;
    using global::Windows.Storage;
    using global::Windows.UI.Text;
    using global::Windows.UI;
    using global::WinRT;

    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::SolriRio.SolriRio_XamlTypeInfo.XamlMember xamlMember = null;
            switch (longMemberName)
            {
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "UseCompactResources", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
                    xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
                    break;
                case "SolriRio.Controls.AuthenticationPromptCard.AuthenticateCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.AuthenticationPromptCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "AuthenticateCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_1_AuthenticationPromptCard_AuthenticateCommand;
                    xamlMember.Setter = set_1_AuthenticationPromptCard_AuthenticateCommand;
                    break;
                case "SolriRio.Controls.AuthenticationPromptCard.IsPinChangeRequired":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.AuthenticationPromptCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsPinChangeRequired", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_2_AuthenticationPromptCard_IsPinChangeRequired;
                    xamlMember.Setter = set_2_AuthenticationPromptCard_IsPinChangeRequired;
                    break;
                case "SolriRio.Controls.HwVaultFailureStatus.Failure":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.HwVaultFailureStatus");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Failure", "SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_3_HwVaultFailureStatus_Failure;
                    xamlMember.Setter = set_3_HwVaultFailureStatus_Failure;
                    break;
                case "SolriRio.Controls.HwVaultFailureStatus.KeyName":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.HwVaultFailureStatus");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "KeyName", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_4_HwVaultFailureStatus_KeyName;
                    xamlMember.Setter = set_4_HwVaultFailureStatus_KeyName;
                    break;
                case "SolriRio.Controls.HwVaultFailureStatus.SerialNumber":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.HwVaultFailureStatus");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SerialNumber", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_5_HwVaultFailureStatus_SerialNumber;
                    xamlMember.Setter = set_5_HwVaultFailureStatus_SerialNumber;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_ProgressRing_IsActive;
                    xamlMember.Setter = set_6_ProgressRing_IsActive;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_ProgressRing_IsIndeterminate;
                    xamlMember.Setter = set_7_ProgressRing_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_ProgressRing_Maximum;
                    xamlMember.Setter = set_8_ProgressRing_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_9_ProgressRing_Minimum;
                    xamlMember.Setter = set_9_ProgressRing_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    xamlMember.Getter = get_10_ProgressRing_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_11_ProgressRing_Value;
                    xamlMember.Setter = set_11_ProgressRing_Value;
                    break;
                case "SolriRio.Controls.ProximityRadar.DistanceCm":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DistanceCm", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_12_ProximityRadar_DistanceCm;
                    xamlMember.Setter = set_12_ProximityRadar_DistanceCm;
                    break;
                case "SolriRio.Controls.ProximityRadar.ZoneColor":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ZoneColor", "Microsoft.UI.Xaml.Media.SolidColorBrush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_13_ProximityRadar_ZoneColor;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.ProximityRadar.Arc2IsLit":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Arc2IsLit", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_14_ProximityRadar_Arc2IsLit;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.ProximityRadar.Arc3IsLit":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Arc3IsLit", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_15_ProximityRadar_Arc3IsLit;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.ProximityRadar.IsNear":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsNear", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_16_ProximityRadar_IsNear;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.ProximityRadar.IsMedium":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsMedium", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_17_ProximityRadar_IsMedium;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.ProximityRadar.IsFar":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ProximityRadar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsFar", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_18_ProximityRadar_IsFar;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.HwVaultConnectionDot.State":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.HwVaultConnectionDot");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "State", "SolriRio.Helpers.HwVaultConnectionIndicatorState");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_19_HwVaultConnectionDot_State;
                    xamlMember.Setter = set_19_HwVaultConnectionDot_State;
                    break;
                case "SolriRio.Controls.HwVaultConnectionDot.Tooltip":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.HwVaultConnectionDot");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Tooltip", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_20_HwVaultConnectionDot_Tooltip;
                    xamlMember.Setter = set_20_HwVaultConnectionDot_Tooltip;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.DeviceName":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DeviceName", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_21_DeviceInfoCard_DeviceName;
                    xamlMember.Setter = set_21_DeviceInfoCard_DeviceName;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.SerialNumber":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SerialNumber", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_22_DeviceInfoCard_SerialNumber;
                    xamlMember.Setter = set_22_DeviceInfoCard_SerialNumber;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.FirmwareVersion":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "FirmwareVersion", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_23_DeviceInfoCard_FirmwareVersion;
                    xamlMember.Setter = set_23_DeviceInfoCard_FirmwareVersion;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.UserName":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "UserName", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_24_DeviceInfoCard_UserName;
                    xamlMember.Setter = set_24_DeviceInfoCard_UserName;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.UserEmail":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "UserEmail", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_25_DeviceInfoCard_UserEmail;
                    xamlMember.Setter = set_25_DeviceInfoCard_UserEmail;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.DistanceCm":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DistanceCm", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_26_DeviceInfoCard_DistanceCm;
                    xamlMember.Setter = set_26_DeviceInfoCard_DistanceCm;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.LockProximityCm":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "LockProximityCm", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_27_DeviceInfoCard_LockProximityCm;
                    xamlMember.Setter = set_27_DeviceInfoCard_LockProximityCm;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.IsBeyondLockProximity":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsBeyondLockProximity", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_28_DeviceInfoCard_IsBeyondLockProximity;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.DeviceInfoCard.Battery":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Battery", "SolriRio.Common.PubSubMessages.HwVault.HwVaultBatteryDto");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_29_DeviceInfoCard_Battery;
                    xamlMember.Setter = set_29_DeviceInfoCard_Battery;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.BatteryTooltip":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "BatteryTooltip", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_30_DeviceInfoCard_BatteryTooltip;
                    xamlMember.Setter = set_30_DeviceInfoCard_BatteryTooltip;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.IsConnected":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsConnected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_31_DeviceInfoCard_IsConnected;
                    xamlMember.Setter = set_31_DeviceInfoCard_IsConnected;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.DisconnectCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DisconnectCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_32_DeviceInfoCard_DisconnectCommand;
                    xamlMember.Setter = set_32_DeviceInfoCard_DisconnectCommand;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.WipeCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "WipeCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_33_DeviceInfoCard_WipeCommand;
                    xamlMember.Setter = set_33_DeviceInfoCard_WipeCommand;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.RemovePairCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "RemovePairCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_34_DeviceInfoCard_RemovePairCommand;
                    xamlMember.Setter = set_34_DeviceInfoCard_RemovePairCommand;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.IsInactive":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsInactive", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_35_DeviceInfoCard_IsInactive;
                    xamlMember.Setter = set_35_DeviceInfoCard_IsInactive;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.IsDongleMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsDongleMode", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_36_DeviceInfoCard_IsDongleMode;
                    xamlMember.Setter = set_36_DeviceInfoCard_IsDongleMode;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.ConnectionState":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ConnectionState", "SolriRio.Helpers.HwVaultConnectionIndicatorState");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_37_DeviceInfoCard_ConnectionState;
                    xamlMember.Setter = set_37_DeviceInfoCard_ConnectionState;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.ConnectionTooltip":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ConnectionTooltip", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_38_DeviceInfoCard_ConnectionTooltip;
                    xamlMember.Setter = set_38_DeviceInfoCard_ConnectionTooltip;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.ConnectCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ConnectCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_39_DeviceInfoCard_ConnectCommand;
                    xamlMember.Setter = set_39_DeviceInfoCard_ConnectCommand;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.ShowConnect":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ShowConnect", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_40_DeviceInfoCard_ShowConnect;
                    xamlMember.Setter = set_40_DeviceInfoCard_ShowConnect;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.HideMoreActions":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HideMoreActions", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_41_DeviceInfoCard_HideMoreActions;
                    xamlMember.Setter = set_41_DeviceInfoCard_HideMoreActions;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.IsConnecting":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsConnecting", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_42_DeviceInfoCard_IsConnecting;
                    xamlMember.Setter = set_42_DeviceInfoCard_IsConnecting;
                    break;
                case "SolriRio.Controls.DeviceInfoCard.HeldFailure":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceInfoCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HeldFailure", "SolriRio.Common.PubSubMessages.HwVault.HwVaultHeldFailureDto");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_43_DeviceInfoCard_HeldFailure;
                    xamlMember.Setter = set_43_DeviceInfoCard_HeldFailure;
                    break;
                case "SolriRio.Controls.DeviceLockedCard.IsFullLocked":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceLockedCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsFullLocked", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_44_DeviceLockedCard_IsFullLocked;
                    xamlMember.Setter = set_44_DeviceLockedCard_IsFullLocked;
                    break;
                case "SolriRio.Controls.DeviceLockedCard.WipeCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DeviceLockedCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "WipeCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_45_DeviceLockedCard_WipeCommand;
                    xamlMember.Setter = set_45_DeviceLockedCard_WipeCommand;
                    break;
                case "SolriRio.Controls.DongleNoticeCard.Glyph":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DongleNoticeCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Glyph", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_46_DongleNoticeCard_Glyph;
                    xamlMember.Setter = set_46_DongleNoticeCard_Glyph;
                    break;
                case "SolriRio.Controls.DongleNoticeCard.ResourcePrefix":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DongleNoticeCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ResourcePrefix", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_47_DongleNoticeCard_ResourcePrefix;
                    xamlMember.Setter = set_47_DongleNoticeCard_ResourcePrefix;
                    break;
                case "SolriRio.Controls.DongleNoticeCard.Message":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DongleNoticeCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Message", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_48_DongleNoticeCard_Message;
                    xamlMember.Setter = set_48_DongleNoticeCard_Message;
                    break;
                case "SolriRio.Controls.DongleNoticeCard.Actions":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.DongleNoticeCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Actions", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_49_DongleNoticeCard_Actions;
                    xamlMember.Setter = set_49_DongleNoticeCard_Actions;
                    break;
                case "SolriRio.Controls.FirmwareUpdateCard.AvailableVersion":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.FirmwareUpdateCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "AvailableVersion", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_50_FirmwareUpdateCard_AvailableVersion;
                    xamlMember.Setter = set_50_FirmwareUpdateCard_AvailableVersion;
                    break;
                case "SolriRio.Controls.FirmwareUpdateCard.UpdateCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.FirmwareUpdateCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "UpdateCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_51_FirmwareUpdateCard_UpdateCommand;
                    xamlMember.Setter = set_51_FirmwareUpdateCard_UpdateCommand;
                    break;
                case "SolriRio.Controls.KeystrokeCaptureControl.Keystroke":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.KeystrokeCaptureControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Keystroke", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_52_KeystrokeCaptureControl_Keystroke;
                    xamlMember.Setter = set_52_KeystrokeCaptureControl_Keystroke;
                    break;
                case "SolriRio.Controls.KeystrokeCaptureControl.ResumeCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.KeystrokeCaptureControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ResumeCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_53_KeystrokeCaptureControl_ResumeCommand;
                    xamlMember.Setter = set_53_KeystrokeCaptureControl_ResumeCommand;
                    break;
                case "SolriRio.Controls.KeystrokeCaptureControl.SuspendCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.KeystrokeCaptureControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SuspendCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_54_KeystrokeCaptureControl_SuspendCommand;
                    xamlMember.Setter = set_54_KeystrokeCaptureControl_SuspendCommand;
                    break;
                case "SolriRio.Controls.LanguageControl.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.LanguageControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Controls.LanguageControlViewModel");
                    xamlMember.Getter = get_55_LanguageControl_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.PasswordBasedAuthenticatorEnrollmentControl.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.PasswordBasedAuthenticatorEnrollmentControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Controls.PasswordBasedAuthenticatorEnrollmentControlViewModel");
                    xamlMember.Getter = get_56_PasswordBasedAuthenticatorEnrollmentControl_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.PasswordlessAuthenticatorEnrollmentControl.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.PasswordlessAuthenticatorEnrollmentControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Controls.PasswordlessAuthenticatorEnrollmentControlViewModel");
                    xamlMember.Getter = get_57_PasswordlessAuthenticatorEnrollmentControl_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.RangingDongleIndicator.FirmwareVersion":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.RangingDongleIndicator");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "FirmwareVersion", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_58_RangingDongleIndicator_FirmwareVersion;
                    xamlMember.Setter = set_58_RangingDongleIndicator_FirmwareVersion;
                    break;
                case "SolriRio.Controls.RangingDongleIndicator.SerialNumber":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.RangingDongleIndicator");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SerialNumber", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_59_RangingDongleIndicator_SerialNumber;
                    xamlMember.Setter = set_59_RangingDongleIndicator_SerialNumber;
                    break;
                case "SolriRio.Controls.RangingDongleIndicator.IsMultiple":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.RangingDongleIndicator");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsMultiple", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_60_RangingDongleIndicator_IsMultiple;
                    xamlMember.Setter = set_60_RangingDongleIndicator_IsMultiple;
                    break;
                case "SolriRio.Controls.RevealedPasswordBox.Password":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.RevealedPasswordBox");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Password", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_61_RevealedPasswordBox_Password;
                    xamlMember.Setter = set_61_RevealedPasswordBox_Password;
                    break;
                case "SolriRio.Controls.RevealedPasswordBox.PlaceholderText":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.RevealedPasswordBox");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PlaceholderText", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_62_RevealedPasswordBox_PlaceholderText;
                    xamlMember.Setter = set_62_RevealedPasswordBox_PlaceholderText;
                    break;
                case "SolriRio.Controls.ServerAddressEditControl.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ServerAddressEditControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Controls.ServerAddressEditControlViewModel");
                    xamlMember.Getter = get_63_ServerAddressEditControl_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Controls.ServiceRequiredMessageControl.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.ServiceRequiredMessageControl");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Controls.ServiceRequiredMessageControlViewModel");
                    xamlMember.Getter = get_64_ServiceRequiredMessageControl_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_65_InfoBar_Content;
                    xamlMember.Setter = set_65_InfoBar_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsClosable", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_66_InfoBar_IsClosable;
                    xamlMember.Setter = set_66_InfoBar_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_67_InfoBar_IsOpen;
                    xamlMember.Setter = set_67_InfoBar_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_68_InfoBar_ActionButton;
                    xamlMember.Setter = set_68_InfoBar_ActionButton;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_69_InfoBar_CloseButtonCommand;
                    xamlMember.Setter = set_69_InfoBar_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_70_InfoBar_CloseButtonCommandParameter;
                    xamlMember.Setter = set_70_InfoBar_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_71_InfoBar_CloseButtonStyle;
                    xamlMember.Setter = set_71_InfoBar_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_72_InfoBar_ContentTemplate;
                    xamlMember.Setter = set_72_InfoBar_ContentTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_73_InfoBar_IconSource;
                    xamlMember.Setter = set_73_InfoBar_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsIconVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_74_InfoBar_IsIconVisible;
                    xamlMember.Setter = set_74_InfoBar_IsIconVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Message", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_75_InfoBar_Message;
                    xamlMember.Setter = set_75_InfoBar_Message;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_76_InfoBar_Severity;
                    xamlMember.Setter = set_76_InfoBar_Severity;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_77_InfoBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Title", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_78_InfoBar_Title;
                    xamlMember.Setter = set_78_InfoBar_Title;
                    break;
                case "SolriRio.Controls.VaultIncompatibleCard.IsFirmwareOutdated":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Controls.VaultIncompatibleCard");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsFirmwareOutdated", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_79_VaultIncompatibleCard_IsFirmwareOutdated;
                    xamlMember.Setter = set_79_VaultIncompatibleCard_IsFirmwareOutdated;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "GradientStops", "Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>");
                    xamlMember.Getter = get_80_RadialGradientBrush_GradientStops;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.Center":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Center", "Windows.Foundation.Point");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_81_RadialGradientBrush_Center;
                    xamlMember.Setter = set_81_RadialGradientBrush_Center;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientOrigin":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "GradientOrigin", "Windows.Foundation.Point");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_82_RadialGradientBrush_GradientOrigin;
                    xamlMember.Setter = set_82_RadialGradientBrush_GradientOrigin;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.InterpolationSpace":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "InterpolationSpace", "Microsoft.UI.Composition.CompositionColorSpace");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_83_RadialGradientBrush_InterpolationSpace;
                    xamlMember.Setter = set_83_RadialGradientBrush_InterpolationSpace;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.MappingMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MappingMode", "Microsoft.UI.Xaml.Media.BrushMappingMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_84_RadialGradientBrush_MappingMode;
                    xamlMember.Setter = set_84_RadialGradientBrush_MappingMode;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusX":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "RadiusX", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_85_RadialGradientBrush_RadiusX;
                    xamlMember.Setter = set_85_RadialGradientBrush_RadiusX;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusY":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "RadiusY", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_86_RadialGradientBrush_RadiusY;
                    xamlMember.Setter = set_86_RadialGradientBrush_RadiusY;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.SpreadMethod":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SpreadMethod", "Microsoft.UI.Xaml.Media.GradientSpreadMethod");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_87_RadialGradientBrush_SpreadMethod;
                    xamlMember.Setter = set_87_RadialGradientBrush_SpreadMethod;
                    break;
                case "Windows.UI.Color.A":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "A", "Byte");
                    xamlMember.Getter = get_88_Color_A;
                    xamlMember.Setter = set_88_Color_A;
                    break;
                case "Windows.UI.Color.R":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "R", "Byte");
                    xamlMember.Getter = get_89_Color_R;
                    xamlMember.Setter = set_89_Color_R;
                    break;
                case "Windows.UI.Color.G":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "G", "Byte");
                    xamlMember.Getter = get_90_Color_G;
                    xamlMember.Setter = set_90_Color_G;
                    break;
                case "Windows.UI.Color.B":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "B", "Byte");
                    xamlMember.Getter = get_91_Color_B;
                    xamlMember.Setter = set_91_Color_B;
                    break;
                case "CommunityToolkit.WinUI.Converters.BoolToObjectConverter.TrueValue":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("CommunityToolkit.WinUI.Converters.BoolToObjectConverter");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TrueValue", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_92_BoolToObjectConverter_TrueValue;
                    xamlMember.Setter = set_92_BoolToObjectConverter_TrueValue;
                    break;
                case "CommunityToolkit.WinUI.Converters.BoolToObjectConverter.FalseValue":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("CommunityToolkit.WinUI.Converters.BoolToObjectConverter");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "FalseValue", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_93_BoolToObjectConverter_FalseValue;
                    xamlMember.Setter = set_93_BoolToObjectConverter_FalseValue;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Left":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Left", "Double");
                    xamlMember.Getter = get_94_Thickness_Left;
                    xamlMember.Setter = set_94_Thickness_Left;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Top":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Top", "Double");
                    xamlMember.Getter = get_95_Thickness_Top;
                    xamlMember.Setter = set_95_Thickness_Top;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Right":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Right", "Double");
                    xamlMember.Getter = get_96_Thickness_Right;
                    xamlMember.Setter = set_96_Thickness_Right;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Bottom":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Bottom", "Double");
                    xamlMember.Getter = get_97_Thickness_Bottom;
                    xamlMember.Setter = set_97_Thickness_Bottom;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TopLeft", "Double");
                    xamlMember.Getter = get_98_CornerRadius_TopLeft;
                    xamlMember.Setter = set_98_CornerRadius_TopLeft;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TopRight", "Double");
                    xamlMember.Getter = get_99_CornerRadius_TopRight;
                    xamlMember.Setter = set_99_CornerRadius_TopRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "BottomRight", "Double");
                    xamlMember.Getter = get_100_CornerRadius_BottomRight;
                    xamlMember.Setter = set_100_CornerRadius_BottomRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "BottomLeft", "Double");
                    xamlMember.Getter = get_101_CornerRadius_BottomLeft;
                    xamlMember.Setter = set_101_CornerRadius_BottomLeft;
                    break;
                case "SolriRio.Views.Dialogs.AddDongleDeviceDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.AddDongleDeviceDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.AddDongleDeviceDialogViewModel");
                    xamlMember.Getter = get_102_AddDongleDeviceDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.Dialogs.HwVaultBindDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.HwVaultBindDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.HwVaultBindDialogViewModel");
                    xamlMember.Getter = get_103_HwVaultBindDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.Dialogs.HwVaultFirmwareUpdateDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.HwVaultFirmwareUpdateDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.HwVaultFirmwareUpdateDialogViewModel");
                    xamlMember.Getter = get_104_HwVaultFirmwareUpdateDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_105_ProgressBar_IsIndeterminate;
                    xamlMember.Setter = set_105_ProgressBar_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ShowError", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_106_ProgressBar_ShowError;
                    xamlMember.Setter = set_106_ProgressBar_ShowError;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ShowPaused", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_107_ProgressBar_ShowPaused;
                    xamlMember.Setter = set_107_ProgressBar_ShowPaused;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    xamlMember.Getter = get_108_ProgressBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.Dialogs.HwVaultPinDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.HwVaultPinDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.HwVaultPinDialogViewModel");
                    xamlMember.Getter = get_109_HwVaultPinDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.Dialogs.HwVaultWipeDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.HwVaultWipeDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.HwVaultWipeDialogViewModel");
                    xamlMember.Getter = get_110_HwVaultWipeDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.Dialogs.PasswordAccountDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.PasswordAccountDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.PasswordManager.PasswordAccountDialogViewModel");
                    xamlMember.Getter = get_111_PasswordAccountDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBar.Items":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Items", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.SelectorBarItem>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_112_SelectorBar_Items;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemContainer.Child":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Child", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_113_ItemContainer_Child;
                    xamlMember.Setter = set_113_ItemContainer_Child;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemContainer.IsSelected":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsSelected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_114_ItemContainer_IsSelected;
                    xamlMember.Setter = set_114_ItemContainer_IsSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBarItem.Icon":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_115_SelectorBarItem_Icon;
                    xamlMember.Setter = set_115_SelectorBarItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBarItem.Text":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Text", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_116_SelectorBarItem_Text;
                    xamlMember.Setter = set_116_SelectorBarItem_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.SelectorBar.SelectedItem":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.SelectorBar");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SelectedItem", "Microsoft.UI.Xaml.Controls.SelectorBarItem");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_117_SelectorBar_SelectedItem;
                    xamlMember.Setter = set_117_SelectorBar_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ItemTemplate", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_118_ItemsRepeater_ItemTemplate;
                    xamlMember.Setter = set_118_ItemsRepeater_ItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_119_ItemsRepeater_ItemsSource;
                    xamlMember.Setter = set_119_ItemsRepeater_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Background":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Background", "Microsoft.UI.Xaml.Media.Brush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_120_ItemsRepeater_Background;
                    xamlMember.Setter = set_120_ItemsRepeater_Background;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.HorizontalCacheLength":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HorizontalCacheLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_121_ItemsRepeater_HorizontalCacheLength;
                    xamlMember.Setter = set_121_ItemsRepeater_HorizontalCacheLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTransitionProvider":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ItemTransitionProvider", "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_122_ItemsRepeater_ItemTransitionProvider;
                    xamlMember.Setter = set_122_ItemsRepeater_ItemTransitionProvider;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSourceView":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ItemsSourceView", "Microsoft.UI.Xaml.Controls.ItemsSourceView");
                    xamlMember.Getter = get_123_ItemsRepeater_ItemsSourceView;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Layout":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Layout", "Microsoft.UI.Xaml.Controls.Layout");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_124_ItemsRepeater_Layout;
                    xamlMember.Setter = set_124_ItemsRepeater_Layout;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.VerticalCacheLength":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "VerticalCacheLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_125_ItemsRepeater_VerticalCacheLength;
                    xamlMember.Setter = set_125_ItemsRepeater_VerticalCacheLength;
                    break;
                case "SolriRio.Views.Dialogs.Password_basedAuthenticatorEnrollmentDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.Password_basedAuthenticatorEnrollmentDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.PasswordBasedAuthenticatorEnrollmentViewModel");
                    xamlMember.Getter = get_126_Password_basedAuthenticatorEnrollmentDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.Dialogs.PasswordlessAuthenticatorEnrollmentDialog.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.Dialogs.PasswordlessAuthenticatorEnrollmentDialog");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.Dialogs.PasswordlessAuthenticatorEnrollmentViewModel");
                    xamlMember.Getter = get_127_PasswordlessAuthenticatorEnrollmentDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.HwVaultPage.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.HwVaultPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.HwVaultViewModel");
                    xamlMember.Getter = get_128_HwVaultPage_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.MobileAuthenticatorPage.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.MobileAuthenticatorPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.MobileAuthenticatorViewModel");
                    xamlMember.Getter = get_129_MobileAuthenticatorPage_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.NotificationsPage.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.NotificationsPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.NotificationsViewModel");
                    xamlMember.Getter = get_130_NotificationsPage_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.SettingsPage.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.SettingsPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.SettingsViewModel");
                    xamlMember.Getter = get_131_SettingsPage_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ExpandedModeThresholdWidth":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ExpandedModeThresholdWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_132_NavigationView_ExpandedModeThresholdWidth;
                    xamlMember.Setter = set_132_NavigationView_ExpandedModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.Header":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_133_NavigationView_Header;
                    xamlMember.Setter = set_133_NavigationView_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackButtonVisible":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible", "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_134_NavigationView_IsBackButtonVisible;
                    xamlMember.Setter = set_134_NavigationView_IsBackButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackEnabled":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsBackEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_135_NavigationView_IsBackEnabled;
                    xamlMember.Setter = set_135_NavigationView_IsBackEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsSettingsVisible":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsSettingsVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_136_NavigationView_IsSettingsVisible;
                    xamlMember.Setter = set_136_NavigationView_IsSettingsVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectedItem":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_137_NavigationView_SelectedItem;
                    xamlMember.Setter = set_137_NavigationView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItems":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_138_NavigationView_MenuItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneFooter":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PaneFooter", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_139_NavigationView_PaneFooter;
                    xamlMember.Setter = set_139_NavigationView_PaneFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.HeaderTemplate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_140_NavigationView_HeaderTemplate;
                    xamlMember.Setter = set_140_NavigationView_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AlwaysShowHeader":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "AlwaysShowHeader", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_141_NavigationView_AlwaysShowHeader;
                    xamlMember.Setter = set_141_NavigationView_AlwaysShowHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AutoSuggestBox":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "AutoSuggestBox", "Microsoft.UI.Xaml.Controls.AutoSuggestBox");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_142_NavigationView_AutoSuggestBox;
                    xamlMember.Setter = set_142_NavigationView_AutoSuggestBox;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactModeThresholdWidth":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CompactModeThresholdWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_143_NavigationView_CompactModeThresholdWidth;
                    xamlMember.Setter = set_143_NavigationView_CompactModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactPaneLength":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_144_NavigationView_CompactPaneLength;
                    xamlMember.Setter = set_144_NavigationView_CompactPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ContentOverlay":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ContentOverlay", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_145_NavigationView_ContentOverlay;
                    xamlMember.Setter = set_145_NavigationView_ContentOverlay;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.DisplayMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_146_NavigationView_DisplayMode;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItems":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "FooterMenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_147_NavigationView_FooterMenuItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItemsSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "FooterMenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_148_NavigationView_FooterMenuItemsSource;
                    xamlMember.Setter = set_148_NavigationView_FooterMenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpen":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsPaneOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_149_NavigationView_IsPaneOpen;
                    xamlMember.Setter = set_149_NavigationView_IsPaneOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneToggleButtonVisible":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_150_NavigationView_IsPaneToggleButtonVisible;
                    xamlMember.Setter = set_150_NavigationView_IsPaneToggleButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneVisible":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsPaneVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_151_NavigationView_IsPaneVisible;
                    xamlMember.Setter = set_151_NavigationView_IsPaneVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsTitleBarAutoPaddingEnabled":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsTitleBarAutoPaddingEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_152_NavigationView_IsTitleBarAutoPaddingEnabled;
                    xamlMember.Setter = set_152_NavigationView_IsTitleBarAutoPaddingEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyle":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_153_NavigationView_MenuItemContainerStyle;
                    xamlMember.Setter = set_153_NavigationView_MenuItemContainerStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyleSelector":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_154_NavigationView_MenuItemContainerStyleSelector;
                    xamlMember.Setter = set_154_NavigationView_MenuItemContainerStyleSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_155_NavigationView_MenuItemTemplate;
                    xamlMember.Setter = set_155_NavigationView_MenuItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplateSelector":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_156_NavigationView_MenuItemTemplateSelector;
                    xamlMember.Setter = set_156_NavigationView_MenuItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemsSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_157_NavigationView_MenuItemsSource;
                    xamlMember.Setter = set_157_NavigationView_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OpenPaneLength":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "OpenPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_158_NavigationView_OpenPaneLength;
                    xamlMember.Setter = set_158_NavigationView_OpenPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OverflowLabelMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "OverflowLabelMode", "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_159_NavigationView_OverflowLabelMode;
                    xamlMember.Setter = set_159_NavigationView_OverflowLabelMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneCustomContent":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PaneCustomContent", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_160_NavigationView_PaneCustomContent;
                    xamlMember.Setter = set_160_NavigationView_PaneCustomContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PaneDisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_161_NavigationView_PaneDisplayMode;
                    xamlMember.Setter = set_161_NavigationView_PaneDisplayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneHeader":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PaneHeader", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_162_NavigationView_PaneHeader;
                    xamlMember.Setter = set_162_NavigationView_PaneHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneTitle":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PaneTitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_163_NavigationView_PaneTitle;
                    xamlMember.Setter = set_163_NavigationView_PaneTitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneToggleButtonStyle":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PaneToggleButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_164_NavigationView_PaneToggleButtonStyle;
                    xamlMember.Setter = set_164_NavigationView_PaneToggleButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectionFollowsFocus":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SelectionFollowsFocus", "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_165_NavigationView_SelectionFollowsFocus;
                    xamlMember.Setter = set_165_NavigationView_SelectionFollowsFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SettingsItem":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SettingsItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_166_NavigationView_SettingsItem;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ShoulderNavigationEnabled":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ShoulderNavigationEnabled", "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_167_NavigationView_ShoulderNavigationEnabled;
                    xamlMember.Setter = set_167_NavigationView_ShoulderNavigationEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.TemplateSettings":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_168_NavigationView_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.Xaml.Interactivity.Interaction.Behaviors":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.Xaml.Interactivity.Interaction");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Behaviors", "Microsoft.Xaml.Interactivity.BehaviorCollection");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.DependencyObject");
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_169_Interaction_Behaviors;
                    xamlMember.Setter = set_169_Interaction_Behaviors;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.Icon":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_170_NavigationViewItem_Icon;
                    xamlMember.Setter = set_170_NavigationViewItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.InfoBadge":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "InfoBadge", "Microsoft.UI.Xaml.Controls.InfoBadge");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_171_NavigationViewItem_InfoBadge;
                    xamlMember.Setter = set_171_NavigationViewItem_InfoBadge;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.CompactPaneLength":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_172_NavigationViewItem_CompactPaneLength;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.HasUnrealizedChildren":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_173_NavigationViewItem_HasUnrealizedChildren;
                    xamlMember.Setter = set_173_NavigationViewItem_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsChildSelected":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsChildSelected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_174_NavigationViewItem_IsChildSelected;
                    xamlMember.Setter = set_174_NavigationViewItem_IsChildSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsExpanded":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_175_NavigationViewItem_IsExpanded;
                    xamlMember.Setter = set_175_NavigationViewItem_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItems":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_176_NavigationViewItem_MenuItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItemsSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_177_NavigationViewItem_MenuItemsSource;
                    xamlMember.Setter = set_177_NavigationViewItem_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.SelectsOnInvoked":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SelectsOnInvoked", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_178_NavigationViewItem_SelectsOnInvoked;
                    xamlMember.Setter = set_178_NavigationViewItem_SelectsOnInvoked;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItemBase.IsSelected":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsSelected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_179_NavigationViewItemBase_IsSelected;
                    xamlMember.Setter = set_179_NavigationViewItemBase_IsSelected;
                    break;
                case "SolriRio.Helpers.NavigationHelper.NavigateTo":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Helpers.NavigationHelper");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "NavigateTo", "String");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_180_NavigationHelper_NavigateTo;
                    xamlMember.Setter = set_180_NavigationHelper_NavigateTo;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBadge.Value":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBadge");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Value", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_181_InfoBadge_Value;
                    xamlMember.Setter = set_181_InfoBadge_Value;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBadge.IconSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBadge");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_182_InfoBadge_IconSource;
                    xamlMember.Setter = set_182_InfoBadge_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBadge.TemplateSettings":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBadge");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_183_InfoBadge_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Behaviors.NavigationViewHeaderBehavior.DefaultHeader":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Behaviors.NavigationViewHeaderBehavior");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DefaultHeader", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_184_NavigationViewHeaderBehavior_DefaultHeader;
                    xamlMember.Setter = set_184_NavigationViewHeaderBehavior_DefaultHeader;
                    break;
                case "SolriRio.Behaviors.NavigationViewHeaderBehavior.DefaultHeaderTemplate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Behaviors.NavigationViewHeaderBehavior");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DefaultHeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.Getter = get_185_NavigationViewHeaderBehavior_DefaultHeaderTemplate;
                    xamlMember.Setter = set_185_NavigationViewHeaderBehavior_DefaultHeaderTemplate;
                    break;
                case "Microsoft.Xaml.Interactivity.Behavior`1<Microsoft.UI.Xaml.Controls.NavigationView>.AssociatedObject":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.Xaml.Interactivity.Behavior`1<Microsoft.UI.Xaml.Controls.NavigationView>");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "AssociatedObject", "Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember.Getter = get_186_Behavior_AssociatedObject;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Behaviors.NavigationViewHeaderBehavior.HeaderMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Behaviors.NavigationViewHeaderBehavior");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HeaderMode", "SolriRio.Behaviors.NavigationViewHeaderMode");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.Controls.Page");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_187_NavigationViewHeaderBehavior_HeaderMode;
                    xamlMember.Setter = set_187_NavigationViewHeaderBehavior_HeaderMode;
                    break;
                case "SolriRio.Behaviors.NavigationViewHeaderBehavior.HeaderContext":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Behaviors.NavigationViewHeaderBehavior");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HeaderContext", "Object");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.Controls.Page");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_188_NavigationViewHeaderBehavior_HeaderContext;
                    xamlMember.Setter = set_188_NavigationViewHeaderBehavior_HeaderContext;
                    break;
                case "SolriRio.Behaviors.NavigationViewHeaderBehavior.HeaderTemplate":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Behaviors.NavigationViewHeaderBehavior");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.Controls.Page");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_189_NavigationViewHeaderBehavior_HeaderTemplate;
                    xamlMember.Setter = set_189_NavigationViewHeaderBehavior_HeaderTemplate;
                    break;
                case "H.NotifyIcon.TaskbarIcon.DoubleClickCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DoubleClickCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_190_TaskbarIcon_DoubleClickCommand;
                    xamlMember.Setter = set_190_TaskbarIcon_DoubleClickCommand;
                    break;
                case "H.NotifyIcon.TaskbarIcon.LeftClickCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "LeftClickCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_191_TaskbarIcon_LeftClickCommand;
                    xamlMember.Setter = set_191_TaskbarIcon_LeftClickCommand;
                    break;
                case "H.NotifyIcon.TaskbarIcon.ToolTipText":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ToolTipText", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_192_TaskbarIcon_ToolTipText;
                    xamlMember.Setter = set_192_TaskbarIcon_ToolTipText;
                    break;
                case "H.NotifyIcon.TaskbarIcon.TrayIcon":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TrayIcon", "H.NotifyIcon.Core.TrayIcon");
                    xamlMember.Getter = get_193_TaskbarIcon_TrayIcon;
                    xamlMember.SetIsReadOnly();
                    break;
                case "H.NotifyIcon.TaskbarIcon.IsCreated":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsCreated", "Boolean");
                    xamlMember.Getter = get_194_TaskbarIcon_IsCreated;
                    xamlMember.SetIsReadOnly();
                    break;
                case "H.NotifyIcon.TaskbarIcon.IsDisposed":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsDisposed", "Boolean");
                    xamlMember.Getter = get_195_TaskbarIcon_IsDisposed;
                    xamlMember.SetIsReadOnly();
                    break;
                case "H.NotifyIcon.TaskbarIcon.SupportsCustomToolTips":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "SupportsCustomToolTips", "Boolean");
                    xamlMember.Getter = get_196_TaskbarIcon_SupportsCustomToolTips;
                    xamlMember.SetIsReadOnly();
                    break;
                case "H.NotifyIcon.TaskbarIcon.NoLeftClickDelay":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "NoLeftClickDelay", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_197_TaskbarIcon_NoLeftClickDelay;
                    xamlMember.Setter = set_197_TaskbarIcon_NoLeftClickDelay;
                    break;
                case "H.NotifyIcon.TaskbarIcon.DoubleClickCommandParameter":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "DoubleClickCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_198_TaskbarIcon_DoubleClickCommandParameter;
                    xamlMember.Setter = set_198_TaskbarIcon_DoubleClickCommandParameter;
                    break;
                case "H.NotifyIcon.TaskbarIcon.LeftClickCommandParameter":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "LeftClickCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_199_TaskbarIcon_LeftClickCommandParameter;
                    xamlMember.Setter = set_199_TaskbarIcon_LeftClickCommandParameter;
                    break;
                case "H.NotifyIcon.TaskbarIcon.RightClickCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "RightClickCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_200_TaskbarIcon_RightClickCommand;
                    xamlMember.Setter = set_200_TaskbarIcon_RightClickCommand;
                    break;
                case "H.NotifyIcon.TaskbarIcon.RightClickCommandParameter":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "RightClickCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_201_TaskbarIcon_RightClickCommandParameter;
                    xamlMember.Setter = set_201_TaskbarIcon_RightClickCommandParameter;
                    break;
                case "H.NotifyIcon.TaskbarIcon.MiddleClickCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MiddleClickCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_202_TaskbarIcon_MiddleClickCommand;
                    xamlMember.Setter = set_202_TaskbarIcon_MiddleClickCommand;
                    break;
                case "H.NotifyIcon.TaskbarIcon.MiddleClickCommandParameter":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MiddleClickCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_203_TaskbarIcon_MiddleClickCommandParameter;
                    xamlMember.Setter = set_203_TaskbarIcon_MiddleClickCommandParameter;
                    break;
                case "H.NotifyIcon.TaskbarIcon.MenuActivation":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "MenuActivation", "H.NotifyIcon.Core.PopupActivationMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_204_TaskbarIcon_MenuActivation;
                    xamlMember.Setter = set_204_TaskbarIcon_MenuActivation;
                    break;
                case "H.NotifyIcon.TaskbarIcon.ContextMenuMode":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ContextMenuMode", "H.NotifyIcon.ContextMenuMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_205_TaskbarIcon_ContextMenuMode;
                    xamlMember.Setter = set_205_TaskbarIcon_ContextMenuMode;
                    break;
                case "H.NotifyIcon.TaskbarIcon.IconSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Media.ImageSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_206_TaskbarIcon_IconSource;
                    xamlMember.Setter = set_206_TaskbarIcon_IconSource;
                    break;
                case "H.NotifyIcon.TaskbarIcon.PopupActivation":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PopupActivation", "H.NotifyIcon.Core.PopupActivationMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_207_TaskbarIcon_PopupActivation;
                    xamlMember.Setter = set_207_TaskbarIcon_PopupActivation;
                    break;
                case "H.NotifyIcon.TaskbarIcon.TrayPopup":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TrayPopup", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_208_TaskbarIcon_TrayPopup;
                    xamlMember.Setter = set_208_TaskbarIcon_TrayPopup;
                    break;
                case "H.NotifyIcon.TaskbarIcon.TrayPopupResolved":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TrayPopupResolved", "Microsoft.UI.Xaml.Controls.Primitives.Popup");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_209_TaskbarIcon_TrayPopupResolved;
                    xamlMember.SetIsReadOnly();
                    break;
                case "H.NotifyIcon.TaskbarIcon.PopupPlacement":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PopupPlacement", "Microsoft.UI.Xaml.Controls.Primitives.PlacementMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_210_TaskbarIcon_PopupPlacement;
                    xamlMember.Setter = set_210_TaskbarIcon_PopupPlacement;
                    break;
                case "H.NotifyIcon.TaskbarIcon.PopupOffset":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "PopupOffset", "Microsoft.UI.Xaml.Thickness");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_211_TaskbarIcon_PopupOffset;
                    xamlMember.Setter = set_211_TaskbarIcon_PopupOffset;
                    break;
                case "H.NotifyIcon.TaskbarIcon.Id":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Id", "Guid");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_212_TaskbarIcon_Id;
                    xamlMember.Setter = set_212_TaskbarIcon_Id;
                    break;
                case "H.NotifyIcon.TaskbarIcon.CustomName":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CustomName", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_213_TaskbarIcon_CustomName;
                    xamlMember.Setter = set_213_TaskbarIcon_CustomName;
                    break;
                case "H.NotifyIcon.TaskbarIcon.Icon":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Icon", "System.Drawing.Icon");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_214_TaskbarIcon_Icon;
                    xamlMember.Setter = set_214_TaskbarIcon_Icon;
                    break;
                case "H.NotifyIcon.TaskbarIcon.TrayToolTip":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TrayToolTip", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_215_TaskbarIcon_TrayToolTip;
                    xamlMember.Setter = set_215_TaskbarIcon_TrayToolTip;
                    break;
                case "H.NotifyIcon.TaskbarIcon.TrayToolTipResolved":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "TrayToolTipResolved", "Microsoft.UI.Xaml.Controls.ToolTip");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_216_TaskbarIcon_TrayToolTipResolved;
                    xamlMember.SetIsReadOnly();
                    break;
                case "H.NotifyIcon.TaskbarIcon.ParentTaskbarIcon":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("H.NotifyIcon.TaskbarIcon");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ParentTaskbarIcon", "H.NotifyIcon.TaskbarIcon");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.DependencyObject");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_217_TaskbarIcon_ParentTaskbarIcon;
                    xamlMember.Setter = set_217_TaskbarIcon_ParentTaskbarIcon;
                    break;
                case "SolriRio.Views.ShellPage.ViewModel":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.ShellPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ViewModel", "SolriRio.ViewModels.ShellViewModel");
                    xamlMember.Getter = get_218_ShellPage_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.ShellPage.ExitCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.ShellPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ExitCommand", "CommunityToolkit.Mvvm.Input.IRelayCommand");
                    xamlMember.Getter = get_219_ShellPage_ExitCommand;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Views.ShellPage.ShowMainWindowCommand":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Views.ShellPage");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "ShowMainWindowCommand", "CommunityToolkit.Mvvm.Input.IRelayCommand");
                    xamlMember.Getter = get_220_ShellPage_ShowMainWindowCommand;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Windows.AccountPickerWindow.CompletionSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Windows.AccountPickerWindow");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CompletionSource", "System.Threading.Tasks.TaskCompletionSource`1<SolriRio.Common.PasswordManager.Storage.AccountRecord>");
                    xamlMember.Getter = get_221_AccountPickerWindow_CompletionSource;
                    xamlMember.SetIsReadOnly();
                    break;
                case "SolriRio.Windows.PasswordInputOverlayWindow.CompletionSource":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("SolriRio.Windows.PasswordInputOverlayWindow");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "CompletionSource", "System.Threading.Tasks.TaskCompletionSource`1<Byte[]>");
                    xamlMember.Getter = get_222_PasswordInputOverlayWindow_CompletionSource;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_223_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_224_TreeViewNode_Content;
                    xamlMember.Setter = set_224_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_225_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_226_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_227_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_227_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_228_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_228_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    _ = (global::SolriRio.SolriRio_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::SolriRio.SolriRio_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_229_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                    break;
            }
            return xamlMember;
        }
    }
}

#pragma warning restore 1591
