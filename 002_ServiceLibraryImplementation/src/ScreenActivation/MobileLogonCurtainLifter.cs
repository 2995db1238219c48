/*
 * Before a mobile logon, checks whether the console session is locked and only then asks the
 * screen activator to raise the screen. A failure in either step is logged as a warning and
 * swallowed, so the logon path goes on.
 */
using SolriRio.Common.Utils.WorkstationHelper;
using Microsoft.Extensions.Logging;
using System;

namespace ServiceLibrary.Implementation.ScreenActivation
{
    internal sealed class MobileLogonCurtainLifter
    {
        private readonly IScreenActivator _screenActivator;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly ILogger<MobileLogonCurtainLifter> _logger;

        public MobileLogonCurtainLifter(
            IScreenActivator screenActivator,
            IWorkstationHelper workstationHelper,
            ILogger<MobileLogonCurtainLifter> logger)
        {
            _screenActivator = screenActivator ?? throw new ArgumentNullException(nameof(screenActivator));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void LiftIfLocked()
        {
            try
            {
                // When the session is not locked, the activator is not called and the desktop is
                // left as it is.
                if (_workstationHelper.IsConsoleSessionLocked())
                {
                    _screenActivator.ActivateScreen();
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller continues even when the lock check
                // or the activation throws.
                _logger.LogWarning(ex, "Could not lift the lock screen curtain before a mobile logon.");
            }
        }
    }
}
