using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MiveNix.Core;

/// <summary>
/// Свои правила маршрутизации («Для разработчика»): по одному в строке — IP, подсеть
/// (10.20.0.0/16), домен или суффикс домена. После # — комментарий. Непонятые строки
/// пропускаются.
/// </summary>
public sealed class CustomRules
{
    private static readonly Regex DomainName = new(@"^([a-z0-9-]+\.)+[a-z0-9-]*[a-z][a-z0-9-]*$", RegexOptions.CultureInvariant);

    /// <summary>Адреса и подсети в виде CIDR: 1.2.3.4 → 1.2.3.4/32.</summary>
    public List<string> Ips { get; } = new();

    /// <summary>Домены строчными буквами, русские — в punycode.</summary>
    public List<string> Domains { get; } = new();

    public static CustomRules Parse(IReadOnlyList<string> lines)
    {
        var rules = new CustomRules();
        foreach (var raw in lines)
        {
            var hash = raw.IndexOf('#');
            var line = (hash < 0 ? raw : raw.Substring(0, hash)).Trim();
            if (line.Length == 0) continue;
            if (Cidr(line) is { } cidr) rules.Ips.Add(cidr);
            else if (Domain(line) is { } domain) rules.Domains.Add(domain);
        }
        return rules;
    }

    private static string? Cidr(string line)
    {
        var slash = line.IndexOf('/');
        var address = slash < 0 ? line : line.Substring(0, slash);
        // IPAddress.TryParse берёт и «10.20» как 10.0.0.20: IPv4 — только четыре числа.
        if (!IPAddress.TryParse(address, out var ip) || (address.IndexOf(':') < 0 && address.Count(c => c == '.') != 3)) return null;
        int max = ip.GetAddressBytes().Length * 8;
        if (slash < 0) return ip + "/" + max;
        return int.TryParse(line.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) && prefix <= max
            ? ip + "/" + prefix : null;
    }

    private static string? Domain(string line)
    {
        try
        {
            var ascii = new IdnMapping().GetAscii(line.TrimEnd('.')).ToLowerInvariant();
            return DomainName.IsMatch(ascii) ? ascii : null;
        }
        catch (ArgumentException) { return null; }
    }
}
