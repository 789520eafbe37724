/*
 * Reads a creature's nesting settings from its JSON config, filling defaults and clamping numeric
 * values into usable ranges. It offers two checks on them. Matches tells whether a block is the
 * finished nest or one of its construction stages. AssetsExist confirms that every referenced
 * block, item and entity type is registered, so a caller can tell when the configured content is
 * incomplete.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorriVel.Nesting;

public sealed class NestingConfig
{
    public NestingConfig(JsonObject config)
    {
        NestType = config["nestType"].AsString(null);
        ReadyNest = config["readyNest"].AsString(null);
        // Codes without a domain are resolved in the game domain; a missing key yields an empty
        // array rather than null.
        Construction = config["constructionBlocks"].AsArray<string>(Array.Empty<string>(), "game");
        ChickCodes = config["chickCodes"].AsArray<string>(Array.Empty<string>(), "game");
        EggItem = config["eggItem"].AsString(null);
        EggEntity = config["eggEntity"].AsString(null);
        MateCode = config["mateCode"].AsString(null);
        // Clutch size and nest limit are at least 1; the default clutch is 3.
        ClutchSize = Math.Max(1, config["clutchSize"].AsInt(3));
        MaxNests = Math.Max(1, config["maxNestsInArea"].AsInt(3));
        // Clamped to 2..32, so a configured 50 becomes 32 and 1 becomes 2.
        SearchRadius = Math.Max(2, Math.Min(32, config["nestAreaRadius"].AsInt(16)));
        MateRange = config["mateRange"].AsFloat(10);
        LaySeconds = Math.Max(0.1f, config["laySeconds"].AsFloat(5));
        DigSeconds = Math.Max(0.1f, config["digSeconds"].AsFloat(3));
        MoveSpeed = config["movespeed"].AsFloat(0.025f);
        ExcursionMin = config["minSearchDistance"].AsFloat(4);
        // A maximum below the minimum is raised to it: minimum 4 and maximum 3 give a range of 4
        // to 4.
        ExcursionMax = Math.Max(ExcursionMin, config["maxSearchDistance"].AsFloat(6));
        // Kept above zero with a floor of 0.001 days.
        IncubationDays = Math.Max(0.001, config["incubationDays"].AsDouble(12));
        BroodAnimation = config["broodAnimation"].AsString("idle");
        DigAnimation = config["digAnimation"].AsString("eat");
        SearchAnimation = config["searchAnimation"].AsString("walk");
    }

    public string NestType;
    public string ReadyNest;
    public string[] Construction;
    public string[] ChickCodes;
    public string EggItem;
    public string EggEntity;
    public string MateCode;
    public int ClutchSize;
    public int MaxNests;
    public int SearchRadius;
    public float MateRange;
    public float LaySeconds;
    public float DigSeconds;
    public float MoveSpeed;
    public float ExcursionMin;
    public float ExcursionMax;
    public double IncubationDays;
    public string BroodAnimation;
    public string DigAnimation;
    public string SearchAnimation;

    public bool Matches(Block block)
    {
        var code = block?.Code?.ToString();
        // Compares full domain-qualified codes, so the config arrays must use the same form as
        // Block.Code.
        return code == ReadyNest || Array.IndexOf(Construction, code) >= 0;
    }

    public bool AssetsExist(IWorldAccessor world)
    {
        // An empty required code or an empty chick list fails before any registry lookups.
        if (string.IsNullOrEmpty(NestType) || string.IsNullOrEmpty(ReadyNest) || string.IsNullOrEmpty(EggItem) ||
            string.IsNullOrEmpty(EggEntity) || string.IsNullOrEmpty(MateCode) || ChickCodes.Length == 0)
            return false;
        var ready = world.GetBlock(new AssetLocation(ReadyNest));
        // The ready nest must resolve to a nonzero id and hold exactly ClutchSize slots; missing
        // attributes read as null or 0 and fail.
        if (ready == null || ready.Id == 0 || ready.Attributes?["quantitySlots"].AsInt(0) != ClutchSize) return false;
        foreach (var code in Construction)
        {
            var block = world.GetBlock(new AssetLocation(code));
            // Id 0 is treated as an unresolved block.
            if (block == null || block.Id == 0) return false;
        }
        foreach (var code in ChickCodes)
            if (world.GetEntityType(new AssetLocation(code)) == null) return false;
        return world.GetItem(new AssetLocation(EggItem)) != null &&
               world.GetEntityType(new AssetLocation(EggEntity)) != null;
    }
}
