/*
 * Turns a probe Stage into the short Russian caption shown on screen, one fixed string per known
 * value. The method is an extension, so callers write stage.Text().
 */
namespace MiveNix.Core.Recon;

/// <summary>
/// The discard arm falls back to the enum member's name, so a Stage without a caption here still
/// displays something.
/// </summary>
public static class StageText
{
    /// <summary>
    /// Подпись стадии для экрана.
    /// </summary>
    public static string Text(this Stage stage) => stage switch
    {
        Stage.DnsFail => "имя не резолвится",
        Stage.DnsBogus => "DNS вернул заглушку",
        Stage.TcpTimeout => "TCP: тишина",
        Stage.TcpRefused => "TCP: отказ",
        Stage.TcpReset => "TCP: сброс",
        Stage.TcpUnreachable => "TCP: нет маршрута",
        Stage.TcpOk => "TCP: соединение есть",
        Stage.TlsTimeout => "TLS: тишина после приветствия",
        Stage.TlsReset => "TLS: сброс после приветствия",
        Stage.TlsAlert => "TLS: сервер ответил отказом",
        Stage.TlsOk => "TLS: открылся",
        Stage.UdpSilent => "UDP: нет ответа",
        Stage.UdpOk => "UDP: ответ пришёл",
        Stage.Stalled => "скачивание замерло",
        Stage.Downloaded => "скачалось",
        Stage.Uploaded => "отдалось",
        Stage.PingOk => "пинг: ответы есть",
        Stage.HttpSilent => "HTTP: тишина после запроса",
        Stage.HttpReset => "HTTP: сброс после запроса",
        Stage.HttpOk => "HTTP: ответ пришёл",
        Stage.NoIpv6 => "нет адреса IPv6",
        Stage.IcmpSilent => "ICMP: нет ответа",
        Stage.TraceDone => "маршрут снят",
        Stage.MtuFound => "MTU найден",
        _ => stage.ToString(),
    };
}
