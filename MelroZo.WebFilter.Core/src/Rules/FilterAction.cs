namespace MelroZo.WebFilter.Core.Rules;

/// <summary>Filtre kuralının ne yaptığı (izin / tam engel / bant daraltma).</summary>
public enum FilterAction
{
    /// <summary>Engel uygulanmaz.</summary>
    Allow = 0,

    /// <summary>Hedef tamamen engellenir.</summary>
    Block = 1,

    /// <summary>Hedef için ağ akışı sınırlanır.</summary>
    Limit = 2,
}
