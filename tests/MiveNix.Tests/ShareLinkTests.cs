using MiveNix.Core.Links;
using MiveNix.Core.Model;
using Xunit;

namespace MiveNix.Tests;

public class ShareLinkTests
{
    [Fact]
    public void VlessWithReality()
    {
        var e = Assert.IsType<Entry.Vless>(ShareLinkParser.Parse(
            "vless://11c98341-5dce-4352-ae53-d7e592bba624@vpn.example:443?type=tcp&security=reality&pbk=PUBKEY&sid=ab12&sni=ya.ru&flow=xtls-rprx-vision#%D0%A1%D0%B5%D1%80%D0%B2%D0%B5%D1%80%20🇩🇪"));
        Assert.Equal(("vpn.example", 443, "Сервер 🇩🇪", "xtls-rprx-vision"), (e.Server, e.Port, e.Name, e.Flow));
        Assert.Equal("ya.ru", e.Tls!.ServerName);
        Assert.Equal("chrome", e.Tls.Fingerprint);
        Assert.Equal(new RealitySettings("PUBKEY", "ab12"), e.Tls.Reality);
        // reality без pbk соединиться не может — ссылка отброшена
        Assert.Null(ShareLinkParser.Parse("vless://11c98341-5dce-4352-ae53-d7e592bba624@vpn.example:443?security=reality&sni=ya.ru"));
    }

    [Fact]
    public void TrojanOverWebSocketTakesSniFromHostAndEarlyDataFromPath()
    {
        var e = Assert.IsType<Entry.Trojan>(ShareLinkParser.Parse(
            "trojan://secret@1.2.3.4:8443?type=ws&host=cdn.example&path=%2Fws%3Fed%3D2048#T"));
        Assert.Equal("secret", e.Password);
        Assert.Equal(new Transport.WebSocket("/ws", "cdn.example", 2048, "Sec-WebSocket-Protocol"), e.Transport);
        Assert.Equal("cdn.example", e.Tls!.ServerName);
    }

    [Fact]
    public void ShadowsocksSip002AndLegacy()
    {
        var sip = Assert.IsType<Entry.Shadowsocks>(ShareLinkParser.Parse(
            "ss://" + B64("chacha20-ietf-poly1305:p@ss:word") + "@ss.example:8388#SS"));
        Assert.Equal(("chacha20-ietf-poly1305", "p@ss:word", "ss.example", 8388), (sip.Method, sip.Password, sip.Server, sip.Port));

        var legacy = Assert.IsType<Entry.Shadowsocks>(ShareLinkParser.Parse("ss://" + B64("aes-256-gcm:pw@old.example:9000") + "#Old"));
        Assert.Equal(("aes-256-gcm", "pw", "old.example", 9000, "Old"), (legacy.Method, legacy.Password, legacy.Server, legacy.Port, legacy.Name));
    }

    [Fact]
    public void Hysteria2()
    {
        var e = Assert.IsType<Entry.Hysteria2>(ShareLinkParser.Parse(
            "hy2://pw@h.example:443?sni=s.example&obfs=salamander&obfs-password=ob&mport=20000-30000&up=100%20mbps&insecure=1"));
        Assert.Equal(("pw", "ob", "20000:30000", 100), (e.Password, e.ObfsPassword, e.PortRange, e.UpMbps));
        Assert.Equal("s.example", e.Tls!.ServerName);
        Assert.True(e.Tls.Insecure);
    }

    [Fact]
    public void TuicPasswordMayHoldColonsAndAlpnDefaultsToH3()
    {
        var e = Assert.IsType<Entry.Tuic>(ShareLinkParser.Parse("tuic://uuid-1:pa:ss@t.example:443?sni=t.example#Tuic"));
        Assert.Equal(("uuid-1", "pa:ss", "bbr", "native"), (e.Uuid, e.Password, e.CongestionControl, e.UdpRelayMode));
        Assert.Equal(new[] { "h3" }, e.Tls!.Alpn);
    }

    [Fact]
    public void MalformedLinesAreSkipped()
    {
        var text = string.Join("\r\n",
            "# comment",
            "vless://@nouser.example:443",
            "ss://" + B64("aes-256-gcm:pw") + "@p.example:1?plugin=obfs-local",
            "vless://id@x.example:443?type=kcp",
            "trojan://pw@bad-port.example:notaport",
            "http://not-a-share-link",
            "trojan://pw@good.example:443#Good");
        var entry = Assert.Single(ShareLinkParser.ParseAll(text));
        Assert.Equal("Good", entry.Name);
    }

    static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
}
