using System.Collections.Generic;

namespace MiveNix.Core.Routing;

/// <summary>
/// Каталог сервисов: группы и сервисы в порядке показа. Домены — общеизвестные адреса сервиса
/// (суффиксы: домен закрывает и поддомены); у игр, лаунчеров и античитов — имена их процессов
/// и начала имён папок игр в библиотеках, которые находит GameFolders.
/// </summary>
public static partial class ServiceCatalog
{
    public static IReadOnlyList<ServiceGroup> Groups { get; } = new[]
    {
        new ServiceGroup("ai", "Нейросети"),
        new ServiceGroup("video", "Видео и музыка"),
        new ServiceGroup("social", "Соцсети и мессенджеры"),
        new ServiceGroup("ru", "Российские сервисы"),
        new ServiceGroup("games", "Игры"),
        new ServiceGroup("platforms", "Лаунчеры и античиты"),
    };

    public static IReadOnlyList<ServiceItem> Services { get; } = new[]
    {
        new ServiceItem("claude", "ai", "Claude", ServiceRoute.Vpn, D("claude.ai", "claude.com", "anthropic.com")),
        new ServiceItem("chatgpt", "ai", "ChatGPT", ServiceRoute.Vpn, D("chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com")),
        new ServiceItem("gemini", "ai", "Gemini", ServiceRoute.Vpn, D("gemini.google.com", "aistudio.google.com", "generativelanguage.googleapis.com")),
        new ServiceItem("grok", "ai", "Grok", ServiceRoute.Vpn, D("grok.com", "x.ai")),
        new ServiceItem("deepseek", "ai", "DeepSeek", ServiceRoute.Vpn, D("deepseek.com")),

        new ServiceItem("youtube", "video", "YouTube", ServiceRoute.Vpn, D("youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "ggpht.com", "youtube-nocookie.com")),
        new ServiceItem("twitch", "video", "Twitch", ServiceRoute.Vpn, D("twitch.tv", "ttvnw.net", "jtvnw.net")),
        new ServiceItem("netflix", "video", "Netflix", ServiceRoute.Vpn, D("netflix.com", "nflxvideo.net", "nflximg.net", "nflxext.com", "nflxso.net")),
        new ServiceItem("tiktok", "video", "TikTok", ServiceRoute.Vpn, D("tiktok.com", "tiktokcdn.com", "tiktokv.com")),
        new ServiceItem("spotify", "video", "Spotify", ServiceRoute.Vpn, D("spotify.com", "scdn.co", "spotifycdn.com")),
        new ServiceItem("soundcloud", "video", "SoundCloud", ServiceRoute.Vpn, D("soundcloud.com", "sndcdn.com")),

        // Настольные Telegram и Discord ходят и по голым адресам (серверы Telegram, голос Discord),
        // поэтому у них есть процессы.
        new ServiceItem("telegram", "social", "Telegram", ServiceRoute.Vpn, D("telegram.org", "t.me", "telegram.me", "telesco.pe"),
            Processes: D("Telegram.exe")),
        new ServiceItem("whatsapp", "social", "WhatsApp", ServiceRoute.Vpn, D("whatsapp.com", "whatsapp.net", "wa.me")),
        new ServiceItem("instagram", "social", "Instagram", ServiceRoute.Vpn, D("instagram.com", "cdninstagram.com")),
        new ServiceItem("facebook", "social", "Facebook", ServiceRoute.Vpn, D("facebook.com", "fb.com", "fbcdn.net", "facebook.net")),
        new ServiceItem("x", "social", "X (Twitter)", ServiceRoute.Vpn, D("x.com", "twitter.com", "twimg.com", "t.co")),
        new ServiceItem("discord", "social", "Discord", ServiceRoute.Vpn, D("discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media"),
            Processes: D("Discord.exe")),

        // Российские сервисы по умолчанию напрямую: банки и госуслуги часто не пускают с
        // зарубежных адресов.
        new ServiceItem("yandex", "ru", "Яндекс", ServiceRoute.Direct, D("yandex.ru", "yandex.net", "yandex.com", "ya.ru", "yastatic.net")),
        new ServiceItem("vk", "ru", "ВКонтакте", ServiceRoute.Direct, D("vk.com", "vk.ru", "userapi.com", "vkuser.net")),
        new ServiceItem("gov_bank", "ru", "Госуслуги и банки", ServiceRoute.Direct, D("gosuslugi.ru", "nalog.gov.ru", "mos.ru",
            "sberbank.ru", "tbank.ru", "tinkoff.ru", "vtb.ru", "alfabank.ru", "gazprombank.ru", "nspk.ru")),
        new ServiceItem("shops", "ru", "Магазины", ServiceRoute.Direct, D("ozon.ru", "wildberries.ru", "wb.ru", "avito.ru", "megamarket.ru", "lamoda.ru")),

        // Игры по умолчанию напрямую: так меньше задержка. With — лаунчер и античит, которые
        // игра тянет за собой.
        new ServiceItem("cs2", "games", "Counter-Strike 2", ServiceRoute.Direct, D("counter-strike.net"), "game",
            D("cs2.exe"), D("Counter-Strike Global Offensive"), D("steam")),
        new ServiceItem("dota2", "games", "Dota 2", ServiceRoute.Direct, D("dota2.com"), "game",
            D("dota2.exe"), D("dota 2 beta"), D("steam")),
        new ServiceItem("pubg", "games", "PUBG: Battlegrounds", ServiceRoute.Direct, D("pubg.com"), "game",
            D("TslGame.exe"), D("PUBG"), D("steam", "battleye")),
        new ServiceItem("apex", "games", "Apex Legends", ServiceRoute.Direct, D(), "game",
            D("r5apex.exe", "r5apex_dx12.exe"), D("Apex Legends"), D("steam", "ea", "eac")),
        new ServiceItem("valorant", "games", "Valorant", ServiceRoute.Direct, D("playvalorant.com"), "game",
            D("VALORANT-Win64-Shipping.exe"), D("VALORANT"), D("riot", "vanguard")),
        new ServiceItem("lol", "games", "League of Legends", ServiceRoute.Direct, D("leagueoflegends.com"), "game",
            D("League of Legends.exe"), D("League of Legends"), D("riot", "vanguard")),
        new ServiceItem("fortnite", "games", "Fortnite", ServiceRoute.Direct, D("fortnite.com"), "game",
            D("FortniteClient-Win64-Shipping.exe"), D("Fortnite"), D("epic", "eac", "battleye")),
        new ServiceItem("warthunder", "games", "War Thunder", ServiceRoute.Direct, D("warthunder.com", "gaijin.net"), "game",
            D("aces.exe"), D("War Thunder"), D("steam", "eac")),
        new ServiceItem("tarkov", "games", "Escape from Tarkov", ServiceRoute.Direct, D("escapefromtarkov.com"), "game",
            D("EscapeFromTarkov.exe"), With: D("battleye")),
        new ServiceItem("wow", "games", "World of Warcraft", ServiceRoute.Direct, D("worldofwarcraft.com"), "game",
            D("Wow.exe"), D("World of Warcraft"), D("battlenet")),

        // Лаунчеры и античиты своего маршрута не имеют: идут следом за играми.
        new ServiceItem("steam", "platforms", "Steam", ServiceRoute.FollowGame,
            D("steampowered.com", "steamcommunity.com", "steamstatic.com", "steamserver.net", "steamcontent.com"), "launcher",
            D("steam.exe", "steamwebhelper.exe")),
        new ServiceItem("epic", "platforms", "Epic Games", ServiceRoute.FollowGame, D("epicgames.com", "epicgames.dev", "unrealengine.com"), "launcher",
            D("EpicGamesLauncher.exe", "EpicWebHelper.exe")),
        new ServiceItem("ea", "platforms", "EA app", ServiceRoute.FollowGame, D("ea.com"), "launcher",
            D("EADesktop.exe", "EABackgroundService.exe")),
        new ServiceItem("riot", "platforms", "Riot Client", ServiceRoute.FollowGame, D("riotgames.com", "riotcdn.net"), "launcher",
            D("RiotClientServices.exe", "RiotClientUx.exe")),
        new ServiceItem("battlenet", "platforms", "Battle.net", ServiceRoute.FollowGame, D("battle.net", "blizzard.com"), "launcher",
            D("Battle.net.exe", "Agent.exe")),
        new ServiceItem("eac", "platforms", "Easy Anti-Cheat", ServiceRoute.FollowGame, D("easy.ac", "easyanticheat.net"), "anticheat",
            D("EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe")),
        new ServiceItem("battleye", "platforms", "BattlEye", ServiceRoute.FollowGame, D("battleye.com"), "anticheat",
            D("BEService.exe", "BEService_x64.exe")),
        new ServiceItem("vanguard", "platforms", "Riot Vanguard", ServiceRoute.FollowGame, D(), "anticheat",
            D("vgc.exe", "vgtray.exe")),
    };

    private static string[] D(params string[] items) => items;
}
