namespace MelroZo.WebFilter.Core.Rules;

/// <summary>
/// Geçerli kural kümesini tutar. Paket ve yeniden yükleme iş parçacıkları okur;
/// <see cref="Replace"/> tüm kümeyi tek referans değişimiyle (atomik) yeniler.
/// </summary>
public sealed class RuleEngine
{
    private RuleSnapshot _snapshot = new();

    public RuleSnapshot Snapshot => Volatile.Read(ref _snapshot);

    public void Replace(RuleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Volatile.Write(ref _snapshot, snapshot);
    }
}
