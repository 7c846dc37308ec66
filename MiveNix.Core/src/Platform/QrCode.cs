using QRCoder;

namespace MiveNix.Core.Platform;

/// <summary>Десктоп-сторона QR: построение ссылки <c>mivenix://import?url=…</c> и матрица модулей.</summary>
public static class QrCode
{
    /// <summary>Логотип в центре QR — доля от стороны кода (низкая доля корректно добивается уровнем H).</summary>
    public const double LogoFraction = 0.2;

    /// <summary>Схема самого QR, которую сканируют со смартфона: <c>mivenix://import?url=&lt;escaped&gt;</c>.</summary>
    public static string ImportLink(string subscriptionUrl)
        => "mivenix://import?url=" + Uri.EscapeDataString(subscriptionUrl.Trim());

    /// <summary>Матрица модулей QR для UI (true = тёмный). Квадратная</summary>
    public static bool[,] Modules(string text)
    {
        // Level H tolerates about 30% damage, which leaves room for the centre logo covering 0.2
        // of the side.
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.H);
        var matrix = data.ModuleMatrix;
        int n = matrix.Count;
        var modules = new bool[n, n];
        // Copies the rows into a [y, x] array so callers don't depend on QRCoder types.
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                modules[y, x] = matrix[y][x];
        return modules;
    }
}
