/*
 * Provides a large nest that reuses hen-box behavior and accepts any agent whose nest types
 * include the block's "nestType", defaulting to "ground-large". On server initialization the
 * "largenest-empty" block is swapped for "largenest". BlockAnimalNest is a plain BlockHenbox
 * subclass with nothing added.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LorriVel
{
    public class BlockEntityAnimalNestLarge : BlockEntityHenBox
    {
        public override bool IsSuitableFor(Entity entity, string[] nestTypes)
        {
            string required = Block.Attributes?["nestType"].AsString("ground-large") ?? "ground-large";
            // Non-agent entities and a null list of nest types are rejected.
            return entity is EntityAgent && nestTypes != null && Array.IndexOf(nestTypes, required) >= 0;
        }

        public override void Initialize(ICoreAPI api)
        {
            if (api.Side == EnumAppSide.Server && Block.Code.Path == "largenest-empty")
            {
                // Replace the empty marker block with the nest block that holds eggs.
                Block eggs = api.World.GetBlock(new AssetLocation(Block.Code.Domain, "largenest"));
                // The swap is skipped if "largenest" is not registered; otherwise Block is updated
                // before base.Initialize, so the base sees the new block.
                if (eggs != null) { api.World.BlockAccessor.ExchangeBlock(eggs.Id, Pos); Block = eggs; }
            }
            base.Initialize(api);
        }
    }

    public class BlockAnimalNest : BlockHenbox {}
}
