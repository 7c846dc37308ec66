namespace MiveNix.Core;

/// <summary>Что вшито в эту сборку.</summary>
public static class BuildInfo
{
    /// <summary>Тестовая подписка, которую программа добавляет сама; в этой сборке её нет.</summary>
    public const string TestSubscription = "";
}
