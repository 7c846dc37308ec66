using System;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Первая строка сеанса в журнале приложения: версия, система и выбранные настройки, чтобы по
/// журналу было видно, с чем программа запускалась.
/// </summary>
public static class StartupLog
{
    public static void Write(string platform, string version, AppSettings settings, string extra)
    {
        AppLog.I("start", $"запуск MiveNix {version} ({platform}), {Environment.OSVersion}, .NET {Environment.Version}, {extra}");
        AppLog.I("start", $"настройки: режим {settings.RoutingMode}, TUN {settings.TunMode}, ядро {settings.Engine}, тема {settings.Theme}, "
            + $"системный прокси {settings.ManageSystemProxy}, защита от утечек {settings.LeakGuard} (локальная сеть {settings.LeakGuardAllowLan}), "
            + $"раздача в сеть {settings.LanShare}, тестер {settings.TesterMode}, автообновление {settings.AutoUpdate}, "
            + $"подписок {settings.Profiles.Count}, своих правил {settings.CustomDirect.Count}+{settings.CustomProxy.Count}, "
            + $"выбор сервисов {settings.ServiceChoices.Count}, прямой YouTube {settings.DpiDirect}");
    }
}
