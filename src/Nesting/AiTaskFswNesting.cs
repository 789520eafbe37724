/*
 * Drives one animal through nest work. Each search prefers brooding a full fertile nest, then
 * building or finishing a nest, then laying into a ready nest with room, and otherwise dropping
 * egg entities on the ground. ShouldExecute picks the Work mode and the nest, StartExecute places
 * or claims the nest and starts a path, ContinueExecute runs every tick (handing building to
 * ContinueBuild), and FinishExecute releases the claim. The shared fields carry the target, timers
 * and path outcome between these calls. The nest position is kept in watched attributes so later
 * runs return to the same nest.
 */
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Nesting;

/// <summary>Builds a nest, lays eggs into it or on the ground, and broods a fertile clutch.</summary>
public class AiTaskFswNesting : AiTaskBase {
    /// <summary>
    /// GroundLay spawns egg entities beside the animal instead of using a nest block.
    /// </summary>
    private enum Work { None, Build, Lay, Brood, GroundLay }

    private Work work;
    private EntityBehaviorFswReproduction reproduction;
    private NestingConfig config;
    private BlockPos nestPos;
    private string expectedBlock;
    /// <summary>
    /// constructionIndex is the current block's position in config.Construction, or -1 when it is
    /// not a stage. phase is 0 on an excursion, 1 while returning and 2 while digging at the nest.
    /// </summary>
    private int constructionIndex, phase;
    /// <summary>
    /// timer counts lay or dig seconds; travelSeconds counts time since the last Navigate and is
    /// capped at 30.
    /// </summary>
    private float timer, travelSeconds;
    /// <summary>
    /// Set by the pathfinding callbacks passed in Navigate.
    /// </summary>
    private bool reached, failed;
    /// <summary>
    /// Absolute world milliseconds before which no search, or no build attempt, is made.
    /// </summary>
    private long nextSearchMs, buildRetryMs;
    private BlockEntityFswBreedingNest nest;

    public AiTaskFswNesting(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig) { }

    public override bool ShouldExecute() {
        if (!entity.Alive || entity.Swimming || entity.GetInterface<IMountable>()?.IsBeingControlled() == true) return false;
        reproduction = entity.GetBehavior<EntityBehaviorFswReproduction>();
        if (reproduction == null || entity.World.ElapsedMilliseconds < nextSearchMs) return false;
        // Every call that passes the throttle pushes the next search 3000 ms later, so the area
        // scans below run at most every three seconds.
        nextSearchMs = entity.World.ElapsedMilliseconds + 3000;
        config = reproduction.Config;
        if (config == null || !config.AssetsExist(entity.World)) return false;
        work = Work.None;
        // FindNest(false) only returns ready nests with room, so laying into a nest is tried only
        // when brooding and building are not possible.
        nest = FindNest(true);
        if (nest != null) work = Work.Brood;
        else if (reproduction.CanBuild && TryPrepareBuild()) work = Work.Build;
        else if (reproduction.Remaining > 0) { nest = FindNest(false); work = nest != null ? Work.Lay : Work.GroundLay; }
        if (work == Work.None) return false;
        var flight = entity.GetBehavior<BehaviorFlight>();
        // Flight is told to hold ground even when the task will not start, and the task starts
        // only while the animal stands on the ground and is not flying.
        flight?.HoldGroundForNesting();
        return entity.OnGround && flight?.IsFlying != true;
    }

    public override void StartExecute() {
        base.StartExecute();
        timer = travelSeconds = 0;
        reached = failed = false;
        if (work == Work.Build) {
            if (nest == null) {
                // A new nest is placed only if the site is still free and fewer than MaxNests
                // nests are near the animal. It starts as the first construction stage, and its
                // position is saved.
                if (!CanPlace(nestPos) || CountNests() >= config.MaxNests) { failed = true; return; }
                var block = entity.World.GetBlock(new AssetLocation(config.Construction[0]));
                entity.World.BlockAccessor.SetBlock(block.Id, nestPos);
                nest = entity.World.BlockAccessor.GetBlockEntity(nestPos) as BlockEntityFswBreedingNest;
                SaveNestPosition();
            }
            if (nest == null || !nest.Claim(entity)) { failed = true; return; }
            // IndexOf gives -1 when the block is not a construction stage, which makes
            // ContinueBuild stop at once.
            constructionIndex = System.Array.IndexOf(config.Construction, nest.Block.Code.ToString());
            expectedBlock = nest.Block.Code.ToString(); phase = 0; StartExcursion(); return;
        }
        // Ground laying happens where the animal stands, so no path is started.
        if (work == Work.GroundLay) { nest = null; reached = true; return; }
        if (nest == null || !nest.Claim(entity)) { failed = true; return; }
        nestPos = nest.Pos.Copy();
        Navigate(nestPos.ToVec3d().Add(0.5, 0, 0.5), 1.2f);
    }

    public override bool ContinueExecute(float dt) {
        // failed comes from StartExecute or the path callback. A failed build also blocks new
        // build attempts for 30000 ms.
        if (failed) { if (work == Work.Build) buildRetryMs = entity.World.ElapsedMilliseconds + 30000; return false; }
        if (!entity.Alive || entity.Swimming || entity.GetInterface<IMountable>()?.IsBeingControlled() == true) return false;
        entity.GetBehavior<BehaviorFlight>()?.HoldGroundForNesting();
        if (!entity.OnGround) return false;
        if (work != Work.GroundLay) {
            var current = entity.World.BlockAccessor.GetBlockEntity(nestPos) as BlockEntityFswBreedingNest;
            // Ends the task if the nest block entity at nestPos was replaced or removed, no longer
            // matches the configured nest blocks, or refuses the claim this tick.
            if (current != nest || !config.Matches(current?.Block) || !nest.Claim(entity)) return false;
        }
        if (work == Work.Build) return ContinueBuild(dt);
        if (work != Work.GroundLay && !AtNest()) {
            travelSeconds += dt;
            // Travel continues only while the path has not ended and 30 seconds have not passed. A
            // path that reports reached while the animal is still out of reach ends the task.
            return !reached && travelSeconds < 30;
        }
        pathTraverser.Stop(); entity.ServerControls.StopAllMovement();
        if (nestPos != null && work != Work.GroundLay) FaceNest();
        entity.AnimManager?.StartAnimation(config.BroodAnimation);
        if (work == Work.Brood) {
            // Brooding lasts while the nest stays ready and full, and Brood is called on every
            // tick.
            if (!nest.Ready || !nest.Full) return false;
            nest.Brood(entity);
            return true;
        }
        if (reproduction.Remaining <= 0 || (nest != null && (!nest.Ready || nest.Full))) return false;
        timer += dt;
        // One egg per LaySeconds: with LaySeconds 4 and 0.5 s ticks, the eighth tick lays.
        if (timer < config.LaySeconds) return true;
        timer = 0;
        var stack = reproduction.MakeEgg();
        // If creating or placing the egg fails, the task ends and EggLaid is not called.
        if (stack == null || !(work == Work.GroundLay ? SpawnGroundEgg(stack) : nest.TryAddEgg(stack))) return false;
        reproduction.EggLaid();
        return reproduction.Remaining > 0 && (nest == null || !nest.Full);
    }

    private bool ContinueBuild(float dt) {
        // Stops if the nest is not at a known stage or its block changed since the last stage was
        // placed.
        if (constructionIndex < 0 || nest.Block.Code.ToString() != expectedBlock) return false;
        travelSeconds += dt;
        // travelSeconds is reset by each Navigate, so the return leg and the digging after it must
        // fit in 30 seconds together.
        if (travelSeconds > 30) { buildRetryMs = entity.World.ElapsedMilliseconds + 30000; return false; }
        if (phase == 0) {
            // Phase 0 waits for the excursion path to succeed and then heads back. A failed path
            // ends the task through the failed check.
            if (!reached) return true;
            phase = 1; Navigate(nestPos.ToVec3d().Add(0.5, 0, 0.5), 1.2f); return true;
        }
        if (phase == 1) {
            if (!AtNest()) return !reached;
            phase = 2; pathTraverser.Stop(); entity.ServerControls.StopAllMovement(); entity.AnimManager?.StopAnimation(config.SearchAnimation);
        }
        FaceNest(); entity.AnimManager?.StartAnimation(config.DigAnimation);
        // timer is reset in StartExcursion, so each stage digs for DigSeconds.
        timer += dt; if (timer < config.DigSeconds) return true;
        entity.AnimManager?.StopAnimation(config.DigAnimation);
        constructionIndex++;
        // With three construction codes the index goes 1, 2 and then 3. At 3 the ReadyNest block
        // is placed, and the return below ends the task.
        string nextStage = constructionIndex < config.Construction.Length ? config.Construction[constructionIndex] : config.ReadyNest;
        var block = entity.World.GetBlock(new AssetLocation(nextStage));
        if (block == null || block.Id == 0) return false;
        // nest.Block is updated to the new stage and marked dirty so the change is synced.
        entity.World.BlockAccessor.ExchangeBlock(block.Id, nestPos); nest.Block = block; nest.MarkDirty(true);
        expectedBlock = nextStage;
        if (constructionIndex >= config.Construction.Length) return false;
        phase = 0; StartExcursion();
        return true;
    }

    public override void FinishExecute(bool cancelled) {
        base.FinishExecute(cancelled);
        pathTraverser.Stop(); entity.ServerControls.StopAllMovement();
        if (config != null) {
            entity.AnimManager?.StopAnimation(config.BroodAnimation);
            entity.AnimManager?.StopAnimation(config.DigAnimation);
            entity.AnimManager?.StopAnimation(config.SearchAnimation);
        }
        // Releases the claim and restarts the three-second search delay.
        nest?.Release(entity); nextSearchMs = entity.World.ElapsedMilliseconds + 3000;
    }

    /// <summary>
    /// The saved nest position is checked first. Otherwise the nest closest by squared distance in
    /// the scanned box wins.
    /// </summary>
    private BlockEntityFswBreedingNest FindNest(bool full) {
        var saved = LoadNestPosition();
        var best = SuitableNest(saved, full);
        if (best != null) return best;
        BlockEntityFswBreedingNest nearest = null; double bestDistance = double.MaxValue;
        Scan(pos => {
            var candidate = SuitableNest(pos, full);
            if (candidate == null) return;
            var distance = candidate.Position.SquareDistanceTo(entity.Pos.XYZ);
            if (distance < bestDistance) { nearest = candidate; bestDistance = distance; }
        });
        return nearest;
    }
    private BlockEntityFswBreedingNest SuitableNest(BlockPos pos, bool full) {
        if (pos == null || pos.dimension != entity.Pos.Dimension) return null;
        // Only ready-nest blocks that are Ready, match the requested fullness and are available to
        // this entity qualify.
        if (entity.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityFswBreedingNest nest || nest.Block.Code.ToString() != config.ReadyNest || !nest.Ready || nest.Full != full || !nest.AvailableTo(entity)) return null;
        if (full) {
            var fertile = false;
            // A full nest counts as fertile if any slot's stack has a "chick" tree with a code.
            foreach (var slot in nest.Inventory) if (slot.Itemstack?.Attributes.GetTreeAttribute("chick")?.GetString("code") != null) fertile = true;
            if (!fertile) return null;
        }
        return nest;
    }

    private bool TryPrepareBuild() {
        // Returns true with nestPos set, either for a saved unfinished nest or for a free site.
        // nest stays non-null only in the first case, which tells StartExecute whether it must
        // place a block.
        nest = null; if (config.Construction.Length == 0 || entity.World.ElapsedMilliseconds < buildRetryMs) return false;
        var saved = LoadNestPosition();
        if (saved != null) {
            var block = entity.World.BlockAccessor.GetBlock(saved);
            if (config.Matches(block)) {
                // A saved ready nest means nothing is left to build.
                if (block.Code.ToString() == config.ReadyNest) return false;
                nest = entity.World.BlockAccessor.GetBlockEntity(saved) as BlockEntityFswBreedingNest;
                if (nest == null || !nest.AvailableTo(entity)) return false;
                nestPos = saved; return true;
            }
        }
        if (CountNests() >= config.MaxNests) return false;
        var origin = entity.Pos.AsBlockPos;
        // Tries 16 random directions at each radius from 2 to 5, checking heights from two above
        // to three below the animal, and takes the first free spot. For example, angle 0 at radius
        // 3 gives x+3 with the same z.
        for (var radius = 2; radius <= 5; radius++)
            for (var attempt = 0; attempt < 16; attempt++) {
                var angle = entity.World.Rand.NextDouble() * System.Math.PI * 2;
                for (var y = origin.Y + 2; y >= origin.Y - 3; y--) {
                    var candidate = new BlockPos(
                        origin.X + (int)System.Math.Round(System.Math.Cos(angle) * radius), y,
                        origin.Z + (int)System.Math.Round(System.Math.Sin(angle) * radius), entity.Pos.Dimension);
                    if (CanPlace(candidate)) { nestPos = candidate; return true; }
                }
            }
        // When no site is found, building is not retried for 30 seconds.
        buildRetryMs = entity.World.ElapsedMilliseconds + 30000;
        return false;
    }
    private bool CanPlace(BlockPos pos) {
        var accessor = entity.World.BlockAccessor;
        // A site needs air at it and above it, no fluid, and a block below whose top face is
        // solid.
        return accessor.GetBlock(pos).Id == 0 && accessor.GetBlock(pos.UpCopy(1)).Id == 0 &&
            accessor.GetBlock(pos, BlockLayersAccess.Fluid).Id == 0 &&
            accessor.GetBlock(pos.DownCopy(1)).SideSolid[BlockFacing.UP.Index];
    }
    private int CountNests() { var count = 0; Scan(pos => { if (config.Matches(entity.World.BlockAccessor.GetBlock(pos))) count++; }); return count; }
    /// <summary>
    /// Visits every position within SearchRadius horizontally and 3 vertically. With radius 8 that
    /// is 17 × 7 × 17 = 2023 positions per scan.
    /// </summary>
    private void Scan(System.Action<BlockPos> action) {
        var origin = entity.Pos.AsBlockPos;
        for (var x = origin.X - config.SearchRadius; x <= origin.X + config.SearchRadius; x++)
            for (var y = origin.Y - 3; y <= origin.Y + 3; y++)
                for (var z = origin.Z - config.SearchRadius; z <= origin.Z + config.SearchRadius; z++)
                    action(new BlockPos(x, y, z, entity.Pos.Dimension));
    }
    private void SaveNestPosition() {
        var tree = new TreeAttribute();
        // The position is stored as a tree of ints, and the path is marked dirty so the watched
        // attribute syncs.
        tree.SetInt("x", nestPos.X); tree.SetInt("y", nestPos.Y); tree.SetInt("z", nestPos.Z); tree.SetInt("dimension", nestPos.dimension);
        entity.WatchedAttributes[EntityBehaviorFswReproduction.NestPosKey] = tree;
        entity.WatchedAttributes.MarkPathDirty(EntityBehaviorFswReproduction.NestPosKey);
    }
    private BlockPos LoadNestPosition() {
        var tree = entity.WatchedAttributes.GetTreeAttribute(EntityBehaviorFswReproduction.NestPosKey);
        // A saved position from another dimension is ignored.
        if (tree == null || tree.GetInt("dimension") != entity.Pos.Dimension) return null;
        return new BlockPos(tree.GetInt("x"), tree.GetInt("y"), tree.GetInt("z"), tree.GetInt("dimension"));
    }
    private void StartExcursion() {
        // The distance is uniform between ExcursionMin and ExcursionMax in a random direction
        // around the nest centre. Resetting timer here also resets the dig timer.
        timer = 0; var distance = config.ExcursionMin + entity.World.Rand.NextDouble() * (config.ExcursionMax - config.ExcursionMin);
        var angle = entity.World.Rand.NextDouble() * System.Math.PI * 2;
        entity.AnimManager?.StartAnimation(config.SearchAnimation);
        Navigate(new Vec3d(nestPos.X + .5 + System.Math.Cos(angle) * distance, nestPos.Y, nestPos.Z + .5 + System.Math.Sin(angle) * distance), 0.7f);
    }
    private void Navigate(Vec3d target, float tolerance) {
        reached = failed = false; travelSeconds = 0;
        // The callbacks set reached or failed later, and the Continue methods read them.
        pathTraverser.NavigateTo_Async(target, config.MoveSpeed, tolerance, () => reached = true, () => failed = true);
    }
    /// <summary>
    /// Distance is measured from the centre of the nest block, with a reach of 1.55.
    /// </summary>
    private bool AtNest() => NestingRules.WithinReach(entity.Pos.X - nestPos.X - .5, entity.Pos.Y - nestPos.Y, entity.Pos.Z - nestPos.Z - .5, 1.55);
    /// <summary>
    /// Atan2 of the x offset over the z offset gives the yaw facing the nest centre.
    /// </summary>
    private void FaceNest() => entity.Pos.Yaw = (float)System.Math.Atan2(nestPos.X + .5 - entity.Pos.X, nestPos.Z + .5 - entity.Pos.Z);

    private bool SpawnGroundEgg(ItemStack stack) {
        var properties = entity.World.GetEntityType(new AssetLocation(config.EggEntity));
        var egg = properties == null ? null : entity.World.ClassRegistry.CreateEntity(properties);
        if (egg == null) return false;
        // Spreads eggs in a circle around the animal. With ClutchSize 4, the egg laid at Remaining
        // 4 goes to angle 0 and the one at Remaining 3 goes to 90°, each 0.45 blocks out.
        var angle = (config.ClutchSize - reproduction.Remaining) * System.Math.PI * 2 / config.ClutchSize;
        egg.Pos.SetFrom(entity.Pos);
        egg.Pos.SetPos(entity.Pos.X + System.Math.Cos(angle) * .45, entity.Pos.Y + .05, entity.Pos.Z + System.Math.Sin(angle) * .45);
        egg.Pos.Motion.Set(0, 0, 0);
        // The chick data from the egg stack is copied onto the egg entity.
        egg.WatchedAttributes[EntityBehaviorFswEgg.ChickKey] = stack.Attributes["chick"].Clone();
        entity.World.SpawnEntity(egg);
        return true;
    }
}
