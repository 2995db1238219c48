/*
 * Holds a snapshot of TPM status, either all-false with an empty version or fully given through
 * the second constructor.
 */
using System;

namespace SolriRio.Common.Utils.WorkstationHelper
{
    public class TpmState
    {
        public bool IsInstalled { get; set; }
        public Version SpecVersion { get; set; }
        /// <summary>
        /// Private setters leave these three flags fixed after construction; IsInstalled and
        /// SpecVersion stay writable.
        /// </summary>
        public bool IsActivated { get; private set; }
        public bool IsEnabled { get; private set; }
        public bool IsOwned { get; private set; }

        public TpmState()
        {
            IsInstalled = false;
            // new Version() is 0.0, so the field is not null.
            SpecVersion = new Version();
            IsActivated = false;
            IsEnabled = false;
            IsOwned = false;
        }

        public TpmState(bool isInstalled, Version specVersion, bool isActivated, bool isEnabled, bool isOwned)
        {
            IsInstalled = isInstalled;
            SpecVersion = specVersion;
            IsActivated = isActivated;
            IsEnabled = isEnabled;
            IsOwned = isOwned;
        }
    }
}
