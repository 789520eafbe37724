// Stand-in for the game's API (not the game): task AI, AI tasks and a straight-line path traverser.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public delegate bool ActionBoolReturn<T>(T t);

    public abstract class AiTaskBase : Vintagestory.GameContent.IAiTask
    {
        protected EntityAgent entity;
        protected Vintagestory.GameContent.PathTraverser pathTraverser;
        public int Slot { get; }
        public float Priority { get; }
        public AiTaskBase(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        {
            this.entity = entity;
            pathTraverser = entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorTaskAI>()?.PathTraverser;
            Slot = taskConfig["slot"].AsInt(0);
            Priority = taskConfig["priority"].AsFloat(1);
        }
        public abstract bool ShouldExecute();
        public virtual void StartExecute() { }
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute(bool cancelled) => pathTraverser?.Stop();
        public virtual bool PreconditionsSatisfied() => true;
    }

}

namespace Vintagestory.GameContent
{
    public interface IAiTask
    {
        int Slot { get; }
        float Priority { get; }
        bool ShouldExecute();
        void StartExecute();
        bool ContinueExecute(float dt);
        void FinishExecute(bool cancelled);
    }

    /// <summary>Moves its entity straight at the target and calls back when it arrives or is blocked.</summary>
    public class PathTraverser
    {
        readonly EntityAgent entity;
        Vec3d target;
        float speed, targetDistance;
        Action onGoalReached, onStuck;
        public bool Active;
        public Vec3d CurrentTarget => target;
        public PathTraverser(EntityAgent entity) { this.entity = entity; }

        /// <summary>
        /// Movement starts at once in a straight line and the call always returns true. onNoPath,
        /// searchDepth and mhdistanceTolerance are ignored. The game's traverser searches a path
        /// around obstacles off the main thread and can call onNoPath when it finds none.
        /// </summary>
        public bool NavigateTo_Async(Vec3d target, float movingSpeed, float targetDistance, Action OnGoalReached, Action OnStuck, Action onNoPath = null, int searchDepth = 999, int mhdistanceTolerance = 0)
        {
            this.target = target.Clone(); speed = movingSpeed; this.targetDistance = targetDistance;
            onGoalReached = OnGoalReached; onStuck = OnStuck; Active = true;
            return true;
        }

        public void Stop() => Active = false;

        public void OnGameTick(float dt)
        {
            if (!Active) return;
            double dx = target.X - entity.Pos.X, dz = target.Z - entity.Pos.Z;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance <= targetDistance) { Active = false; onGoalReached?.Invoke(); return; }
            double step = Math.Min(distance, speed * 60 * dt);
            double nx = entity.Pos.X + dx / distance * step, nz = entity.Pos.Z + dz / distance * step;
            var feet = new BlockPos((int)Math.Floor(nx), (int)Math.Floor(entity.Pos.Y + 0.01), (int)Math.Floor(nz), entity.Pos.Dimension);
            if (entity.World.BlockAccessor.GetBlock(feet).SideSolid[BlockFacing.UP.Index] && entity.World.BlockAccessor.GetBlock(feet.UpCopy()).SideSolid[BlockFacing.UP.Index])
            { Active = false; onStuck?.Invoke(); return; }
            entity.Pos.X = nx; entity.Pos.Z = nz;
            entity.Pos.Yaw = (float)Math.Atan2(dx, dz);
        }
    }

    public class AiTaskManager
    {
        readonly Entity entity;
        public readonly List<IAiTask> AllTasks = new();
        public readonly List<IAiTask> ActiveTasks = new();
        public event ActionBoolReturn<IAiTask> OnShouldExecuteTask;
        public AiTaskManager(Entity entity) { this.entity = entity; }

        bool Allowed(IAiTask task) => OnShouldExecuteTask == null || OnShouldExecuteTask.GetInvocationList().All(h => ((ActionBoolReturn<IAiTask>)h)(task));

        /// <summary>Continues running tasks, ends those that finish, then starts the highest-priority task of each free slot.</summary>
        public void OnGameTick(float dt)
        {
            foreach (var task in ActiveTasks.ToArray())
                if (!task.ContinueExecute(dt)) { ActiveTasks.Remove(task); task.FinishExecute(false); }
            foreach (var task in AllTasks.OrderByDescending(t => t.Priority))
            {
                if (ActiveTasks.Contains(task)) continue;
                var running = ActiveTasks.FirstOrDefault(t => t.Slot == task.Slot);
                if (running != null && running.Priority >= task.Priority) continue;
                if (!task.ShouldExecute() || !Allowed(task)) continue;
                if (running != null) { ActiveTasks.Remove(running); running.FinishExecute(true); }
                ActiveTasks.Add(task);
                task.StartExecute();
            }
        }

        public void StopTasks()
        {
            foreach (var task in ActiveTasks.ToArray()) { ActiveTasks.Remove(task); task.FinishExecute(true); }
        }
    }

    public class EntityBehaviorTaskAI : EntityBehavior
    {
        public AiTaskManager TaskManager;
        public PathTraverser PathTraverser;
        public EntityBehaviorTaskAI(Entity entity) : base(entity) { }
        public override string PropertyName() => "taskai";
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            TaskManager = new AiTaskManager(entity);
            PathTraverser = new PathTraverser((EntityAgent)entity);
            var registry = (GameStub.ClassRegistry)entity.World.ClassRegistry;
            foreach (var token in attributes["aitasks"].AsArray<Newtonsoft.Json.Linq.JToken>(Array.Empty<Newtonsoft.Json.Linq.JToken>()))
            {
                var config = new JsonObject(token);
                TaskManager.AllTasks.Add(registry.CreateAiTask(config["code"].AsString(), (EntityAgent)entity, config, attributes));
            }
        }
        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            PathTraverser.OnGameTick(deltaTime);
            TaskManager.OnGameTick(deltaTime);
        }
    }

    /// <summary>The game's plain wander task: after a pause, walks to a random spot a few blocks away.</summary>
    public class AiTaskWander : AiTaskBase
    {
        const int PauseMs = 5000;
        const double MaxDistance = 5;
        readonly float moveSpeed;
        long nextWanderMs;
        public AiTaskWander(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            moveSpeed = taskConfig["movespeed"].AsFloat(0.03f);
            nextWanderMs = entity.World.ElapsedMilliseconds + PauseMs;
        }
        public override bool ShouldExecute() => entity.World.ElapsedMilliseconds >= nextWanderMs;
        public override void StartExecute()
        {
            // Any direction is taken, 2.5 to 5 blocks away, with no check that the spot can be
            // reached, and the pause is fixed at 5 seconds. The game's wander task reads its range
            // and chance from its config.
            double angle = entity.World.Rand.NextDouble() * 2 * Math.PI, distance = MaxDistance * (0.5 + entity.World.Rand.NextDouble() / 2);
            var target = new Vec3d(entity.Pos.X + Math.Sin(angle) * distance, entity.Pos.Y, entity.Pos.Z + Math.Cos(angle) * distance);
            pathTraverser.NavigateTo_Async(target, moveSpeed, 0.5f, null, null);
        }
        public override bool ContinueExecute(float dt) => pathTraverser.Active;
        public override void FinishExecute(bool cancelled)
        {
            base.FinishExecute(cancelled);
            nextWanderMs = entity.World.ElapsedMilliseconds + PauseMs;
        }
    }

    public static class ApiTaskAdditions
    {
        public static void RegisterAiTask<T>(this ICoreServerAPI sapi, string code) where T : AiTaskBase
            => ((GameStub.ClassRegistry)sapi.World.ClassRegistry).AiTasks[code] = typeof(T);
    }
}
