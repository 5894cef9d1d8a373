namespace Fenrania.Remote;

/// <summary>
/// <para>
/// Phase de la liaison Soft ↔ EngineAdapter, du point de vue de l'adapter.
/// </para>
/// <para>
/// Réducteur pur : la boucle gère les sockets / <c>Task.Delay</c>, cette machine
/// décide seule où elle en est.
/// </para>
/// </summary>
public enum SyncPhase
{
    /// <summary>Pas de Soft — l'EngineAdapter tourne en autonome total.</summary>
    Offline,

    /// <summary>Connexion en cours vers le Soft.</summary>
    Connecting,

    /// <summary>Soft reconnu — liaison active.</summary>
    Synced,

    /// <summary>Soft perdu en cours de route — en attente d'une nouvelle tentative.</summary>
    Reconnecting,
}

/// <summary>Événement qui peut mouvoir la phase de liaison.</summary>
public enum SyncTrigger
{
    /// <summary>Première tentative de connexion.</summary>
    Connect,

    /// <summary><c>Registered</c> reçu : l'adapter occupe le lien.</summary>
    Registered,

    /// <summary>Soft injoignable — le lien courant tombe.</summary>
    Dropped,

    /// <summary>Nouvelle tentative de récupération du lien.</summary>
    Reconnect,

    /// <summary>Tentatives épuisées — l'adapter reprend son travail en autonome total.</summary>
    GiveUp,
}

/// <summary>
/// Pure function of phase and trigger: no I/O, so the caller keeps the returned phase and owns all
/// timing.
/// </summary>
public static class SyncState
{
    /// <summary>Phase initiale : l'EngineAdapter tourne en autonome total.</summary>
    public const SyncPhase Initial = SyncPhase.Offline;

    /// <summary>
    /// Réducteur pur des transitions Soft ↔ EngineAdapter ; toute combinaison non prévue
    /// laisse la phase inchangée.
    /// </summary>
    public static SyncPhase Reduce(SyncPhase current, SyncTrigger trigger) => (current, trigger) switch
    {
        (SyncPhase.Offline, SyncTrigger.Connect) => SyncPhase.Connecting,

        (SyncPhase.Connecting, SyncTrigger.Registered) => SyncPhase.Synced,
        // A failed attempt waits for the next Reconnect; only GiveUp ends the retries.
        (SyncPhase.Connecting, SyncTrigger.Dropped) => SyncPhase.Reconnecting,
        (SyncPhase.Connecting, SyncTrigger.GiveUp) => SyncPhase.Offline,

        (SyncPhase.Synced, SyncTrigger.Dropped) => SyncPhase.Reconnecting,

        (SyncPhase.Reconnecting, SyncTrigger.Reconnect) => SyncPhase.Connecting,
        (SyncPhase.Reconnecting, SyncTrigger.Registered) => SyncPhase.Synced,
        (SyncPhase.Reconnecting, SyncTrigger.GiveUp) => SyncPhase.Offline,

        _ => current,
    };
}
