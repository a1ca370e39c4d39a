/*
 * Plain data shapes that replies from the server's extra features are read into: status, clans,
 * actions, the hopper, map marks and case opening, plus the records nested inside them. Every
 * reply type has an Ok flag, and all except the status reply carry an Error string for failure
 * text. The default System.Text.Json options match names case-sensitively. Nested types start
 * their strings and lists empty, so a field missing from the JSON leaves an empty value instead of
 * null.
 */
namespace RF4MultiplayerMod;

// Replies of the server's /api/rf4extra endpoints. ExtraApiClient parses them with the default
// System.Text.Json options, so each JSON name is the property name as written here. Lists the
// server may leave out are nullable; the client checks them.

internal sealed class ExtraStatusResponse
{
    public bool Ok { get; set; }
    public long Silver { get; set; }
    public long Gold { get; set; }
    public long Level { get; set; }
    /// <summary>
    /// Null when the JSON has no myClan value.
    /// </summary>
    public ExtraClan? MyClan { get; set; }
    public List<ExtraCaseTier>? Cases { get; set; }
    public List<ExtraFairOffer>? FairOffers { get; set; }
    public List<ExtraCaseWin>? RecentWins { get; set; }
    public List<string>? Purchases { get; set; }
    public List<ExtraRadioStation>? Stations { get; set; }
    public bool InCompetition { get; set; }
    /// <summary>
    /// Remaining boat rent time, in seconds.
    /// </summary>
    public long BoatRentRemainingSec { get; set; }
}

internal sealed class ExtraClansResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<ExtraClan>? Clans { get; set; }
    public ExtraClan? MyClan { get; set; }
    /// <summary>
    /// A single clan, separate from MyClan and the Clans list.
    /// </summary>
    public ExtraClan? Clan { get; set; }
}

internal sealed class ExtraActionResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public long NewSilver { get; set; }
    public long NewGold { get; set; }
    public List<string>? Purchases { get; set; }
    /// <summary>
    /// Fish count in the keepnet as the server reports it after an action.
    /// </summary>
    public int KeepnetCount { get; set; }
    public long Payout { get; set; }
}

internal sealed class ExtraHopperResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<ExtraHopperItem>? Items { get; set; }
    public string? ItemName { get; set; }
    /// <summary>
    /// Quantity left after a hopper action.
    /// </summary>
    public long RemainingQty { get; set; }
}

internal sealed class ExtraMarksResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<ExtraMapMark>? Marks { get; set; }
}

internal sealed class ExtraCaseOpenResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public long NewSilver { get; set; }
    public long NewGold { get; set; }
    public ExtraCaseWin? Win { get; set; }
}

internal sealed class ExtraClan
{
    public string Id { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The menu shows only the count of members.
    /// </summary>
    public List<string> Members { get; set; } = new();
    /// <summary>
    /// Chat lines as plain strings; the menu shows the last six.
    /// </summary>
    public List<string> Chat { get; set; } = new();
}

internal sealed class ExtraMapMark
{
    public string Id { get; set; } = "";
    public string Scene { get; set; } = "";
    /// <summary>
    /// X and Z are the mark's horizontal position; the menu prints both rounded to whole numbers.
    /// </summary>
    public float X { get; set; }
    public float Z { get; set; }
    public string Label { get; set; } = "";
    public string Note { get; set; } = "";
    public string Author { get; set; } = "";
    public bool Shared { get; set; }
    /// <summary>
    /// Switched through ToggleMarkOnWaterAsync; the menu labels such marks as on the water.
    /// </summary>
    public bool OnWater { get; set; }
    public string Color { get; set; } = "";
    /// <summary>
    /// Kept as text and not parsed into a date.
    /// </summary>
    public string CreatedAt { get; set; } = "";
}

internal sealed class ExtraHopperItem
{
    public string Guid { get; set; } = "";
    public int ItemId { get; set; }
    public string Name { get; set; } = "";
    public long Qty { get; set; }
}

internal sealed class ExtraRadioStation
{
    public string Name { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Url { get; set; } = "";
}

internal sealed class ExtraCaseTier
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Shown next to Currency exactly as sent; nothing is converted.
    /// </summary>
    public long Price { get; set; }
    public string Currency { get; set; } = "";
}

internal sealed class ExtraCaseWin
{
    public string Name { get; set; } = "";
    public string Rarity { get; set; } = "";
    /// <summary>
    /// Shown in the menu next to Name and Rarity.
    /// </summary>
    public long Value { get; set; }
}

internal sealed class ExtraFairOffer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Price { get; set; }
    public string Currency { get; set; } = "";
}
