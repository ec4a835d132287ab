/*
 * Keeps a Unity scene in step with the simulation world owned by the runner. Entity add and remove
 * events build and tear down each entity's model, pick colliders, particle emitter, status lamp,
 * train cars and animated project part. Every simulation step re-derives belt item targets and
 * lamp states, and rebuilds power and signal cables when their version counters change. LateUpdate
 * then does the purely visual work each frame: interpolating items, the day-night look, drones,
 * stars, night lights and reflections. Per-entity dictionaries keyed by entity id hold the pieces,
 * so removal must clear each one. Picking relies on trigger colliders on one layer, resolved
 * through collider lookups.
 */
using System.Collections.Generic;
using FenraTix.Building.Visuals;
using FenraTix.Game;
using FenraTix.Networking;
using FenraTix.Simulation;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using UnityEngine;

namespace FenraTix.Building
{
    /// <summary>
    /// Mirror of <see cref="SimWorld"/>: one view per entity, one small view per belt
    /// item, recycled through pools.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The simulation owns the numbers and nobody else writes them. Views are read-only,
    /// rebuilt from the simulation's events, and belt items interpolate between the last
    /// two simulation steps.
    /// </para>
    /// <para>
    /// View objects are positioned from the simulation's <b>integer</b> grid through
    /// <see cref="GridMath"/>.
    /// </para>
    /// </remarks>
    [DefaultExecutionOrder(50)]
    [DisallowMultipleComponent]
    public sealed class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Lift above the belt surface, added to the interpolated ramp height of every belt item in
        /// UpdateItems.
        /// </summary>
        private const float ItemHeight = 0.25f;

        /// <summary>
        /// Source of the world, the Stepped event, the interpolation alpha, the network session and
        /// the local player id; HasReferences requires it.
        /// </summary>
        [SerializeField] private SimulationRunner _runner;

        [Tooltip("Opaque URP Lit material; the model palette is made of copies of it.")]
        [SerializeField] private Material _buildingMaterial;

        [Tooltip("Emissive URP Lit material, for fire, ports and status lights.")]
        [SerializeField] private Material _glowMaterial;

        [Tooltip("Transparent URP Lit material for placement previews.")]
        [SerializeField] private Material _ghostMaterial;

        // Item views are pooled per item type.
        private readonly Dictionary<long, GameObject> _entityViews = new Dictionary<long, GameObject>();
        /// <summary>
        /// Only entities whose model has a direct "StatusLamp" child get an entry. The cached Shown
        /// status also drives IsWorking and the night-light candidates.
        /// </summary>
        private readonly Dictionary<long, LampView> _lamps = new Dictionary<long, LampView>();
        /// <summary>
        /// Keyed by the belt item's own id, not by its conveyor, so an item that moves from one
        /// belt onto the next keeps its view and its interpolation history.
        /// </summary>
        private readonly Dictionary<long, ItemView> _items = new Dictionary<long, ItemView>();
        /// <summary>
        /// Views of items that left the belts are parked here inactive and reused by Rent for the
        /// same item type.
        /// </summary>
        private readonly Dictionary<ItemType, Stack<Transform>> _itemPools = new Dictionary<ItemType, Stack<Transform>>();
        /// <summary>
        /// Scratch list reused each step, so stale ids are collected first and removed afterwards
        /// instead of changing _items while enumerating it.
        /// </summary>
        private readonly List<long> _staleItems = new List<long>();
        private readonly List<GameObject> _cables = new List<GameObject>();
        /// <summary>
        /// Compared with PowerSystem.Version; cable objects are destroyed and rebuilt only when the
        /// two differ.
        /// </summary>
        private int _cableVersion = -1;
        /// <summary>
        /// Sphere trigger on a cable point, mapped to the entity and the point index it stands for.
        /// </summary>
        private readonly Dictionary<Collider, (Entity entity, int point)> _pointColliders = new Dictionary<Collider, (Entity, int)>();
        /// <summary>
        /// Box trigger on a cable object, mapped to the power link it draws.
        /// </summary>
        private readonly Dictionary<Collider, CableLink> _cableColliders = new Dictionary<Collider, CableLink>();
        private readonly List<Collider> _staleColliders = new List<Collider>();
        /// <summary>
        /// Together with _pickBoxes, a two-way map between an entity and its pick box, so a ray hit
        /// resolves to an entity and removal finds the collider from the id.
        /// </summary>
        private readonly Dictionary<Collider, Entity> _pickEntities = new Dictionary<Collider, Entity>();
        private readonly Dictionary<long, Collider> _pickBoxes = new Dictionary<long, Collider>();
        /// <summary>
        /// Two extra car objects per train, placed on the cells of the train's trail behind the
        /// engine.
        /// </summary>
        private readonly Dictionary<long, List<GameObject>> _trainCars = new Dictionary<long, List<GameObject>>();
        /// <summary>
        /// The "Dropship" or "ArrayTower" child of a project's model, animated every frame by
        /// UpdateProjects.
        /// </summary>
        private readonly Dictionary<long, (Entity entity, Transform part)> _projectParts = new Dictionary<long, (Entity, Transform)>();

        private BuildingViewFactory _factory;
        /// <summary>
        /// Built lazily and only when all references are set, so it stays null while any is
        /// missing. Awake forces creation before any entity event can use it.
        /// </summary>
        public BuildingViewFactory Factory
        {
            get
            {
                if (_factory == null && HasReferences)
                {
                    _factory = new BuildingViewFactory(
                        _buildingMaterial, _glowMaterial, _ghostMaterial, transform);
                }
                return _factory;
            }
        }

        /// <summary>
        /// Cached so OnDisable unsubscribes from the same world it subscribed to.
        /// </summary>
        private SimWorld _world;
        /// <summary>
        /// Incremented once per simulation step. Each item view seen on a belt that step is stamped
        /// with it, and unstamped views are swept.
        /// </summary>
        private int _stepStamp;
        /// <summary>
        /// Layer 2 is Unity's built-in Ignore Raycast layer, so default-mask raycasts skip these
        /// triggers. The queries here pass the explicit mask 1 &lt;&lt; PickLayer to reach them.
        /// </summary>
        private const int PickLayer = 2;
        private const float PointPickRadius = 0.3f;
        private const float CablePickThickness = 0.3f;
        private BuildingIcons _icons;
        /// <summary>
        /// Created on first access from the factory and disposed in OnDestroy.
        /// </summary>
        public BuildingIcons Icons => _icons ?? (_icons = new BuildingIcons(Factory));

        private bool HasReferences =>
            _runner != null && _buildingMaterial != null && _glowMaterial != null && _ghostMaterial != null;

        /// <summary>
        /// With a reference missing, the component disables itself here, so OnEnable and
        /// LateUpdate, which dereference the runner and the factory, never run.
        /// </summary>
        private void Awake()
        {
            if (!HasReferences)
            {
                Debug.LogError($"{name}: references are missing. Run Tools > Setup > Create Startup Scenes.", this);
                enabled = false;
                return;
            }

            // Build the palette now rather than under the first entity.
            _ = Factory;
        }

        /// <summary>
        /// Subscribes before the catch-up loop, so entities added after this point arrive through
        /// the event and those already present are built by the loop.
        /// </summary>
        private void OnEnable()
        {
            _world = _runner.World;
            _world.EntityAdded += OnEntityAdded;
            _world.EntityRemoved += OnEntityRemoved;
            _world.ConveyorShapeChanged += OnConveyorShapeChanged;
            _runner.Stepped += OnStepped;

            // Entities may already exist if the simulation ran before the view was
            // enabled (the loaded map, for instance).
            foreach (Entity entity in _world.Entities)
            {
                // OnDisable leaves existing views in place, so after a re-enable this check keeps
                // already-built entities from getting a second view.
                if (!_entityViews.ContainsKey(entity.Id))
                {
                    OnEntityAdded(entity);
                }
            }
        }

        /// <summary>
        /// Only unsubscribes; entity views, item views and cables stay in the scene.
        /// </summary>
        private void OnDisable()
        {
            if (_world != null)
            {
                _world.EntityAdded -= OnEntityAdded;
                _world.EntityRemoved -= OnEntityRemoved;
                _world.ConveyorShapeChanged -= OnConveyorShapeChanged;
                _world = null;
            }

            if (_runner != null)
            {
                _runner.Stepped -= OnStepped;
            }
        }

        /// <summary>
        /// Releases the day-night state, the icons and the factory; the icons and factory may never
        /// have been created, hence the null checks.
        /// </summary>
        private void OnDestroy()
        {
            _dayNight.Dispose();
            _icons?.Dispose();
            _factory?.Dispose();
        }

        /// <summary>Named, per-game playerprefs key for the drone's headlamp.</summary>
        private const string DroneLampPrefsKey = "WellaVel.DroneLamp";

        private Light _droneLamp;
        private CameraRigController _cameraRig;
        private GameObject _drone;
        /// <summary>
        /// Rotor transforms handed back by the factory with the local drone; spun every frame.
        /// </summary>
        private Transform[] _rotors;
        private MeshRenderer _droneLens;
        /// <summary>
        /// Colour the current local drone was built with; a different colour from the world
        /// rebuilds it.
        /// </summary>
        private int _dronePaint;
        /// <summary>
        /// Unscaled time of the next pose broadcast, so sending keeps its pace whatever
        /// Time.timeScale is.
        /// </summary>
        private float _nextPoseSend;
        private GameObject _stars;
        private Material _starMaterial;
        /// <summary>
        /// Shader property id looked up once, for setting the star material's emission each frame.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// A fixed set of ten point lights is created once and re-pointed at the nearest candidates
        /// within 70 horizontal units of the camera focus.
        /// </summary>
        private const int NightLightCount = 10;
        private const float NightLightRange = 70f;
        private readonly List<Light> _nightLights = new List<Light>();
        /// <summary>
        /// Rebuilt at each placement; the lowest Score wins a light. Kept between placements so
        /// every frame can rescale intensities from it.
        /// </summary>
        private readonly List<(float Score, Vector3 Position, Color Colour, float Range, float Intensity)> _lightCandidates =
            new List<(float, Vector3, Color, float, float)>();
        private float _nextLightPlacing;
        private ReflectionProbe _probe;
        private float _nextProbeRender;

        private readonly List<GameObject> _signalCables = new List<GameObject>();
        private int _signalVersion = -1;

        private FenraTix.Building.Visuals.FactoryParticles _particles;

        /// <summary>
        /// Darkness value from the day-night state; the thresholds in the update methods below read
        /// it as rising toward 1 with night.
        /// </summary>
        public float Night => _dayNight.Night;
        private readonly DayNightView _dayNight = new DayNightView();
        private readonly Dictionary<int, int> _otherPaints = new Dictionary<int, int>();
        private readonly Dictionary<int, GameObject> _otherDrones = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, Transform[]> _otherRotors = new Dictionary<int, Transform[]>();
        private readonly List<int> _goneDrones = new List<int>();

        /// <summary>
        /// The class's execution order of 50 makes this run after components with the default order
        /// of 0 in the same frame. UpdateDroneLamp is called first because it finds the camera rig
        /// that the drone, night lights and reflections then depend on.
        /// </summary>
        private void LateUpdate()
        {
            SimWorld w = _runner.World;
            // Day-night is applied before the factory reads Night, so materials ticked this frame
            // see the current darkness.
            _dayNight.Apply(w.TimeOfDayPermille, w.DaylightPermille);
            _factory.Night = _dayNight.Night;
            _factory.Tick(Time.time);
            // Particles are purely visual and follow the camera.
            if (_particles == null)
            {
                // Created here or in OnEntityAdded, whichever runs first, because entities can
                // exist before the first frame.
                _particles = new FactoryParticles(_factory.CreateParticle);
            }
            Camera eye = Camera.main;
            // Particles are simulated around the camera position, or the origin when there is no
            // main camera. The callback lets emitters of stopped machines fall quiet.
            _particles.Tick(Time.deltaTime,
                eye != null ? eye.transform.position : Vector3.zero,
                id => IsWorking(id));
            UpdateDroneLamp();
            UpdateDrone();
            UpdateOtherDrones();
            UpdateNightSky(eye);
            UpdateNightLights();
            UpdateReflections();

            // Belt items interpolate between the two simulation steps they span.
            UpdateTrains();
            UpdateProjects();
            // Fraction of the way from the last simulation step to the next. LerpUnclamped lets an
            // alpha above 1 extrapolate rather than stop. Example: Previous (0,0,0), Current
            // (1,0,0), alpha 0.5 gives (0.5,0,0).
            float alpha = _runner.InterpolationAlpha;
            foreach (ItemView view in _items.Values)
            {
                view.Transform.SetPositionAndRotation(
                    Vector3.LerpUnclamped(view.Previous, view.Current, alpha),
                    Quaternion.SlerpUnclamped(view.PreviousRotation, view.CurrentRotation, alpha));
            }
        }

        /// <summary>
        /// Called for new entities, for the catch-up in OnEnable and, after a removal, for
        /// conveyors that changed shape. Any earlier view entry under the same id is overwritten.
        /// </summary>
        private void OnEntityAdded(Entity entity)
        {
            // Rails take their shape from the neighbouring rails already placed.
            GameObject view = _factory.CreateEntityView(
                entity, _runner.World.Map, entity is RailEntity ? RailMask(entity.Origin) : 0);
            // A rail's own mask comes from its neighbours above; the neighbours are then rebuilt
            // so they connect back to it.
            _entityViews[entity.Id] = view;
            if (entity is RailEntity)
            {
                RefreshRailsAround(entity.Origin);
            }

            // Transform.Find without a path looks only at direct children, so a part nested deeper
            // is not animated.
            Transform project = view.transform.Find("Dropship") ?? view.transform.Find("ArrayTower");
            if (project != null)
            {
                _projectParts[entity.Id] = (entity, project);
            }

            // Every train gets exactly two cars, whether or not its trail is long enough to show
            // them.
            if (entity is TrainEntity)
            {
                var cars = new List<GameObject>();
                for (int i = 0; i < 2; i++)
                {
                    cars.Add(_factory.CreateTrainCar());
                }
                _trainCars[entity.Id] = cars;
            }

            if (_particles == null)
            {
                _particles = new FactoryParticles(_factory.CreateParticle);
            }
            Transform smoke = view.transform.Find("Smoke");
            Transform steam = view.transform.Find("Steam");
            Transform sparks = view.transform.Find("Sparks");
            if (smoke != null || steam != null || sparks != null)
            {
                // One emitter, of the first kind the model has.
                _particles.Add(entity.Id, smoke ?? steam ?? sparks,
                    smoke != null ? FactoryParticles.Smoke : (steam != null ? FactoryParticles.Steam : FactoryParticles.Sparks));
            }

            Transform lamp = view.transform.Find("StatusLamp");
            if (lamp != null)
            {
                // Keyed by entity id; the renderer is the lamp's own mesh, whose material
                // UpdateLamps swaps on status changes.
                _lamps[entity.Id] = new LampView(entity, lamp.GetComponent<MeshRenderer>());
            }

            AddPickBox(entity, view);

            // One collider per cable point, named "CablePoint0", "CablePoint1", .. so
            // a ring near another can still be singled out on its own.
            for (int i = 0; i < entity.Definition.CablePoints; i++)
            {
                // Cable points without a matching child in the model are skipped, and
                // CablePointPosition then falls back to the footprint centre for them.
                Transform point = view.transform.Find(BuildingModels.CablePointName(i));
                if (point == null)
                {
                    continue;
                }

                // Moved to the pick layer so the masked raycasts in TryPickCable reach the ring.
                point.gameObject.layer = PickLayer;
                // A sphere, so it is the same size from whichever way it is aimed at.
                var collider = point.gameObject.AddComponent<SphereCollider>();
                collider.isTrigger = true;
                collider.radius = PointPickRadius;
                // These colliders live on children of the view, so destroying the view destroys
                // them too; OnEntityRemoved still clears this map by entity.
                _pointColliders[collider] = (entity, i);
            }
        }

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame and takes every child of the view
        /// with it, including the pick box and point spheres. The maps that point at those children
        /// are cleaned by hand below.
        /// </summary>
        private void OnEntityRemoved(Entity entity)
        {
            if (_entityViews.TryGetValue(entity.Id, out GameObject view))
            {
                Object.Destroy(view);
                _entityViews.Remove(entity.Id);
                _lamps.Remove(entity.Id);
            }

            _particles?.Remove(entity.Id);

            if (_pickBoxes.TryGetValue(entity.Id, out Collider box))
            {
                _pickEntities.Remove(box);
                _pickBoxes.Remove(entity.Id);
            }

            _projectParts.Remove(entity.Id);

            if (_trainCars.TryGetValue(entity.Id, out List<GameObject> cars))
            {
                cars.ForEach(Object.Destroy);
                _trainCars.Remove(entity.Id);
            }

            // Neighbours are rebuilt only when the world no longer reports this entity at its
            // origin, so their masks drop the connection to it.
            if (entity is RailEntity && _runner.World.EntityAt(entity.Origin) != entity)
            {
                RefreshRailsAround(entity.Origin);
            }

            // Matching point colliders are gathered first, since removing from the dictionary
            // while enumerating it would invalidate the enumerator.
            _staleColliders.Clear();
            foreach (KeyValuePair<Collider, (Entity entity, int point)> pair in _pointColliders)
            {
                if (pair.Value.entity == entity)
                {
                    _staleColliders.Add(pair.Key);
                }
            }

            foreach (Collider collider in _staleColliders)
            {
                _pointColliders.Remove(collider);
            }
        }

        /// <summary>
        /// Picks against the whole visual footprint, not the authored collider, so a
        /// building can be clicked wherever it can be seen.
        /// </summary>
        private void AddPickBox(Entity entity, GameObject view)
        {
            MeshRenderer[] renderers = view.GetComponentsInChildren<MeshRenderer>();
            if (renderers.Length == 0)
            {
                return;
            }

            // Starting from the first renderer's bounds rather than a default Bounds keeps the
            // world origin out of the union.
            Bounds bounds = renderers[0].bounds;
            foreach (MeshRenderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }

            // A box collider around the renderers' world-space bounds.
            var box = new GameObject("Pick") { layer = PickLayer };
            box.transform.SetParent(view.transform, false);
            box.transform.SetPositionAndRotation(bounds.center, Quaternion.identity);

            // A BoxCollider's SIZE is unscaled, so dividing absorbs the view's scale.
            Vector3 scale = view.transform.lossyScale;
            var collider = box.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // Example: bounds 4 units wide under a lossy x scale of 2 gives a local size of 2,
            // which scales back to 4 in the world. The 0.0001 floor avoids dividing by a zero
            // scale.
            collider.size = new Vector3(
                bounds.size.x / Mathf.Max(0.0001f, scale.x),
                bounds.size.y / Mathf.Max(0.0001f, scale.y),
                bounds.size.z / Mathf.Max(0.0001f, scale.z));

            _pickEntities[collider] = entity;
            _pickBoxes[entity.Id] = collider;
        }

        /// <summary>The nearest entity whose pick box the ray hits.</summary>
        public bool TryPickEntity(Ray ray, out Entity entity)
        {
            entity = null;
            float best = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(ray, 5000f, 1 << PickLayer, QueryTriggerInteraction.Collide))
            {
                if (hit.distance < best && _pickEntities.TryGetValue(hit.collider, out Entity found))
                {
                    best = hit.distance;
                    entity = found;
                }
            }
            return entity != null;
        }

        /// <summary>Where a cable point currently is, in world space - from its own little ring
        /// when the design has one, falling back to the entity's middle.</summary>
        public Vector3 CablePointPosition(Entity entity, int point)
        {
            // Out-of-range indices are clamped onto the last or first ring: with 3 points, index 5
            // reads "CablePoint2". Without a ring, poles use their cable height and other entities
            // a fixed 1.5.
            int points = entity.Definition.CablePoints;
            if (points > 0 && _entityViews.TryGetValue(entity.Id, out GameObject view))
            {
                Transform marker = view.transform.Find(
                    BuildingModels.CablePointName(Mathf.Clamp(point, 0, points - 1)));
                if (marker != null)
                {
                    return marker.position;
                }
            }

            Vector3 center = GridMath.FootprintCenter(entity.Origin, entity.Size);
            center.y = entity is PowerPoleEntity
                ? BuildingModels.CableHeight(entity.Definition)
                : 1.5f;
            return center;
        }

        /// <summary>Picks the nearest cable point along the ray or, when there is none,
        /// the nearest cable.</summary>
        public bool TryPickCable(Ray ray, out Entity pointEntity, out int point, out CableLink? cable)
        {
            // Point spheres and cable boxes are tracked separately, each keeping its own nearest
            // hit.
            pointEntity = null;
            point = -1;
            cable = null;
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f, 1 << PickLayer, QueryTriggerInteraction.Collide);
            float nearestCableHit = float.MaxValue;
            float nearestPointHit = float.MaxValue;

            foreach (RaycastHit hit in hits)
            {
                // Checked first, so a collider found among the cable points is never tested as a
                // cable.
                if (_pointColliders.TryGetValue(hit.collider, out var found) && hit.distance < nearestPointHit)
                {
                    nearestPointHit = hit.distance;
                    pointEntity = found.entity;
                    point = found.point;
                }
                else if (_cableColliders.TryGetValue(hit.collider, out CableLink link)
                    && hit.distance < nearestCableHit)
                {
                    nearestCableHit = hit.distance;
                    cable = link;
                }
            }

            // Any point hit wins even when a cable hit was nearer along the ray.
            if (pointEntity != null)
            {
                // A ring the player can see wins over a bead behind it.
                cable = null;
                return true;
            }

            return cable.HasValue;
        }

        /// <summary>Animates the contract projects' parts: a freight array's tower grows
        /// with its phase, a dropship rises after lift-off and comes back down.</summary>
        private void UpdateProjects()
        {
            // Seconds since the last lift-off. All non-array project parts share the one lift-off
            // tick, so each dropship moves together.
            SimWorld w = _runner.World;
            float aloft = (w.Tick - w.Contracts.LastLiftOffTick) / (float)SimConstants.TicksPerSecond;
            foreach ((Entity entity, Transform part) in _projectParts.Values)
            {
                if (entity is FreightArrayEntity array)
                {
                    // Tower height scales linearly with phase: phase 0 gives 1, phase 1 gives 2.5.
                    part.localScale = new Vector3(1f, 1f + array.Phase * 1.5f, 1f);
                }
                else if (w.Contracts.LastLiftOffTick >= 0 && aloft < 6f)
                {
                    // Triangle profile over six seconds, squared for easing. Example: aloft 1.5
                    // gives h 1.5 and height 0.32 + 9 = 9.32; the peak at 3 s is 36.32, back to
                    // 0.32 at 6 s.
                    float h = aloft < 3f
                        ? aloft : 6f - aloft;
                    part.localPosition = new Vector3(0f, 0.32f + h * h * 4f, 0f);
                }
                else
                {
                    // Resting height, used before any lift-off (a negative tick) and once six
                    // seconds have passed.
                    part.localPosition = new Vector3(0f, 0.32f, 0f);
                }
            }
        }
        /// <summary>
        /// One flag per orthogonal neighbour that is a rail; the factory uses it to pick the rail's
        /// shape.
        /// </summary>
        private int RailMask(GridPos cell)
        {
            SimWorld w = _runner.World;
            int mask = 0;
            if (w.EntityAt(cell.Step(Direction.North)) is RailEntity) mask |= BuildingModels.RailNorth;
            if (w.EntityAt(cell.Step(Direction.East)) is RailEntity) mask |= BuildingModels.RailEast;
            if (w.EntityAt(cell.Step(Direction.South)) is RailEntity) mask |= BuildingModels.RailSouth;
            if (w.EntityAt(cell.Step(Direction.West)) is RailEntity) mask |= BuildingModels.RailWest;
            return mask;
        }

        /// <summary>Rebuilds the neighbouring rails' visuals so their shape follows the
        /// rails now around them.</summary>
        private void RefreshRailsAround(GridPos cell)
        {
            foreach (var direction in
                new[] { Direction.North, Direction.East, Direction.South, Direction.West })
            {
                if (!(_runner.World.EntityAt(cell.Step(direction)) is RailEntity rail)
                    || !_entityViews.TryGetValue(rail.Id, out GameObject old))
                {
                    continue;
                }

                // Destroying the old view and making a new one replaces the whole rail model with
                // the shape of its new mask; its pick box goes with it and is made anew.
                Object.Destroy(old);
                // The old pick box is a child of the destroyed view; its entity mapping goes here,
                // and AddPickBox overwrites the _pickBoxes entry with the new box.
                if (_pickBoxes.TryGetValue(rail.Id, out Collider box)) _pickEntities.Remove(box);
                _entityViews[rail.Id] = _factory.CreateEntityView(
                    rail, _runner.World.Map, RailMask(rail.Origin));
                AddPickBox(rail, _entityViews[rail.Id]);
            }
        }

        /// <summary>
        /// trail[0] is the engine's cell. Car i stands on trail[i + 1] and faces from there toward
        /// trail[i]. Every piece uses the same fraction of a tile, so the train advances as a rigid
        /// line. With a trail of 2 cells, car 0 shows and car 1 is hidden.
        /// </summary>
        private void UpdateTrains()
        {
            SimWorld w = _runner.World;
            foreach (KeyValuePair<long, List<GameObject>> pair in _trainCars)
            {
                if (!(w.FindEntity(pair.Key) is TrainEntity train)
                    || !_entityViews.TryGetValue(train.Id, out GameObject engineView))
                {
                    continue;
                }

                float along = train.Progress / (float)SimConstants.SubunitsPerTile;
                IReadOnlyList<GridPos> trail = train.Trail;
                Place(engineView.transform, trail[0], train.Heading, along);
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    bool visible = i + 1 < trail.Count;
                    pair.Value[i].SetActive(visible);
                    if (visible)
                    {
                        Direction heading = (trail[i] - trail[i + 1]).FromStep();
                        Place(pair.Value[i].transform, trail[i + 1], heading, along);
                    }
                }
            }
        }

        /// <summary>
        /// Offset from the cell centre toward the facing by along, capped at 0.95 so a piece never
        /// quite reaches the next cell. Example: along 0.5 moves half the facing offset. Height is
        /// the terrain at the cell centre, not at the offset point.
        /// </summary>
        private void Place(Transform car, GridPos cell, Direction facing, float along)
        {
            Vector3 position = GridMath.FootprintCenter(cell, 1)
                + new Vector3(facing.ToOffset().X, 0f, facing.ToOffset().Z) * Mathf.Min(along, 0.95f);
            position.y = TerrainHeights.CellCentre(_runner.World.Map, cell);
            car.SetPositionAndRotation(position, GridMath.Rotation(facing));
        }

        /// <summary>
        /// Runs once per simulation step from OnStepped. Entities whose status cannot be read keep
        /// whatever they last showed.
        /// </summary>
        private void UpdateLamps()
        {
            SimWorld w = _runner.World;
            foreach (LampView lamp in _lamps.Values)
            {
                if (!MachineLamps.TryGetStatus(lamp.Entity, w,
                    out MachineStatus status, out StatusReason reason))
                {
                    continue;
                }

                // Only on change - writing sharedMaterial every frame would touch the
                // renderer for nothing.
                if (status != lamp.Shown)
                {
                    lamp.Shown = status;
                    lamp.Renderer.sharedMaterial = _factory.LampMaterial(status);
                    // A machine that isn't running doesn't move either.
                    if (_entityViews.TryGetValue(lamp.Entity.Id, out GameObject view))
                    {
                        // The true argument includes inactive children, so parts disabled at the
                        // time still get switched.
                        foreach (Spinner spinner in view.GetComponentsInChildren<Spinner>(true))
                        {
                            spinner.enabled = status == MachineStatus.Working;
                        }
                        foreach (Oscillator bob in view.GetComponentsInChildren<Oscillator>(true))
                        {
                            bob.enabled = status == MachineStatus.Working;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Everything is rebuilt from the link list whenever the version moves; between changes
        /// nothing is touched.
        /// </summary>
        private void UpdateCables()
        {
            PowerSystem power = _runner.World.Power;
            if (power.Version == _cableVersion)
            {
                return;
            }

            _cableVersion = power.Version;
            foreach (GameObject cable in _cables)
            {
                Object.Destroy(cable);
            }
            _cables.Clear();
            _cableColliders.Clear();

            foreach (CableLink link in power.Links)
            {
                // Each end uses the ring's current world position, so cables are drawn from the
                // views that exist at the moment of the rebuild.
                GameObject cable = _factory.CreateCable(
                    CablePointPosition(link.A, link.PointA),
                    CablePointPosition(link.B, link.PointB));
                cable.layer = PickLayer;

                // Unscaled, so the view's scale is divided out - the same trick as pick
                // boxes - and a little shorter than the cable, so it never reaches a
                // machine at either end.
                var collider = cable.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                Vector3 scale = cable.transform.localScale;
                // Thickness is divided by the cable's local scale so the box stays 0.3 units
                // across in the world. The 0.9 length is left unscaled on z, in the cable's local
                // space.
                collider.size = new Vector3(
                    CablePickThickness / scale.x, CablePickThickness / scale.y, 0.9f);

                _cableColliders[collider] = link;
                _cables.Add(cable);
            }
        }

        /// <summary>The drone's headlamp - ON by default, persists across relaunch
        /// (PlayerPrefs, named per-game like every other setting here).</summary>
        public bool DroneLamp
        {
            // A missing key reads as 1, so the lamp starts on; any stored non-zero value counts as
            // on.
            get { return PlayerPrefs.GetInt(DroneLampPrefsKey, 1) != 0; }
            set { PlayerPrefs.SetInt(DroneLampPrefsKey, value ? 1 : 0); }
        }

        /// <summary>Follows the camera rig's focus from above, pointed straight down, and
        /// brightens as night falls.</summary>
        private void UpdateDroneLamp()
        {
            if (_cameraRig == null)
            {
                _cameraRig = FindAnyObjectByType<CameraRigController>();
                if (_cameraRig == null)
                {
                    return;
                }
            }

            if (_droneLamp == null)
            {
                var lampObj = new GameObject("Drone lamp");
                lampObj.transform.SetParent(transform, false);
                _droneLamp = lampObj.AddComponent<Light>();
                _droneLamp.type = LightType.Spot;
                _droneLamp.color = new Color(1f, 0.94f, 0.82f);
                _droneLamp.spotAngle = 75f;
                _droneLamp.innerSpotAngle = 40f;
                _droneLamp.shadows = LightShadows.None;
                // Spawned straight above the focus so the first frames do not sweep in from the
                // origin.
                lampObj.transform.position = _cameraRig.Focus + (Vector3.up * 12f);
            }

            // Eases toward a point above the focus, higher when the camera is further away.
            float height = Mathf.Clamp(_cameraRig.Distance * 0.35f, 8f, 30f);
            Vector3 target = _cameraRig.Focus + (Vector3.up * height);
            Transform lampT = _droneLamp.transform;
            // An exponential ease, so the approach speed does not depend on frame rate; at 60 fps
            // about 9.5% of the gap closes each frame.
            lampT.position = Vector3.Lerp(lampT.position, target, 1f - Mathf.Exp(-6f * Time.deltaTime));
            // Pitching 90° about x points the spot's forward axis straight down.
            lampT.rotation = Quaternion.Euler(90f, 0f, 0f);

            _droneLamp.range = height * 1.8f;
            // Zero until Night passes 0.2, full at 0.8; Night 0.5 gives 0.5. Intensity grows with
            // the square of the height so a higher lamp lights the ground about as well.
            float nightFactor = Mathf.Clamp01((_dayNight.Night - 0.2f) / 0.6f);
            _droneLamp.intensity = height * height * 0.9f * nightFactor;
            _droneLamp.enabled = DroneLamp && nightFactor > 0f;
        }

        /// <summary>
        /// Entities without a status lamp count as working, so their emitters run all the time.
        /// </summary>
        private bool IsWorking(long id)
        {
            return !_lamps.TryGetValue(id, out LampView lamp)
                || lamp.Shown == MachineStatus.Working;
        }

        /// <summary>
        /// Needs both a main camera and the rig found by UpdateDroneLamp earlier in the frame.
        /// </summary>
        private void UpdateDrone()
        {
            Camera eye = Camera.main;
            if (eye == null || _cameraRig == null)
            {
                return;
            }

            // Looked up every frame, so a colour change shows at once.
            int paint = _runner.World.DroneColorOf(_runner.LocalPlayerId);
            if (_drone != null && paint != _dronePaint)
            {
                Destroy(_drone);
                _drone = null;
            }
            if (_drone == null)
            {
                _drone = _factory.CreateDrone(out _rotors, out _droneLens, paint);
                _dronePaint = paint;
            }

            // Parented to whatever the camera currently is.
            if (_drone.transform.parent != eye.transform)
            {
                // Parented with worldPositionStays false, so the rig's DroneLocalPosition is read
                // in camera space.
                _drone.transform.SetParent(eye.transform, false);
            }

            // Wired once the camera rig is known.
            if (_cameraRig.DronePathBlocked == null)
            {
                // The rig asks this callback whether the drone's path is clear; it is set only
                // while the rig has none.
                _cameraRig.DronePathBlocked = DronePathBlocked;
            }

            // Size and a gentle bob.
            float sizeScale = _cameraRig.DroneSize;
            // The bob is scaled with the drone, so a larger drone bobs proportionally more.
            float bob = Mathf.Sin(Time.time * 2.2f) * 0.09f * sizeScale;
            _drone.transform.localPosition = _cameraRig.DroneLocalPosition
                + new Vector3(0f, bob, 0f);
            _drone.transform.localScale = Vector3.one * sizeScale;

            // Faces the way the camera looks (flattened, so it never dips into the
            // ground when aiming down), with a slight constant pitch and gentle roll.
            Vector3 flatForward = Vector3.ProjectOnPlane(eye.transform.forward, Vector3.up);
            // Looking straight down flattens the forward vector to nearly zero, so world forward
            // is used instead to keep LookRotation valid.
            Quaternion heading = Quaternion.LookRotation(
                flatForward.sqrMagnitude > 0.0001f ? flatForward : Vector3.forward, Vector3.up);
            // World rotation is set after parenting, so the drone keeps its upright heading
            // however the camera pitches.
            _drone.transform.rotation = heading * Quaternion.Euler(
                8f + Mathf.Sin(Time.time * 1.3f) * 2f,
                0f,
                Mathf.Sin(Time.time * 1.7f) * 2f);

            foreach (Transform rotor in _rotors)
            {
                // 1500 degrees per second about each rotor's own axis.
                rotor.Rotate(0f, 1500f * Time.deltaTime, 0f, Space.Self);
            }

            UpdateCargo(_drone.transform, _runner.LocalPlayerId);

            // The lens glows while the headlamp is on.
            Material lens = _factory.DroneLens(DroneLamp);
            // Only assigned on change, to avoid touching the renderer every frame.
            if (_droneLens.sharedMaterial != lens)
            {
                _droneLens.sharedMaterial = lens;
            }
        }

        /// <summary>Whether the drone would hit something on its way: anything solid
        /// outside the pick layer, or a building's pick box.</summary>
        private bool DronePathBlocked(Vector3 from, Vector3 to, float radius)
        {
            Vector3 move = to - from;
            float length = move.magnitude;
            if (length < 0.0001f)
            {
                return false;
            }

            Vector3 direction = move / length;
            if (Physics.SphereCast(from, radius, direction, out RaycastHit solid, length,
                    ~(1 << PickLayer), QueryTriggerInteraction.Ignore)
                && solid.distance > 0f)
            {
                return true;
            }

            foreach (RaycastHit hit in Physics.SphereCastAll(from, radius, direction, length,
                1 << PickLayer, QueryTriggerInteraction.Collide))
            {
                if (hit.distance > 0f && _pickEntities.ContainsKey(hit.collider))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Other players' drones, by player id.</summary>
        public IReadOnlyDictionary<int, GameObject> OtherDrones => _otherDrones;

        /// <summary>
        /// Without a networked client there are no other drones and no pose to send.
        /// </summary>
        private void UpdateOtherDrones()
        {
            GameClient client = _runner.Session?.Client;
            if (client == null)
            {
                return;
            }

            // Our own pose goes out ten times a second, not every frame.
            if (_drone != null && Time.unscaledTime >= _nextPoseSend)
            {
                // Sends at most ten times per second on unscaled time. The lossy x scale carries
                // the drone's size to the other players.
                _nextPoseSend = Time.unscaledTime + 0.1f;
                Vector3 p = _drone.transform.position;
                float yaw = _cameraRig != null ? _cameraRig.Yaw : 0f;
                client.SendDronePose(p.x, p.y, p.z, yaw, _drone.transform.lossyScale.x);
            }

            // Same frame-rate independent ease as the headlamp, at rate 10.
            float smoothing = 1f - Mathf.Exp(-10f * Time.deltaTime);
            foreach (KeyValuePair<int, (float x, float y, float z, float yaw, float scale)> pair
                in client.OtherDrones)
            {
                int paint = _runner.World.DroneColorOf(pair.Key);
                // A colour change for a known drone destroys it, so the block below rebuilds it in
                // the new colour.
                if (_otherDrones.TryGetValue(pair.Key, out GameObject existing)
                    && _otherPaints.TryGetValue(pair.Key, out int painted)
                    && painted != paint)
                {
                    Destroy(existing);
                    _otherDrones.Remove(pair.Key);
                    _otherRotors.Remove(pair.Key);
                }

                if (!_otherDrones.TryGetValue(pair.Key, out GameObject drone))
                {
                    drone = _factory.CreateDrone(out Transform[] rotors, out _, paint);
                    _otherPaints[pair.Key] = paint;
                    _otherRotors[pair.Key] = rotors;
                    // Other players' drones carry beacons.
                    _factory.AddBeacons(drone.transform);
                    // A new drone snaps to its first received pose instead of gliding in from the
                    // origin.
                    drone.transform.position = new Vector3(pair.Value.x, pair.Value.y, pair.Value.z);
                    _otherDrones[pair.Key] = drone;
                }

                var target = new Vector3(pair.Value.x, pair.Value.y, pair.Value.z);
                drone.transform.SetPositionAndRotation(
                    Vector3.Lerp(drone.transform.position, target, smoothing),
                    Quaternion.Euler(8f, pair.Value.yaw, 0f));
                // Received scale is floored at 0.5, so a tiny or zero value still leaves a visible
                // drone.
                drone.transform.localScale = Vector3.one * Mathf.Max(0.5f, pair.Value.scale);

                // Rotor spin only, no bob.
                foreach (Transform rotor in _otherRotors[pair.Key])
                {
                    rotor.Rotate(0f, 1500f * Time.deltaTime, 0f, Space.Self);
                }

                // Their own cargo, scaled with their drone.
                UpdateCargo(drone.transform, pair.Key);
            }

            // Players come and go - remove any drone whose player left or sends no pose.
            _goneDrones.Clear();
            // A drone is removed when its player is missing from the player list or no longer
            // sends a pose. Ids are collected first, since _otherDrones cannot change while it is
            // enumerated.
            foreach (int id in _otherDrones.Keys)
            {
                bool present = false;
                foreach (PlayerInfo p in client.Players)
                {
                    present |= p.Id == id;
                }

                if (!present || !client.OtherDrones.ContainsKey(id))
                {
                    _goneDrones.Add(id);
                }
            }

            foreach (int id in _goneDrones)
            {
                Destroy(_otherDrones[id]);
                _otherDrones.Remove(id);
                _otherRotors.Remove(id);
            }
        }

        /// <summary>The bag hanging under a drone, shown while its player carries
        /// anything and growing with the load.</summary>
        private void UpdateCargo(Transform drone, int playerId)
        {
            Transform cargo = drone.Find("Cargo");
            if (cargo == null)
            {
                return;
            }

            Inventory inventory = _runner.World.PlayerInventory(playerId);
            int total = 0;
            for (int slot = 0; inventory != null && slot < inventory.SlotCount; slot++)
            {
                total += inventory.CountAt(slot);
            }

            bool carrying = total > 0;
            if (cargo.gameObject.activeSelf != carrying)
            {
                cargo.gameObject.SetActive(carrying);
            }
            if (!carrying)
            {
                return;
            }

            // Fills fully at 2000 items; the square root makes small loads visible. Example: 500
            // items gives fill 0.25, sqrt 0.5, size 0.43; 2000 or more gives 0.68.
            float fill = Mathf.Clamp01(total / 2000f);
            float size = 0.18f + 0.5f * Mathf.Sqrt(fill);
            // Offsetting the phase by player id keeps several drones from swinging in unison.
            float sway = Mathf.Sin(Time.time * 1.6f + playerId) * 4f;
            cargo.localRotation = Quaternion.Euler(sway, 0f, sway * 0.5f);

            Transform bag = cargo.Find("Bag");
            Transform band = cargo.Find("Band");
            Transform strap = cargo.Find("Strap");
            float strapLength = 0.12f;
            strap.localScale = new Vector3(0.03f, strapLength, 0.03f);
            strap.localPosition = new Vector3(0f, -strapLength * 0.5f, 0f);
            bag.localScale = new Vector3(size, size * 0.9f, size);
            // 0.45 × size is half the bag's 0.9 × size height, so the bag hangs just below the
            // strap's end; the band sits near the bag's top.
            bag.localPosition = new Vector3(0f, -strapLength - size * 0.45f, 0f);
            band.localScale = new Vector3(size * 1.04f, size * 0.12f, size * 1.04f);
            band.localPosition = new Vector3(0f, -strapLength - size * 0.12f, 0f);
        }

        /// <summary>Stars around the camera, fading in as night falls.</summary>
        private void UpdateNightSky(Camera eye)
        {
            if (eye == null)
            {
                return;
            }

            if (_stars == null)
            {
                _stars = _factory.CreateStars(out _starMaterial);
            }

            float nightness = Mathf.Clamp01((_dayNight.Night - 0.45f) / 0.4f);
            bool wasVisible = _stars.activeSelf;
            bool visible = nightness > 0f;
            if (wasVisible != visible)
            {
                // Only toggled on change, to avoid repeated activation calls.
                _stars.SetActive(visible);
            }
            if (visible)
            {
                _stars.transform.position = eye.transform.position;
                _starMaterial.SetColor(EmissionColorId,
                    new Color(0.9f, 0.93f, 1f) * (1.6f * nightness));
            }
        }

        /// <summary>Where a signal cable meets the machine - above its origin, higher
        /// for machines than for logic blocks.</summary>
        public Vector3 SignalPointPosition(Entity entity)
        {
            Vector3 anchor = _entityViews.TryGetValue(entity.Id, out GameObject view)
                ? view.transform.position
                : GridMath.FootprintCenter(entity.Origin, entity.Size);
            return anchor + Vector3.up * (entity is LogicEntity ? 1f : 1.6f);
        }

        /// <summary>
        /// Rebuilt only when the world's signal version moves. Links whose entities can no longer
        /// be found are skipped.
        /// </summary>
        private void UpdateSignalCables()
        {
            SimWorld w = _runner.World;
            if (w.SignalVersion == _signalVersion)
            {
                return;
            }
            _signalVersion = w.SignalVersion;

            foreach (GameObject cable in _signalCables)
            {
                Object.Destroy(cable);
            }
            _signalCables.Clear();

            foreach ((long first, long second) in w.SignalCables)
            {
                Entity a = w.FindEntity(first);
                Entity b = w.FindEntity(second);
                if (a == null || b == null)
                {
                    continue;
                }
                _signalCables.Add(_factory.CreateSignalCable(
                    SignalPointPosition(a), SignalPointPosition(b)));
            }
        }

        /// <summary>
        /// Treated as a full removal and re-add, so the model, colliders, lamp and emitter take the
        /// new shape. Belt item views are keyed by item id and survive.
        /// </summary>
        private void OnConveyorShapeChanged(ConveyorEntity conveyor)
        {
            OnEntityRemoved(conveyor);
            OnEntityAdded(conveyor);
        }

        /// <summary>
        /// Order matters: items are stamped on every conveyor first, then lamps and cables catch
        /// up, and only then are unstamped items swept, since stamping is what keeps a view alive.
        /// </summary>
        private void OnStepped()
        {
            _stepStamp++;
            foreach (Entity entity in _runner.World.Entities)
            {
                if (entity is ConveyorEntity conveyor)
                {
                    UpdateItems(conveyor);
                }
            }

            UpdateLamps();
            UpdateCables();
            UpdateSignalCables();

            // Anything that wasn't re-stamped this step left with the step before it.
            _staleItems.Clear();
            foreach (KeyValuePair<long, ItemView> pair in _items)
            {
                if (pair.Value.Stamp != _stepStamp)
                {
                    _staleItems.Add(pair.Key);
                }
            }

            // A swept view is hidden and parked in its type's pool for Rent to reuse.
            foreach (long id in _staleItems)
            {
                ItemView view = _items[id];
                view.Transform.gameObject.SetActive(false);
                Pool(view.Type).Push(view.Transform);
                _items.Remove(id);
            }
        }

        /// <summary>
        /// Progress is a tile fraction: half of SubunitsPerTile gives 0.5. Shape-space points are
        /// rotated by the conveyor's facing around the tile centre.
        /// </summary>
        private void UpdateItems(ConveyorEntity conveyor)
        {
            TerrainHeights.BeltEnds(_runner.World.Map, conveyor, out float fromHeight, out float toHeight);
            Vector3 origin = GridMath.FootprintCenter(conveyor.Origin, 1);
            Quaternion normalRotation = GridMath.Rotation(conveyor.Facing);

            foreach (BeltItem item in conveyor.Items)
            {
                float progress = item.Progress / (float)SimConstants.SubunitsPerTile;
                Vector2 point = ConveyorGeometry.Point(conveyor.Shape, progress);
                // Central difference over ±0.05, clamped to the belt's ends, so items at 0 or 1
                // still get a heading.
                Vector2 tangent = ConveyorGeometry.Point(conveyor.Shape,
                    Mathf.Min(progress + 0.05f, 1f))
                    - ConveyorGeometry.Point(conveyor.Shape, Mathf.Max(progress - 0.05f, 0f));
                Vector3 position = origin + normalRotation * new Vector3(point.x, 0f, point.y);
                // Ramps ease in and out rather than climb linearly.
                float t = conveyor.Definition.IsRamp
                    ? Mathf.SmoothStep(0f, 1f, progress) : progress;
                position.y = Mathf.Lerp(fromHeight, toHeight, t) + ItemHeight;
                Quaternion rotation = normalRotation
                    * Quaternion.LookRotation(new Vector3(tangent.x, 0f, tangent.y));

                // ItemView is a class, so updating it in place changes the entry in _items.
                // Current moves to Previous, so the next frames interpolate across exactly this
                // step.
                if (_items.TryGetValue(item.Id, out ItemView view) && view.Type == item.Type)
                {
                    view.Previous = view.Current;
                    view.PreviousRotation = view.CurrentRotation;
                    view.Current = position;
                    view.CurrentRotation = rotation;
                }
                else
                {
                    if (view != null)
                    {
                        // The item changed type: its old view goes back to its pool.
                        view.Transform.gameObject.SetActive(false);
                        Pool(view.Type).Push(view.Transform);
                    }

                    // A new view starts with Previous equal to Current, so it appears in place
                    // rather than sliding in.
                    view = new ItemView(Rent(item.Type), item.Type, position, rotation);
                    _items[item.Id] = view;
                }

                view.Stamp = _stepStamp;
            }
        }

        private Transform Rent(ItemType type)
        {
            Stack<Transform> pool = Pool(type);
            // The pool is used first; the factory makes a new view only when the pool for this
            // type is empty.
            Transform item = pool.Count > 0 ? pool.Pop() : _factory.CreateItemView(type);
            item.gameObject.SetActive(true);
            return item;
        }

        /// <summary>
        /// Pools are created on first use of each item type.
        /// </summary>
        private Stack<Transform> Pool(ItemType type)
        {
            if (!_itemPools.TryGetValue(type, out Stack<Transform> pool))
            {
                pool = new Stack<Transform>();
                _itemPools.Add(type, pool);
            }
            return pool;
        }

        /// <summary>A few point lights near the focus at night: flames over working
        /// machines that smoke or spark, and the glow of status lamps.</summary>
        private void UpdateNightLights()
        {
            // Zero until Night passes 0.2, full at 0.7.
            float factor = Mathf.Clamp01((_dayNight.Night - 0.2f) / 0.5f);
            if (_nightLights.Count == 0)
            {
                for (int i = 0; i < NightLightCount; i++)
                {
                    var obj = new GameObject("Night light");
                    obj.transform.SetParent(transform, false);
                    Light light = obj.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.shadows = LightShadows.None;
                    light.enabled = false;
                    _nightLights.Add(light);
                }
            }

            // With no darkness or no camera rig, every light is switched off and candidates are
            // not recomputed.
            if (factor <= 0f || _cameraRig == null)
            {
                foreach (Light light in _nightLights)
                {
                    light.enabled = false;
                }
                return;
            }

            // Selection runs every 0.3 s; between runs only intensities change.
            if (Time.unscaledTime >= _nextLightPlacing)
            {
                _nextLightPlacing = Time.unscaledTime + 0.3f;
                Vector3 focus = _cameraRig.Focus;
                _lightCandidates.Clear();
                foreach (LampView lamp in _lamps.Values)
                {
                    if (!_entityViews.TryGetValue(lamp.Entity.Id, out GameObject view))
                    {
                        continue;
                    }

                    Vector3 pos = view.transform.position;
                    float dist = Vector2.Distance(
                        new Vector2(pos.x, pos.z), new Vector2(focus.x, focus.z));
                    // Lamps that have never shown a status are left out, as are those beyond 70
                    // horizontal units from the focus.
                    if (!lamp.Shown.HasValue || dist > NightLightRange)
                    {
                        continue;
                    }

                    // Only smoke or sparks count as flames; steam alone gives a status glow.
                    bool burning = lamp.Shown == MachineStatus.Working
                        && (view.transform.Find("Smoke") != null
                            || view.transform.Find("Sparks") != null);
                    Vector3 lampPos = lamp.Renderer.transform.position;
                    if (burning)
                    {
                        // Example: a size 2 machine gets a flame light with range 2 × 3 + 3 = 9
                        // and base intensity 3.
                        _lightCandidates.Add((dist, pos + Vector3.up * 1.2f,
                            new Color(1f, 0.55f, 0.2f), lamp.Entity.Size * 3f + 3f, 3f));
                    }
                    else
                    {
                        // Green while working, orange when idle, red for any other status.
                        Color colour = lamp.Shown != MachineStatus.Working
                            ? (lamp.Shown == MachineStatus.Idle ? new Color(1f, 0.35f, 0f)
                                : new Color(1f, 0.05f, 0.05f))
                            : new Color(0.1f, 1f, 0.15f);
                        // Status glows score 5 units worse, so a flame at 20 units (score 20) wins
                        // over a lamp at 17 (score 22).
                        _lightCandidates.Add((dist + 5f, lampPos + Vector3.up * 0.2f,
                            colour, 3.5f, 1.5f));
                    }
                }
                // Ascending by score; the lowest scores take the lights and any surplus light is
                // switched off.
                _lightCandidates.Sort((a, b) => a.Score.CompareTo(b.Score));

                for (int i = 0; i < _nightLights.Count; i++)
                {
                    Light light = _nightLights[i];
                    light.enabled = i < _lightCandidates.Count;
                    if (!light.enabled)
                    {
                        continue;
                    }

                    (float _, Vector3 position, Color colour, float range, float intensity) = _lightCandidates[i];
                    light.transform.position = position;
                    light.color = colour;
                    light.range = range;
                    light.intensity = intensity;
                }
            }

            // Runs every frame so fading with nightfall stays smooth between selections.
            for (int i = 0; i < _nightLights.Count && i < _lightCandidates.Count; i++)
            {
                _nightLights[i].intensity = _lightCandidates[i].Intensity * factor;
            }
        }

        /// <summary>A realtime reflection probe over the camera's focus, re-rendered every
        /// four seconds.</summary>
        private void UpdateReflections()
        {
            if (_cameraRig == null)
            {
                return;
            }

            if (_probe == null)
            {
                var obj = new GameObject("Reflections");
                obj.transform.SetParent(transform, false);
                // Realtime but refreshed only on request, and time-sliced one cube face per frame
                // to spread the cost.
                _probe = obj.AddComponent<ReflectionProbe>();
                _probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
                _probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
                _probe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.IndividualFaces;
                _probe.resolution = 128;
                _probe.size = new Vector3(240f, 120f, 240f);
                _probe.importance = 1;
                _probe.hdr = true;
            }

            if (Time.unscaledTime >= _nextProbeRender)
            {
                // Re-rendered every 4 s of unscaled time, centred 6 units above the focus.
                _nextProbeRender = Time.unscaledTime + 4f;
                _probe.transform.position = _cameraRig.Focus + Vector3.up * 6f;
                _probe.RenderProbe();
            }
        }

        /// <summary>
        /// Shown is null until the first status is read, so that first status always counts as a
        /// change and sets the material.
        /// </summary>
        private sealed class LampView
        {
            public LampView(Entity entity, MeshRenderer renderer)
            {
                Entity = entity;
                Renderer = renderer;
            }

            public Entity Entity { get; }
            public MeshRenderer Renderer { get; }
            public MachineStatus? Shown { get; set; }
        }

        /// <summary>
        /// Holds the last two simulation-step poses that LateUpdate blends, and the step stamp that
        /// keeps the view alive.
        /// </summary>
        private sealed class ItemView
        {
            public ItemView(Transform transform, ItemType type, Vector3 position, Quaternion rotation)
            {
                Transform = transform;
                Type = type;
                Previous = Current = position;
                PreviousRotation = CurrentRotation = rotation;
                // Placed at once, so a view rented mid-frame is not drawn where it last stood.
                transform.SetPositionAndRotation(position, rotation);
            }

            public Transform Transform { get; }
            public ItemType Type { get; }
            public Vector3 Previous { get; set; }
            public Vector3 Current { get; set; }
            public Quaternion PreviousRotation { get; set; }
            public Quaternion CurrentRotation { get; set; }
            public int Stamp { get; set; }
        }
    }
}
