namespace MelroZo.WebFilter.Contracts;

/// <summary>Kısa ek parametreler (--foo bar, host:port). Tam shell komutu değil.</summary>
public static class MiningExtraArgs
{
    public static bool TryClean(string? raw, out string clean, out string? error)
    {
        clean = "";
        error = null;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        var t = raw.Trim();
        if (t.Length > 180)
        {
            error = "Ek parametre 180 karakteri geçemez";
            return false;
        }
        foreach (var ch in t)
        {
            var ok = char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '_' or ':' or '/' or '=' or ',' or '+' or '*';
            if (!ok)
            {
                error = "Ek parametre yalnız harf, rakam ve madenci bayrağı olabilir";
                return false;
            }
        }
        clean = t;
        return true;
    }
}
