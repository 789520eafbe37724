/*
 * Runs on both client and server at startup and maps the class codes that asset files name to this
 * mod's C# types: entity behaviours, an entity class, block entities, a block entity behaviour, a
 * block and an item. AI task types are registered only on the server.
 */
using LorriVel.Commands;
using LorriVel.Flight;
using LorriVel.Flight.Behavior;
using LorriVel.Nesting;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel;

/// <summary>
/// Registers the mod's behaviours, entity, block and item classes. AI tasks exist only on the
/// server.
/// </summary>
public class LorriVelRegistration : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        // Keeps the ModSystem base start-up before the mod's own registrations.
        base.Start(api);
        // Each code string here must match the code used in the asset files exactly, or those
        // assets will not find their class.
        api.RegisterEntityBehaviorClass("fswentitylight", typeof(BehaviorEntityLight));
        api.RegisterEntityBehaviorClass("griffonfeathervariant", typeof(BehaviorGriffonFeathers));
        api.RegisterEntityBehaviorClass("griffongrowthsize", typeof(BehaviorGriffonGrowthSize));
        api.RegisterEntityBehaviorClass("griffonmarkings", typeof(BehaviorGriffonMarkings));
        api.RegisterEntityBehaviorClass("plantSapling", typeof(BehaviorPlantSapling));
        api.RegisterEntityBehaviorClass("griffonnestshelldrop", typeof(GriffonNestShellDrop));
        api.RegisterEntityBehaviorClass("fswegg", typeof(EntityBehaviorFswEgg));
        api.RegisterEntityBehaviorClass("fsweggreproduction", typeof(EntityBehaviorFswReproduction));
        api.RegisterEntityBehaviorClass("griffongrow", typeof(BehaviorGriffonGrow));
        api.RegisterEntityBehaviorClass("direwolfrideable", typeof(DirewolfRideable));
        api.RegisterEntityBehaviorClass("fswflight", typeof(BehaviorFlight));
        // Registers an entity class rather than a behaviour, so assets choose it through their
        // entity class field.
        api.RegisterEntity("FlyingEntityAgent", typeof(FlyingEntityAgent));
        api.RegisterBlockEntityClass("AnimalNestLarge", typeof(BlockEntityAnimalNestLarge));
        api.RegisterBlockEntityClass("FswBreedingNest", typeof(BlockEntityFswBreedingNest));
        api.RegisterBlockEntityBehaviorClass("GriffonNestClutch", typeof(GriffonNestClutch));
        api.RegisterBlockClass("BlockAnimalNest", typeof(BlockAnimalNest));
        api.RegisterItemClass("ItemFswEgg", typeof(ItemFswEgg));

        // The AI task registry exists only on the server side, so these calls are skipped on the
        // client.
        if (api is ICoreServerAPI serverApi)
        {
            // The string is the task code that entity AI configs use to pick the task type.
            ApiTaskAdditions.RegisterAiTask<AiTaskGriffonGuardNest>(serverApi, "griffonguardnest");
            ApiTaskAdditions.RegisterAiTask<AiTaskFswNesting>(serverApi, "fswnesting");
            ApiTaskAdditions.RegisterAiTask<AiTaskGriffonSeekNestAndLay>(serverApi, "griffonseeknestandlay");
        }
    }
}
