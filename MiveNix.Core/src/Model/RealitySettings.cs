/*
 * Immutable record of Reality key data, where ShortId and SpiderX default to empty strings.
 */
namespace MiveNix.Core.Model
{
    public sealed record RealitySettings(
        string PublicKey,
        string ShortId = "",
        string SpiderX = "");
}
