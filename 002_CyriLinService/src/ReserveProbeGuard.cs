namespace CyriLin.Service;

/// <summary>
/// Runs the reserve probe only behind its own temporary route, and never leaves that route
/// behind unnoticed.
/// </summary>
public static class ReserveProbeGuard
{
    public static async Task<bool> RunAsync(
        Func<Task<bool>> addRoute,
        Func<Task<bool>> probe,
        Func<Task<bool>> deleteRoute)
    {
        if (!await addRoute().ConfigureAwait(false)) return false;
        bool carries;
        try
        {
            carries = await probe().ConfigureAwait(false);
        }
        finally
        {
            if (!await deleteRoute().ConfigureAwait(false))
                throw new InvalidOperationException("Не удалось убрать маршрут проверки резерва");
        }
        return carries;
    }
}
