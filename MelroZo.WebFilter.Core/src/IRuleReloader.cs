namespace MelroZo.WebFilter.Core;

/// <summary>
/// Kural/dosya değişiminden sonra kuralları yeniden yükler.
/// </summary>
public interface IRuleReloader
{
    /// <summary>
    /// Returns nothing, so a reload failure cannot be reported through a return value.
    /// </summary>
    void Reload();
}
