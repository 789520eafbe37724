/*
 * On the server, time is added up on each tick and every 600 s TryPlant runs. TryPlant checks the
 * blocks below and at the entity, surveys a 24-block disc of columns and places the chosen
 * sapling. It then broadcasts packet 1515, which makes clients play the "Plant" animation.
 * GetTreeSpecies gives trunks and saplings the same species key, so survey counts can be matched
 * against a sapling index that is built on first use and kept.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

/// <summary>
/// Periodically plants a sapling where the entity stands. This needs natural soil below,
/// an empty block above it, and no fluid in the soil block. It also needs a forest
/// nearby: no grown tree within 6 blocks and fewer than 16 tree columns within
/// 24 blocks. The species is picked with weights equal to the square of its tree count.
/// </summary>
public class BehaviorPlantSapling : EntityBehavior
{
    private float timer;
    private const float Interval = 600f;
    private const int SurveyRadius = 24;
    private const int SurveyVerticalRange = 6;
    private const int MaxTreeColumns = 16;
    private const int MinimumTreeSpacing = 6;
    private Dictionary<string, List<Block>> saplingsBySpecies;

    public BehaviorPlantSapling(Entity entity) : base(entity) { }

    public override string PropertyName() => "plantSapling";

    public override void OnGameTick(float deltaTime)
    {
        if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;

        timer += deltaTime;
        if (timer >= Interval)
        {
            timer = 0;
            TryPlant();
        }
    }

    public override void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled)
    {
        // Only id 1515, the packet that TryPlant broadcasts, starts the animation.
        if (packetid != 1515) return;
        if (entity is EntityAgent agent)
            agent.AnimManager?.StartAnimation(new AnimationMetaData
            {
                Animation = "Plant",
                Code = "plant",
                BlendMode = EnumAnimationBlendMode.Average,
                EaseInSpeed = 6,
                EaseOutSpeed = 6,
                AnimationSpeed = 1
            });
    }

    private void TryPlant()
    {
        BlockPos position = entity.Pos.AsBlockPos.Copy();
        BlockPos soil = position.DownCopy();
        IBlockAccessor ba = entity.World.BlockAccessor;
        // If either position is invalid or its chunk is not loaded, the attempt is dropped until
        // the next interval.
        if (!ba.IsValidPos(soil) || !ba.IsValidPos(position)
            || ba.GetChunkAtBlockPos(soil) == null || ba.GetChunkAtBlockPos(position) == null) return;
        // A sapling goes only into an air block (id 0) above natural soil whose fluid layer is
        // empty.
        if (!IsNaturalSoil(ba.GetBlock(soil)) || ba.GetBlock(position).Id != 0
            || ba.GetBlock(soil, BlockLayersAccess.Fluid).Id != 0) return;

        if (!TrySurveyForest(ba, position, out Dictionary<string, int> speciesCounts)) return;
        Block sapling = SelectSapling(speciesCounts);
        if (sapling == null) return;

        ba.SetBlock(sapling.Id, position);
        (entity.Api as ICoreServerAPI)?.Network.BroadcastEntityPacket(
            entity.EntityId, 1515);
    }

    /// <summary>
    /// Natural soil means the default game domain, soil material, fertility above zero and a code
    /// starting with "soil" or "forestfloor".
    /// </summary>
    private static bool IsNaturalSoil(Block block) =>
        block.Code?.Domain == GlobalConstants.DefaultDomain &&
        block.BlockMaterial == EnumBlockMaterial.Soil && block.Fertility > 0 &&
        block.Code.FirstCodePart() is "soil" or "forestfloor";

    private bool TrySurveyForest(IBlockAccessor ba, BlockPos center,
        out Dictionary<string, int> speciesCounts)
    {
        speciesCounts = new();
        int columns = 0;
        // The height range is clamped to the map, with the bottom at least 1 so the block below it
        // (y - 1) is never under 0.
        int bottom = System.Math.Max(1, center.Y - SurveyVerticalRange), top = System.Math.Min(ba.MapSizeY - 1, center.Y + SurveyVerticalRange);
        BlockPos column = center.Copy(), down = center.Copy();
        for (int dx = -SurveyRadius; dx <= SurveyRadius; dx++)
        for (int dz = -SurveyRadius; dz <= SurveyRadius; dz++)
        {
            int horizontalDistance = dx * dx + dz * dz;
            // Only columns inside the circle are surveyed; for example dx = 20, dz = 15 gives 625,
            // which is over 576 and skipped.
            if (horizontalDistance > SurveyRadius * SurveyRadius) continue;
            column.X = down.X = center.X + dx;
            column.Z = down.Z = center.Z + dz;
            for (int y = bottom; y <= top; y++)
            {
                column.Y = y;
                down.Y = y - 1;
                // One invalid or unloaded position anywhere in the disc cancels the whole survey.
                if (!ba.IsValidPos(column) || ba.GetChunkAtBlockPos(column) == null
                    || ba.GetChunkAtBlockPos(down) == null) return false;
                string species = GetTreeSpecies(ba.GetBlock(column));
                // Only a tree block standing directly on natural soil counts, so a column is
                // counted at its trunk base or sapling.
                if (species == null || !IsNaturalSoil(ba.GetBlock(down))) continue;
                // Saplings count here too, so any counted column with a squared distance under 36
                // cancels planting.
                if (horizontalDistance < MinimumTreeSpacing * MinimumTreeSpacing) return false;
                // Finding the 16th column cancels planting, so a survey that succeeds has counted
                // at most 15 columns.
                if (++columns >= MaxTreeColumns) return false;
                speciesCounts.TryGetValue(species, out int count);
                speciesCounts[species] = count + 1;
                // Each column is counted at most once.
                break;
            }
        }
        return true;
    }

    private static string GetTreeSpecies(Block block)
    {
        if (block.Code == null) return null;
        bool sapling = IsSapling(block);
        string material = block.Code.FirstCodePart();
        string fellingCode = block.Attributes?["treeFellingGroupCode"].AsString();
        if (!sapling)
        {
            // A block counts as wood if it is a BlockLog, has "log" as its first code part, or has
            // a felling group attribute.
            bool wood = block is BlockLog || material == "log" || !string.IsNullOrEmpty(fellingCode);
            // When there is no "type" variant, having a felling group is taken to mean the tree is
            // grown.
            bool grown = block.Variant["type"] == "grown" || (block.Variant["type"] == null && !string.IsNullOrEmpty(fellingCode));
            string rotation = block.Variant["rotation"];
            // Only upright grown wood counts, meaning a rotation of "ud" or no rotation variant at
            // all.
            if (!wood || block.BlockMaterial != EnumBlockMaterial.Wood || !grown || (rotation != null && rotation != "ud")) return null;
        }
        string woodCode = block.Variant["wood"];
        if (string.IsNullOrEmpty(woodCode) && !sapling) woodCode = fellingCode;
        // The key is a full domain:path, so a wood code "oak" on a block in domain "game" becomes
        // "game:oak".
        if (!string.IsNullOrEmpty(woodCode)) return (woodCode.Contains(':') ? new AssetLocation(woodCode) : new AssetLocation(block.Code.Domain, woodCode)).ToString();
        if (!sapling) return null;
        // A sapling without a wood variant is keyed by its own code with cover set to "free", so
        // covered and uncovered forms share one key.
        AssetLocation cover = block.Variant["cover"] == null ? block.Code : block.CodeWithVariant("cover", "free");
        return "sapling|" + (string)cover;
    }

    private static bool IsSapling(Block block) =>
        block.Code != null && (block is BlockSapling || block.Class == "BlockSapling" ||
        block.EntityClass == "Sapling" || block.Code.FirstCodePart() == "sapling");

    private void EnsureSaplingIndex()
    {
        // The index is built only on first use and then reused.
        if (saplingsBySpecies != null) return;
        saplingsBySpecies = new();
        foreach (Block block in entity.World.Blocks)
        {
            if (block == null || !IsSapling(block)) continue;
            string cover = block.Variant["cover"];
            // Only saplings whose cover is "free", or that have no cover variant, are ever
            // planted.
            if (cover != null && cover != "free") continue;
            string species = GetTreeSpecies(block);
            if (species == null) continue;
            if (!saplingsBySpecies.TryGetValue(species, out List<Block> blocks))
                saplingsBySpecies.Add(species, blocks = new());
            blocks.Add(block);
        }
    }

    private Block SelectSapling(Dictionary<string, int> speciesCounts)
    {
        EnsureSaplingIndex();
        List<(List<Block> blocks, int weight)> matches = new();
        int total = 0;
        foreach (var species in speciesCounts)
        {
            if (!saplingsBySpecies.TryGetValue(species.Key, out List<Block> blocks)) continue;
            int weight = species.Value * species.Value;
            matches.Add((blocks, weight));
            total += weight;
        }
        // Returns null when none of the surveyed species has a known sapling.
        if (total == 0) return null;

        // With counts of oak 3 and pine 1 the weights are 9 and 1, for a total of 10; a pick from
        // 0 to 8 gives oak and 9 gives pine.
        int pick = entity.World.Rand.Next(total);
        foreach (var match in matches)
        {
            // When a species has several sapling blocks, one of them is chosen uniformly.
            if (pick < match.weight) return match.blocks.Count == 1 ? match.blocks[0] :
                match.blocks[entity.World.Rand.Next(match.blocks.Count)];
            pick -= match.weight;
        }
        return null;
    }
}
