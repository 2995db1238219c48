/*
 * Serves two pub/sub requests from the desktop, each answered by publishing a reply. The first
 * returns the presence-hold setting and its idle-reset seconds from the proximity settings. The
 * second answers whether the connection should be held now, which is yes only when Refusal finds
 * no reason against it. Both handlers are subscribed in the constructor through the safe-handler
 * wrapper, so the responder answers from construction onward.
 */
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Management;

namespace ServiceLibrary.Implementation.Modules.HwVault.PresenceHold
{
    /// <summary>
    /// Answers the desktop's presence-hold questions: the hold setting with its idle-reset timeout, and
    /// whether the connection should be held now - not when a <see cref="PresenceHoldRefusal"/> applies.
    /// </summary>
    internal sealed class PresenceHoldResponder
    {
        private readonly ISettingsManager<ProximitySettings> _settings;
        private readonly IHwVaultManager _hwVaultManager;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<PresenceHoldResponder> _logger;

        public PresenceHoldResponder(ISettingsManager<ProximitySettings> settings, IHwVaultManager hwVaultManager,
            IWorkstationHelper workstationHelper, IMetaPubSub metaPubSub, ILogger<PresenceHoldResponder> logger)
        {
            _settings = settings;
            _hwVaultManager = hwVaultManager;
            _workstationHelper = workstationHelper;
            _metaPubSub = metaPubSub;
            _logger = logger;
            _metaPubSub.Subscribe<GetPresenceHoldSettingsMessage>(MetaPubSubUtils.GetSafeHandler<GetPresenceHoldSettingsMessage>(OnGetSettings, _logger));
            _metaPubSub.Subscribe<ShouldHoldPresenceMessage>(MetaPubSubUtils.GetSafeHandler<ShouldHoldPresenceMessage>(OnShouldHold, _logger));
        }

        private Task OnGetSettings(GetPresenceHoldSettingsMessage message)
        {
            // Settings are read on every request, so a changed setting is reported without
            // rebuilding the responder.
            var hold = _settings.Settings.PresenceHold;
            return _metaPubSub.Publish(new GetPresenceHoldSettingsReply { Enabled = hold.Enabled, IdleResetAfterSeconds = hold.IdleResetAfterSeconds });
        }

        private Task OnShouldHold(ShouldHoldPresenceMessage message)
        {
            PresenceHoldRefusal? refusal = Refusal();
            if (refusal is not null)
                _logger.LogDebug("Presence hold refused: {Refusal}", refusal);
            // The reply carries only the yes/no answer; the refusal reason goes only to the debug
            // log.
            return _metaPubSub.Publish(new ShouldHoldPresenceReply { Hold = refusal is null });
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one is returned. For example, with
        /// hold disabled and the session locked, the result is HoldDisabled. Settings are read once
        /// into a local that serves both setting checks.
        /// </summary>
        private PresenceHoldRefusal? Refusal()
        {
            var settings = _settings.Settings;
            if (!settings.PresenceHold.Enabled)
                return PresenceHoldRefusal.HoldDisabled;
            if (!settings.Proximity.EnabledLockByProximity)
                return PresenceHoldRefusal.ProximityLockDisabled;
            // Zero connected vaults refuses the hold; any connected vault, whichever it is,
            // satisfies this check.
            if (_hwVaultManager.ConnectedVaultIds.Count == 0)
                return PresenceHoldRefusal.NoTrackedVault;
            if (_workstationHelper.IsConsoleSessionLocked())
                return PresenceHoldRefusal.SessionLocked;
            return null;
        }
    }
}
