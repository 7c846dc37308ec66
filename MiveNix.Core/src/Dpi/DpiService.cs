namespace MiveNix.Core.Dpi;

/// <summary>Сервис из модуля: его домены, отношение к QUIC и контрольные проверки.</summary>
public sealed class DpiService
{
    public string Id { get; set; } = "";
    public List<string> Domains { get; set; } = [];
    /// <summary>Сервис сначала пробуется напрямую по QUIC (UDP 443).</summary>
    public bool PreferQuic { get; set; }
    /// <summary>Если QUIC напрямую не прошёл, он блокируется: приложение откатится на TCP с дроблением.</summary>
    public bool BlockQuic { get; set; }
    public List<DpiCheck> Checks { get; set; } = [];
    /// <summary>Наименьшая скорость скачивания, при которой проверка проходит, Мбит/с; 0 — не мерить.</summary>
    public double MinMbps { get; set; }
}

/// <summary>Одна проверка: HTTPS-запрос к Host+Path (первые Bytes байт тела) или QUIC на UDP 443.</summary>
public sealed class DpiCheck
{
    public string Host { get; set; } = "";
    /// <summary>«quic» или пусто — TLS на TCP 443.</summary>
    public string Kind { get; set; } = "";
    public string Path { get; set; } = "/";
    /// <summary>Сколько байт тела скачать; 0 — хватит заголовков ответа.</summary>
    public int Bytes { get; set; }
    public bool IsQuic => Kind == "quic";
}
