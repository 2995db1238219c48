using System;

namespace ServiceLibrary.Implementation.Modules.CredentialProvider.Events
{
    /// <summary>The credential provider became the active tile on the logon screen.</summary>
    internal sealed class ProviderActivatedEventArgs : EventArgs
    {
        public string ClientId { get; init; } = string.Empty;
    }

    /// <summary>The user pressed the provider's command link.</summary>
    internal sealed class CommandLinkPressedEventArgs : EventArgs
    {
    }

    /// <summary>A PIN typed on the logon screen, as UTF-8; OldPin only when the current PIN was asked for.</summary>
    internal sealed class PinEventArgs : EventArgs
    {
        public string DeviceId { get; init; } = string.Empty;
        public byte[]? Pin { get; init; }
        public byte[]? OldPin { get; init; }
    }

    internal sealed class PasswordEventArgs : EventArgs
    {
        public string DeviceId { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
    }

    internal sealed class AccountSelectedEventArgs : EventArgs
    {
        public string AccountId { get; init; } = string.Empty;
    }

    /// <summary>An offline code typed into command link 2.</summary>
    internal sealed class OfflineAuthCodeReceivedEventArgs : EventArgs
    {
        public string ClientId { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
    }
}
