namespace MelroZo.WebFilter.Core;

/// <summary>Servis durdurulurken eski trafik işleyicilerinin yeni snapshot'ı geri yazmasını engeller.</summary>
public static class ShutdownGuard
{
    private static int _shuttingDown;

    public static bool IsShuttingDown => Volatile.Read(ref _shuttingDown) != 0;

    public static void BeginShutdown()
    {
        // The flag only goes one way: nothing in this class ever resets it.
        Interlocked.Exchange(ref _shuttingDown, 1);
    }
}
