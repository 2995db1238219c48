using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Contracts.Services;
using SolriRio.Interop;

namespace Security.Tests.App;

/// <summary>
/// The desktop's graph from App's own registrations (no XAML), with the two pieces WinUI holds
/// replaced: work for the UI thread runs inline, and Windows toasts are refused.
/// </summary>
internal static class DesktopHost
{
    public static IHost Build(Action<IServiceCollection>? replace = null) => SolriRio.App.CreateHostBuilder()
        .ConfigureServices(services =>
        {
            services.AddSingleton<IUiDispatcher, InlineUiDispatcher>();
            services.AddSingleton<IToastCallRunner, RefusingToasts>();
            replace?.Invoke(services);
        })
        .Build();
}

/// <summary>
/// WinRT off Windows: the first activation makes WinRT's module, whose constructor fails here (no COM) and whose
/// finalizer then fails again on the finalizer thread, ending the test host. A module made without its constructor,
/// and never finalized, stands in for it, so a WinRT call here fails where it is made (as the code under test expects).
/// </summary>
internal static class WinRtOffWindows
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        var module = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!;
        object instance = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(module);
        GC.SuppressFinalize(instance);
        module.GetField("_instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, instance);
    }
}

internal sealed class InlineUiDispatcher : IUiDispatcher
{
    public void Run(Action action) => action();
}

/// <summary>
/// The Windows toast calls as Windows refusing them; the real calls are not made, as WinRT's
/// finalizer fails on this machine and ends the test run.
/// </summary>
internal sealed class RefusingToasts : IToastCallRunner
{
    public int Calls;

    public void Run(Action call) => Run<bool>(() => true);
    public T Run<T>(Func<T> call)
    {
        Calls++;
        throw new System.Runtime.InteropServices.COMException("Refused.");
    }
}
