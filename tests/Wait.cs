namespace Security.Tests;

/// <summary>Polls a condition until it holds or the time is up.</summary>
internal static class Wait
{
    public static async Task<bool> Until(Func<bool> condition, int timeoutMs = 30_000)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited >= timeoutMs)
                return false;
            await Task.Delay(50);
        }
        return true;
    }
}
