/*
 * Immutable record of TLS client options, which can carry nested Reality settings.
 */
using System.Collections.Generic;

namespace MiveNix.Core.Model
{
    public sealed record TlsSettings(
        string ServerName = "",
        bool Insecure = false,
        IReadOnlyList<string>? Alpn = null,
        string Fingerprint = "",
        RealitySettings? Reality = null)
    {
        /// <summary>
        /// Swaps a null Alpn argument for an empty array, so leaving it out gives an empty list.
        /// </summary>
        public IReadOnlyList<string> Alpn { get; init; } = Alpn ?? System.Array.Empty<string>();

        /// <summary>
        /// Joins fields with '|' and ALPN entries with ','; a null Reality prints as nothing.
        /// </summary>
        public override string ToString() =>
            string.Format("{0}|{1}|{2}|{3}|{4}", ServerName, Insecure, string.Join(",", Alpn), Fingerprint, Reality);
    }
}
