/*
 * Carries one Kernel-Power event's id and its parsed reason to subscribers.
 */
namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    public sealed record KernelPowerEventArgs(int EventId, string Reason);
}
