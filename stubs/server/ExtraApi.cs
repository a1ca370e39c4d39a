// Stands in for the game server's extra API (/api/rf4extra/...) that the mod's ExtraApiClient
// calls: wallet and level, cases, fair, junk buyer, bait-boat hopper, clans and map marks. Replies
// use the property names of the mod's Extra* types; all state lives in memory. A debug endpoint
// lets tests put a player into a competition.
using Microsoft.AspNetCore.Builder;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace RF4ServerStub;

internal sealed class ExtraRequest
{
    public string Action { get; set; }
    public string Player { get; set; }
    public string Name { get; set; }
    public string Tag { get; set; }
    public string ClanId { get; set; }
    public string Text { get; set; }
    public int WeightGrams { get; set; }
    public string CaseId { get; set; }
    public string OfferId { get; set; }
    public int Count { get; set; }
    public string Guid { get; set; }
    public string DropId { get; set; }
    public string Scene { get; set; }
    public string MarkId { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public string Label { get; set; }
    public string Note { get; set; }
    public bool Shared { get; set; }
    public bool OnWater { get; set; }
    public string Color { get; set; }
}

internal sealed class Clan
{
    public string Id { get; set; }
    public string Tag { get; set; }
    public string Name { get; set; }
    public List<string> Members { get; set; } = new();
    public List<string> Chat { get; set; } = new();
}

internal sealed class MapMark
{
    public string Id { get; set; }
    public string Scene { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public string Label { get; set; }
    public string Note { get; set; }
    public string Author { get; set; }
    public bool Shared { get; set; }
    public bool OnWater { get; set; }
    public string Color { get; set; }
    public string CreatedAt { get; set; }
}

internal sealed class HopperItem
{
    public string Guid { get; set; }
    public int ItemId { get; set; }
    public string Name { get; set; }
    public long Qty { get; set; }
}

internal sealed record CaseTier(string Id, string Name, long Price, string Currency);

internal sealed record CaseWin(string Name, string Rarity, long Value);

internal sealed record FairOffer(string Id, string Name, long Price, string Currency);

internal sealed record RadioStation(string Name, string Genre, string Url);

internal sealed class PlayerState
{
    public long Silver = 5000;
    public long Gold = 20;
    public int Catches;
    public int KeepnetCount;
    public bool InCompetition;
    public List<string> Purchases = new();
    public List<HopperItem> Hopper = new()
    {
        new HopperItem { Guid = System.Guid.NewGuid().ToString("N"), ItemId = 101, Name = "Прикормка «Карп»", Qty = 5 },
        new HopperItem { Guid = System.Guid.NewGuid().ToString("N"), ItemId = 102, Name = "Пеллетс 8 мм", Qty = 3 },
        new HopperItem { Guid = System.Guid.NewGuid().ToString("N"), ItemId = 103, Name = "Кукуруза", Qty = 2 },
    };

    // One level per ten recorded catches.
    public long Level => 1 + Catches / 10;
}

internal sealed class ExtraApi
{
    private const long JunkPricePerFish = 40;

    private static readonly List<CaseTier> Cases = new()
    {
        new CaseTier("bronze", "Бронзовый кейс", 500, "silver"),
        new CaseTier("gold", "Золотой кейс", 10, "gold"),
    };

    // Prizes are paid out in silver.
    private static readonly List<CaseWin> Prizes = new()
    {
        new CaseWin("Горсть серебра", "Обычный", 200),
        new CaseWin("Мешок серебра", "Редкий", 900),
        new CaseWin("Сундук рыбака", "Легендарный", 5000),
    };

    private static readonly List<FairOffer> Offers = new()
    {
        new FairOffer("bait_boat_turbo", "Турбо для кораблика", 15, "gold"),
        new FairOffer("sonar_pro", "Эхолот PRO", 3000, "silver"),
        new FairOffer("vip_fisher", "Титул «VIP-рыболов»", 30, "gold"),
    };

    // Local streams only: the stand-in never points the mod at outside addresses.
    private static readonly List<RadioStation> Stations = new()
    {
        new RadioStation("Локальное радио 1", "Тест", "http://127.0.0.1:8000/radio1.mp3"),
        new RadioStation("Локальное радио 2", "Тест", "http://127.0.0.1:8000/radio2.mp3"),
    };

    private readonly object _lock = new();
    private readonly Dictionary<string, PlayerState> _players = new();
    private readonly List<Clan> _clans = new();
    private readonly List<CaseWin> _recentWins = new();
    private readonly Dictionary<string, List<MapMark>> _marks = new();
    private readonly Random _random = new();

    public void Map(WebApplication app)
    {
        app.MapGet("/api/rf4extra/status", (string player) => Locked(() =>
        {
            PlayerState p = GetPlayer(player);
            return new
            {
                Ok = true,
                p.Silver,
                p.Gold,
                p.Level,
                MyClan = ClanOf(player),
                Cases,
                FairOffers = Offers,
                RecentWins = _recentWins,
                p.Purchases,
                Stations,
                p.InCompetition,
                BoatRentRemainingSec = 0L,
            };
        }));
        // Test hook: puts a player into a competition or takes them out.
        app.MapPost("/api/rf4extra/debug/competition", (string player, bool on) => Locked(() => GetPlayer(player).InCompetition = on));
        app.MapGet("/api/rf4extra/hopper", (string player) => Locked(() => new { Ok = true, Items = GetPlayer(player).Hopper }));
        app.MapPost("/api/rf4extra/clans", (ExtraRequest r) => Locked(() => Clans(r)));
        app.MapPost("/api/rf4extra/cases", (ExtraRequest r) => Locked(() => OpenCase(r)));
        app.MapPost("/api/rf4extra/fair", (ExtraRequest r) => Locked(() => BuyOffer(r)));
        app.MapPost("/api/rf4extra/junk", (ExtraRequest r) => Locked(() => Junk(r)));
        app.MapPost("/api/rf4extra/hopper", (ExtraRequest r) => Locked(() => Drop(r)));
        app.MapPost("/api/rf4extra/marks", (ExtraRequest r) => Locked(() => Marks(r)));
    }

    /// <summary>Runs one request under the state lock and serializes the reply there, with the
    /// default options the mod reads it with.</summary>
    private IResult Locked(Func<object> handler)
    {
        lock (_lock)
        {
            return Results.Text(JsonSerializer.Serialize(handler()), "application/json");
        }
    }

    private static object Fail(string error) => new { Ok = false, Error = error };

    private PlayerState GetPlayer(string name)
    {
        name ??= "";
        if (!_players.TryGetValue(name, out PlayerState p))
        {
            p = new PlayerState();
            _players[name] = p;
        }
        return p;
    }

    private Clan ClanOf(string player) => _clans.FirstOrDefault(c => c.Members.Contains(player ?? ""));

    private object ClanReply(Clan clan) => new { Ok = true, Clans = _clans, MyClan = clan, Clan = clan };

    private object Clans(ExtraRequest r)
    {
        string player = r.Player ?? "";
        Clan mine = ClanOf(player);
        switch (r.Action)
        {
            case "list":
                return ClanReply(mine);
            case "create":
                if (mine != null) return Fail("Вы уже состоите в клане [" + mine.Tag + "]");
                string name = (r.Name ?? "").Trim();
                string tag = (r.Tag ?? "").Trim().ToUpperInvariant();
                if (name.Length == 0 || tag.Length == 0) return Fail("Укажите название и тег клана");
                if (_clans.Any(c => c.Tag == tag)) return Fail("Тег [" + tag + "] уже занят");
                var clan = new Clan { Id = System.Guid.NewGuid().ToString("N")[..8], Tag = tag, Name = name };
                clan.Members.Add(player);
                _clans.Add(clan);
                return ClanReply(clan);
            case "join":
                if (mine != null) return Fail("Сначала выйдите из клана [" + mine.Tag + "]");
                Clan target = _clans.FirstOrDefault(c => c.Id == r.ClanId);
                if (target == null) return Fail("Клан не найден");
                target.Members.Add(player);
                return ClanReply(target);
            case "leave":
                if (mine == null) return Fail("Вы не состоите в клане");
                mine.Members.Remove(player);
                if (mine.Members.Count == 0) _clans.Remove(mine);
                return ClanReply(null);
            case "chat":
                if (mine == null) return Fail("Вы не состоите в клане");
                string text = (r.Text ?? "").Trim();
                if (text.Length == 0) return Fail("Пустое сообщение");
                mine.Chat.Add(DateTime.Now.ToString("HH:mm") + " " + player + ": " + text);
                if (mine.Chat.Count > 50) mine.Chat.RemoveAt(0);
                return ClanReply(mine);
            case "record_catch":
                PlayerState p = GetPlayer(player);
                p.Catches++;
                p.KeepnetCount++;
                return new { Ok = true, p.KeepnetCount };
            default:
                return Fail("Неизвестное действие");
        }
    }

    /// <summary>Takes the price from the wallet, or returns the error text when it is short.</summary>
    private static string Pay(PlayerState p, long price, string currency)
    {
        if (currency == "gold")
        {
            if (p.Gold < price) return "Недостаточно золота";
            p.Gold -= price;
        }
        else
        {
            if (p.Silver < price) return "Недостаточно серебра";
            p.Silver -= price;
        }
        return null;
    }

    private object OpenCase(ExtraRequest r)
    {
        if (r.Action != "open") return Fail("Неизвестное действие");
        CaseTier tier = Cases.FirstOrDefault(c => c.Id == r.CaseId);
        if (tier == null) return Fail("Кейс не найден");
        PlayerState p = GetPlayer(r.Player);
        string error = Pay(p, tier.Price, tier.Currency);
        if (error != null) return Fail(error);
        CaseWin win = Prizes[_random.Next(Prizes.Count)];
        p.Silver += win.Value;
        _recentWins.Insert(0, win);
        if (_recentWins.Count > 25) _recentWins.RemoveAt(_recentWins.Count - 1);
        return new { Ok = true, NewSilver = p.Silver, NewGold = p.Gold, Win = win };
    }

    private object BuyOffer(ExtraRequest r)
    {
        if (r.Action != "buy") return Fail("Неизвестное действие");
        FairOffer offer = Offers.FirstOrDefault(o => o.Id == r.OfferId);
        if (offer == null) return Fail("Предложение не найдено");
        PlayerState p = GetPlayer(r.Player);
        if (p.Purchases.Contains(offer.Id)) return Fail("Уже куплено");
        string error = Pay(p, offer.Price, offer.Currency);
        if (error != null) return Fail(error);
        p.Purchases.Add(offer.Id);
        return new { Ok = true, NewSilver = p.Silver, NewGold = p.Gold, p.Purchases, Message = "Куплено: " + offer.Name };
    }

    private object Junk(ExtraRequest r)
    {
        PlayerState p = GetPlayer(r.Player);
        switch (r.Action)
        {
            case "quote":
                return new { Ok = true, p.KeepnetCount };
            case "sell":
                if (p.KeepnetCount <= 0) return Fail("Садок пуст — продавать нечего");
                int count = Math.Min(Math.Max(1, r.Count), p.KeepnetCount);
                long payout = count * JunkPricePerFish;
                p.KeepnetCount -= count;
                p.Silver += payout;
                return new
                {
                    Ok = true,
                    NewSilver = p.Silver,
                    NewGold = p.Gold,
                    Payout = payout,
                    Message = $"Продано рыб: {count}, +{payout} серебра",
                };
            default:
                return Fail("Неизвестное действие");
        }
    }

    private object Drop(ExtraRequest r)
    {
        if (r.Action != "drop") return Fail("Неизвестное действие");
        PlayerState p = GetPlayer(r.Player);
        HopperItem item = p.Hopper.FirstOrDefault(i => i.Guid == r.Guid);
        if (item == null) return Fail("Эта прикормка закончилась в рюкзаке");
        item.Qty--;
        if (item.Qty <= 0) p.Hopper.Remove(item);
        return new { Ok = true, Items = p.Hopper, ItemName = item.Name, RemainingQty = item.Qty };
    }

    private object Marks(ExtraRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Scene)) return Fail("Локация не определена");
        if (!_marks.TryGetValue(r.Scene, out List<MapMark> list))
        {
            list = new List<MapMark>();
            _marks[r.Scene] = list;
        }

        MapMark mark = list.FirstOrDefault(m => m.Id == r.MarkId);
        switch (r.Action)
        {
            case "list":
                break;
            case "add":
                list.Add(new MapMark
                {
                    Id = System.Guid.NewGuid().ToString("N")[..8],
                    Scene = r.Scene,
                    X = r.X,
                    Z = r.Z,
                    Label = r.Label ?? "",
                    Note = r.Note ?? "",
                    Author = r.Player ?? "",
                    Shared = r.Shared,
                    OnWater = r.OnWater,
                    Color = r.Color ?? "",
                    CreatedAt = DateTime.Now.ToString("dd.MM HH:mm"),
                });
                break;
            case "update":
                if (mark == null) return Fail("Метка не найдена");
                // An empty label keeps the old one, as the mod does locally.
                if (!string.IsNullOrEmpty(r.Label)) mark.Label = r.Label;
                mark.Note = r.Note ?? "";
                mark.OnWater = r.OnWater;
                break;
            case "toggle_water":
                if (mark == null) return Fail("Метка не найдена");
                mark.OnWater = r.OnWater;
                break;
            case "remove":
                if (mark == null) return Fail("Метка не найдена");
                list.Remove(mark);
                break;
            default:
                return Fail("Неизвестное действие");
        }
        return new { Ok = true, Marks = list };
    }
}
