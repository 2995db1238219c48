/*
 * Decides once, on the first toast call, whether toast calls run impersonating a lowered copy of
 * the process token, then sends each call either straight through or through that copy.
 * CreateLoweredCopy reads the token state, asks IntegrityLevelPolicy for a level and asks
 * IProcessTokenIntegrity for the copy; any failure or refusal logs and falls back to the process
 * token.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System;

namespace SolriRio.Interop
{
    /// <summary>
    /// Runs toast calls under a copy of the process token lowered, when the process has uiAccess, to the
    /// uiAccess integrity level. The copy is created once, on first use, and reused for later calls.
    /// </summary>
    public interface IToastCallRunner
    {
        void Run(Action call);
        T Run<T>(Func<T> call);
    }

    internal sealed class ToastCallRunner : IToastCallRunner
    {
        private readonly IProcessTokenIntegrity _token;
        private readonly ILogger<ToastCallRunner> _logger;
        /// <summary>
        /// Lazy caches a null result too, so a failed read or copy is not retried on later calls.
        /// </summary>
        private readonly Lazy<SafeAccessTokenHandle?> _loweredCopy;

        public ToastCallRunner(IProcessTokenIntegrity token, ILogger<ToastCallRunner> logger)
        {
            _token = token ?? throw new ArgumentNullException(nameof(token));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _loweredCopy = new Lazy<SafeAccessTokenHandle?>(CreateLoweredCopy);
        }

        /// <summary>
        /// Wraps the action in a Func so both overloads share one path; the true result is
        /// discarded.
        /// </summary>
        public void Run(Action call) => Run<bool>(() => { call(); return true; });

        public T Run<T>(Func<T> call)
        {
            // Lazy's default thread-safety mode runs CreateLoweredCopy once, even when several
            // threads make the first call together.
            var copy = _loweredCopy.Value;
            if (copy == null)
                return call();

            return _token.RunImpersonated(copy, call);
        }

        private SafeAccessTokenHandle? CreateLoweredCopy()
        {
            var state = _token.TryReadState();
            if (state is null)
            {
                _logger.LogWarning("Toast calls run with the process token: the token could not be read.");
                return null;
            }

            uint? level = IntegrityLevelPolicy.LoweredLevelFor(state.Value);
            if (level is null)
            {
                _logger.LogInformation("Toast calls run with the process token.");
                return null;
            }

            // A null copy here still leaves toast calls working, only under the unlowered process
            // token.
            var copy = _token.TryCreateLoweredCopy(level.Value);
            if (copy is null)
            {
                _logger.LogWarning("Toast calls run with the process token: a copy lowered to integrity level 0x{IntegrityLevel:X4} could not be created.", level.Value);
                return null;
            }

            _logger.LogInformation("Toast calls run under a copy of the process token lowered to integrity level 0x{IntegrityLevel:X4}.", level.Value);
            return copy;
        }
    }
}
