namespace CyriLin.Service;

/// <summary>
/// The total quota is PerServerSeconds times Sweeps, so 5 * 2 = 10 seconds.
/// </summary>
public static class ReserveChannel
{
    /// <summary>Ожидание одной попытки на сервер.</summary>
    public const int PerServerSeconds = 5;

    /// <summary>Проходы по списку серверов.</summary>
    public const int Sweeps = 2;

    /// <summary>Общая квота резервного канала.</summary>
    public const int ProbeSeconds = PerServerSeconds * Sweeps;
}
