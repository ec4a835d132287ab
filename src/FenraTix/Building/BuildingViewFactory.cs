using System;
using System.Collections.Generic;
using System.Linq;
using FenraTix.Building.Visuals;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using UnityEngine;

namespace FenraTix.Building
{
    /// <summary>
    /// Everything that turns simulation data into GameObjects, separated from the presentation logic that
    /// decides what to draw: models per building, ghosts, cables, the power preview, the drone.
    ///
    /// Shared meshes (cube, cylinder, belt) live here; every model part borrows one of them.
    /// </summary>
    public sealed class BuildingViewFactory : IDisposable
    {
        public const string CargoName = "Cargo";

        private readonly BuildingMaterials _materials;
        private readonly ConveyorMeshes _conveyorMeshes;
        private readonly Mesh _cube;
        private readonly Mesh _cylinder;
        private readonly Transform _parent;
        private readonly List<Mesh> _ownedMeshes = new List<Mesh>();
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        public BuildingViewFactory(Material opaqueTemplate, Material glowTemplate, Material ghostTemplate, Transform parent)
        {
            _materials = new BuildingMaterials(opaqueTemplate, glowTemplate, ghostTemplate);
            _conveyorMeshes = new ConveyorMeshes();
            _cube = BeveledCubeMesh.Create(0.06f);
            _cylinder = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            _parent = parent;
        }

        /// <summary>
        /// The GameObject for an entity already built. <paramref name="map"/> and <paramref name="railMask"/>
        /// exist for things whose model depends on the terrain: conveyors follow it, rails join their
        /// neighbours, level machines sit a floor above the ground. Conveyors with a height difference tilt
        /// to match; conveyors, pipes and foundations more than 0.4 above the ground get a leg down to it.
        /// </summary>
        public GameObject CreateEntityView(Entity entity, WorldMap map, int railMask = 0)
        {
            var shape = (entity as ConveyorEntity)?.Shape ?? ConveyorShape.Straight;
            var model = NewModel($"{entity.Definition.Name} #{entity.Id}", false);
            if (entity is RailEntity rail)
            {
                BuildingModels.BuildRail(model, _materials, railMask, rail.IsSignal);
            }
            else
            {
                BuildingModels.Build(entity.Definition, shape, model, _materials, _conveyorMeshes);
                UseCustomModel(entity.Definition, model.Root);
            }

            var root = model.Root;
            Vector3 centre = GridMath.FootprintCenter(entity.Origin, entity.Size);
            var rotation = entity is RailEntity ? Quaternion.identity : GridMath.Rotation(entity.Facing);
            var scale = Vector3.one;

            if (entity is ConveyorEntity conveyor)
            {
                // Belts between different heights: the deck sits between its two ends and tilts to match.
                TerrainHeights.BeltEnds(map, conveyor, out float lowEnd, out float highEnd);
                centre.y = (lowEnd + highEnd) * 0.5f;
                float rise = highEnd - lowEnd;
                if (shape == ConveyorShape.Straight && Mathf.Abs(rise) > 0.001f)
                {
                    if (entity.Definition.IsRamp)
                    {
                        // A ramp gets a surface that follows the smooth connection curve on both ends,
                        // with runners in the ramp's colour.
                        BuildSmoothRamp(root, rise, BuildingStyle.ColorOf(entity.Definition.Kind));
                    }
                    else
                    {
                        // Pitch is atan(rise) over a run of one cell: a rise of 0.5 tilts the deck
                        // down by about 26.6 degrees around X.
                        rotation *= Quaternion.Euler(-Mathf.Atan(rise) * Mathf.Rad2Deg, 0f, 0f);
                        // Stretch the deck along Z so it still spans one cell horizontally when
                        // tilted: rise 0.5 gives sqrt(1.25), about 1.118.
                        scale.z = Mathf.Sqrt(1f + rise * rise);
                    }
                }
            }
            else if (entity is PipeEntity || entity is RailEntity || entity is TrainEntity || entity is HydroTurbineEntity || entity.Level > 0)
            {
                // Pipes, tracks and machines raised by platform levels sit on the ground at their origin,
                // 1.25 higher per level.
                centre.y = TerrainHeights.CellCentre(map, entity.Origin) + entity.Level * TerrainHeights.LevelHeight;
            }

            root.SetPositionAndRotation(centre, rotation);
            root.localScale = scale;
            var groundY = TerrainHeights.CellCentre(map, entity.Origin);
            // Only conveyors, pipes and foundations get a leg, and only when they sit more than
            // 0.4 above the cell centre of their origin; everything else returns the bare model
            // root.
            if (!(entity is ConveyorEntity or PipeEntity or FoundationEntity) || centre.y - groundY <= 0.4f)
            {
                return root.gameObject;
            }

            // The holder takes the model's name and becomes the object the caller gets back, so
            // the model and its leg move and are destroyed together.
            var holder = new GameObject(root.name);
            holder.transform.SetParent(_parent, false);
            // Keep world position, so the placement already set on the root survives the
            // reparenting.
            root.SetParent(holder.transform, true);
            var leg = new GameObject("Leg");
            leg.transform.SetParent(holder.transform, false);
            // A conveyor's leg reaches up to its deck; other models' legs stop just below them.
            float podiumTop = entity is ConveyorEntity ? centre.y + 0.1f : centre.y - 0.12f;
            // The leg is a unit cube scaled to its height and centred halfway, so it spans exactly
            // groundY to podiumTop.
            leg.transform.SetPositionAndRotation(new Vector3(centre.x, (podiumTop + groundY) * 0.5f, centre.z), Quaternion.identity);
            leg.transform.localScale = new Vector3(0.12f, podiumTop - groundY, 0.12f);
            leg.AddComponent<MeshFilter>().sharedMesh = _cube;
            leg.AddComponent<MeshRenderer>().sharedMaterial = _materials.DarkSteel;
            return holder;
        }

        /// <summary>
        /// A ramp's walking surface through the smooth connection curve instead of the tilted deck: the
        /// procedural model is removed, and one surface mesh plus runners and side markings follow the curve,
        /// so its ends meet their neighbours level.
        /// </summary>
        private void BuildSmoothRamp(Transform root, float rise, Color paint)
        {
            foreach (Transform child in root)
            {
                // Deactivate first, because Destroy takes effect only at the end of the frame and
                // the old deck would otherwise still render this frame.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            var deck = new GameObject("Surface");
            deck.transform.SetParent(root, false);
            deck.AddComponent<MeshFilter>().sharedMesh = RampSurface(rise);
            deck.AddComponent<MeshRenderer>().sharedMaterial = _materials.Belt;

            Material marking = _materials.Paint(paint);
            const int Pieces = 12;
            for (int i = 0; i < Pieces; i++)
            {
                // Each piece is a straight chord of the smoothstep curve; 12 pieces per ramp keep
                // the runners close to the curve.
                Vector2 a = RampPoint(rise, i / (float)Pieces);
                Vector2 b = RampPoint(rise, (i + 1) / (float)Pieces);
                Vector2 mid = (a + b) * 0.5f;
                float length = Vector2.Distance(a, b) + 0.07f; // overlap: no seams where the pitch changes
                // Atan2 of the chord gives its pitch; negated about X because a positive rise
                // along Z needs a negative X rotation in Unity.
                var tilt = Quaternion.Euler(-Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, 0f, 0f);

                void Piece(float x, float y, float width, float height, Material material) =>
                    Part(root, new Vector3(x, mid.y, mid.x) + tilt * new Vector3(0f, y, 0f), new Vector3(width, height, length), material).localRotation = tilt;

                // 0.79 wide, matching the surface strip built from -0.395 to 0.395.
                Piece(0f, 0.13f, 0.79f, 0.05f, _materials.Rubber);
                Piece(-0.43f, 0.13f, 0.07f, 0.14f, marking);
                Piece(0.43f, 0.13f, 0.07f, 0.14f, marking);
            }
        }

        /// <summary>
        /// Point of the smooth ramp profile at length fraction t (x along the run, y the height offset):
        /// a smoothstep, so flat at both connections.
        /// </summary>
        private static Vector2 RampPoint(float rise, float t) =>
            new Vector2(t - 0.5f, rise * (Mathf.SmoothStep(0f, 1f, t) - 0.5f));

        private readonly Dictionary<int, Mesh> _rampSurfaces = new Dictionary<int, Mesh>();

        /// <summary>
        /// The belt surface strip along the smooth ramp profile, cached per rise (to the millimetre).
        /// </summary>
        private Mesh RampSurface(float rise)
        {
            // Rises are keyed in millimetres: 0.5 and 0.5004 share a mesh, 0.5 and 0.501 do not.
            // The cache is freed in Dispose.
            int key = Mathf.RoundToInt(rise * 1000f);
            if (_rampSurfaces.TryGetValue(key, out var cached)) return cached;

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var previous = RampPoint(rise, 0f);
            float run = 0f;
            const int Samples = 24;
            for (int i = 0; i <= Samples; i++)
            {
                var point = RampPoint(rise, i / (float)Samples);
                // Accumulated arc length becomes the V coordinate, so the belt texture keeps its
                // scale along the curve instead of stretching on the steep middle.
                run += Vector2.Distance(previous, point);
                previous = point;
                // Lift the whole surface 16 cm off the profile, perpendicular to it.
                var tangent = RampPoint(rise, Mathf.Min(1f, i / (float)Samples + 0.01f)) - RampPoint(rise, Mathf.Max(0f, i / (float)Samples - 0.01f));
                // Rotate the tangent by 90 degrees to get the upward normal in the Z/Y plane.
                var normal = new Vector2(-tangent.y, tangent.x).normalized;
                const float BeltThickness = 0.16f; // over the deck underneath, not through it
                vertices.Add(new Vector3(0f, point.y + normal.y * BeltThickness, point.x + normal.x * BeltThickness) + new Vector3(-0.395f, 0f, 0f));
                vertices.Add(new Vector3(0f, point.y + normal.y * BeltThickness, point.x + normal.x * BeltThickness) + new Vector3(0.395f, 0f, 0f));
                uvs.Add(new Vector2(0f, run));
                uvs.Add(new Vector2(1f, run));
                if (i > 0)
                {
                    // Two vertices per sample (left, right); each step adds two triangles joining
                    // the previous pair to this one.
                    int v = i * 2;
                    triangles.AddRange(new[] { v - 2, v, v - 1, v - 1, v, v + 1 });
                }
            }

            var mesh = new Mesh { name = "Ramp surface (runtime)" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _rampSurfaces[key] = mesh;
            return mesh;
        }

        private readonly Dictionary<int, GameObject> _customModels = new Dictionary<int, GameObject>();

        /// <summary>
        /// A hand-made model for a building, if one exists at Resources/Models/{definition id}: the prefab
        /// is instantiated under the procedural root, whose renderers are hidden except the status lamp.
        /// Lookups are cached per definition, including misses.
        /// </summary>
        private void UseCustomModel(BuildingDefinition definition, Transform root)
        {
            // TryGetValue succeeds for a cached null too, so a definition without a prefab is
            // looked up in Resources only once.
            if (!_customModels.TryGetValue(definition.Id, out var prefab))
            {
                prefab = Resources.Load<GameObject>($"Models/{definition.Id}");
                _customModels[definition.Id] = prefab;
            }

            if (prefab == null)
            {
                return;
            }

            // Only the procedural status lamp stays visible.
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                // Renderers are matched by name; any renderer not called exactly StatusLamp is
                // hidden, including ones added later with other names.
                renderer.enabled = renderer.name == "StatusLamp";
            }

            var model = UnityEngine.Object.Instantiate(prefab, root, false);
            model.name = "Custom model";
        }

        /// <summary>
        /// Starfield on a sphere of radius 850: a fixed pseudo-random spread of small quads above the
        /// horizon, drawn with the star glow material.
        /// </summary>
        public GameObject CreateStars(out Material material)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // A fixed seed gives the same sky every run.
            var rng = new System.Random(20261124);
            const int Count = 900;

            for (int i = 0; i < Count; i++)
            {
                // Height on the unit sphere, from just above the horizon to the zenith.
                float y = (float)(0.04 + rng.NextDouble() * 0.96);
                float angle = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                // Points on the ring at height y have horizontal radius sqrt(1 - y²), so forward
                // is a unit vector.
                float ringRadius = Mathf.Sqrt(1f - y * y);
                var forward = new Vector3(Mathf.Cos(angle) * ringRadius, y, Mathf.Sin(angle) * ringRadius);
                var center = forward * 850f;
                // The product of two uniforms leans towards 0, so most sizes are near 0.6 and few
                // approach 3.0.
                float size = (float)(0.6 + rng.NextDouble() * rng.NextDouble() * 2.4); // mostly faint, a few big
                var right = Vector3.Cross(forward, Vector3.up).normalized * size;
                // At y near 1 the cross product with up vanishes and cannot be normalised.
                if (right.sqrMagnitude < 0.001f) right = Vector3.right * size; // overhead star: any axis works
                var up = Vector3.Cross(right, forward).normalized * size;
                int start = vertices.Count;
                vertices.Add(center - right - up);
                vertices.Add(center + right - up);
                vertices.Add(center + right + up);
                vertices.Add(center - right + up);
                // Both windings, so the quads show whichever way the material culls.
                triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2,
                    start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            // 900 quads use only 3600 vertices; UInt32 indices do no harm here and are needed by
            // the grid overlay built the same way.
            var mesh = new Mesh { name = "Stars (runtime)", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            // Bounds are set by hand to cover the whole 850-radius sphere with margin, so the sky
            // is never culled as a single object.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 850f * 2.2f);
            _owned.Add(mesh);

            var stars = new GameObject("Stars");
            stars.transform.SetParent(_parent, false);
            stars.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = stars.AddComponent<MeshRenderer>();
            material = _materials.StarGlow;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return stars;
        }
        /// <summary>A free-standing freight car.</summary>
        public GameObject CreateTrainCar()
        {
            var model = NewModel("Freight car", false);
            BuildingModels.BuildTrainCar(model, _materials, new Color(0.55f, 0.35f, 0.25f), false);
            return model.Root.gameObject;
        }

        public GhostView CreateGhost(BuildingDefinition definition)
        {
            var model = NewModel($"Ghost ({definition.Name})", true);
            BuildingModels.Build(definition, ConveyorShape.Straight, model, _materials, _conveyorMeshes);
            BuildingModels.AddDirectionArrow(definition, model, _materials.GhostValid);
            // Copy the renderers before AddPortMarkers, so the GhostView recolours the model and
            // arrow but leaves the port markers in their own materials.
            var renderers = new MeshRenderer[model.Renderers.Count];
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i] = model.Renderers[i];
            }

            BuildingModels.AddPortMarkers(definition, model, _materials);
            var view = new GhostView(model.Root.gameObject, renderers, _materials.GhostValid, _materials.GhostInvalid);
            // Ghosts start hidden; the caller shows them when placement begins.
            view.Hide();
            return view;
        }

        /// <summary>
        /// The same model as a ghost, but in the building's own colours, with its port markers.
        /// </summary>
        public GameObject CreatePreviewModel(BuildingDefinition definition)
        {
            var model = NewModel($"Preview ({definition.Name})", false);
            BuildingModels.Build(definition, ConveyorShape.Straight, model, _materials, _conveyorMeshes);
            BuildingModels.AddPortMarkers(definition, model, _materials);
            return model.Root.gameObject;
        }

        public Transform CreateItemView(ItemType type)
        {
            var go = new GameObject(BuildingStyle.ItemName(type));
            go.transform.SetParent(_parent, false);
            go.transform.localScale = BuildingStyle.ItemSize(type);

            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _materials.Item(type);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>Lamp material for a status, shared. Don't mutate it.</summary>
        public Material LampMaterial(MachineStatus status) => _materials.Lamp(status);

        /// <summary>0..1 night darkness.</summary>
        public float Night
        {
            get => _materials.Night;
            set => _materials.Night = value;
        }

        public GameObject CreateCable(Vector3 from, Vector3 to)
        {
            var cable = new GameObject("Cable");
            cable.transform.SetParent(_parent, false);
            // Cables run straight from one point to the other, in rubber.
            Vector3 delta = to - from;
            cable.transform.SetPositionAndRotation((from + to) * 0.5f,
                Quaternion.LookRotation(delta.sqrMagnitude > 0f ? delta : Vector3.forward));
            // 3.5 cm cross-section, stretched over the full distance.
            cable.transform.localScale = new Vector3(0.035f, 0.035f, delta.magnitude);

            cable.AddComponent<MeshFilter>().sharedMesh = _cube;
            var renderer = cable.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _materials.Rubber;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return cable;
        }

        /// <summary>
        /// A drone built from cubes: painted body, dark top, glass front, a lens underneath, four arms with
        /// spinning rotors and a cargo node with strap, bag and band. <paramref name="paint"/> picks a body
        /// colour from <see cref="DronePaints"/>, clamped to the list.
        /// </summary>
        public GameObject CreateDrone(out Transform[] rotors, out MeshRenderer lens, int paint = 0)
        {
            var go = new GameObject("Architect Drone");
            go.transform.SetParent(_parent, false);
            // Out-of-range indices, including negatives, clamp to the first or last paint instead
            // of throwing.
            var bodyPaint = _materials.Paint(DronePaints[Mathf.Clamp(paint, 0, DronePaints.Length - 1)]);
            Part(go.transform, new Vector3(0f, 0f, 0f), new Vector3(0.42f, 0.14f, 0.5f), bodyPaint);
            Part(go.transform, new Vector3(0f, 0.09f, -0.05f), new Vector3(0.26f, 0.06f, 0.3f), _materials.DarkSteel);
            Part(go.transform, new Vector3(0f, 0.01f, 0.26f), new Vector3(0.2f, 0.07f, 0.04f), _materials.Glass);
            lens = Part(go.transform, new Vector3(0f, -0.08f, 0f), new Vector3(0.16f, 0.03f, 0.16f), _materials.LampIdle).GetComponent<MeshRenderer>();

            rotors = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                // i picks a corner: even i on the left, odd on the right, 0 and 1 at the back, 2
                // and 3 at the front.
                var hub = new Vector3(i % 2 == 0 ? -0.38f : 0.38f, 0.04f, i < 2 ? -0.36f : 0.36f);
                // The arm sits halfway to the hub, half a unit long, and is turned to point from
                // the body centre to the hub.
                Part(go.transform, hub * 0.5f, new Vector3(0.05f, 0.04f, 0.5f), _materials.DarkSteel).localRotation = Quaternion.LookRotation(new Vector3(hub.x, 0f, hub.z));
                Part(go.transform, hub, new Vector3(0.1f, 0.08f, 0.1f), _materials.DarkSteel);

                var rotor = new GameObject("Rotor").transform;
                rotor.SetParent(go.transform, false);
                // Rotors get their own transform 6 cm above the hub, so the caller can spin them
                // without moving the arms.
                rotor.localPosition = hub + new Vector3(0f, 0.06f, 0f);
                Part(rotor, Vector3.zero, new Vector3(0.4f, 0.01f, 0.05f), _materials.Rubber);
                Part(rotor, Vector3.zero, new Vector3(0.05f, 0.01f, 0.4f), _materials.Rubber);
                rotors[i] = rotor;
            }

            // The cargo node is found by the CargoName constant; its bag is a unit cube, so it is
            // sized by scaling this node.
            var cargo = new GameObject(CargoName).transform;
            cargo.SetParent(go.transform, false);
            cargo.localPosition = new Vector3(0f, -0.1f, 0f);
            Part(cargo, new Vector3(0f, -0.15f, 0f), new Vector3(0.03f, 0.3f, 0.03f), _materials.DarkSteel).name = "Strap";
            Part(cargo, new Vector3(0f, -0.3f, 0f), new Vector3(1f, 1f, 1f), _materials.Paint(new Color(0.55f, 0.42f, 0.25f))).name = "Bag";
            Part(cargo, new Vector3(0f, -0.3f, 0f), new Vector3(1.04f, 0.12f, 1.04f), _materials.Paint(new Color(0.35f, 0.26f, 0.15f))).name = "Band";

            // Covers every part built above, rotors and cargo included.
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>())
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            return go;
        }

        /// <summary>A cube part under <paramref name="parent"/>, at a local position and size.</summary>
        private Transform Part(Transform parent, Vector3 position, Vector3 size, Material material)
        {
            var go = new GameObject("Part");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go.transform;
        }

        /// <summary>Navigation lights on a drone: red on the left and on top, green on the right.</summary>
        public void AddBeacons(Transform drone)
        {
            var beacons = new[]
            {
                (new Vector3(-0.3f, 0.02f, 0f), _materials.LampError),
                (new Vector3(0.3f, 0.02f, 0f), _materials.BeaconGreen),
                (new Vector3(0f, 0.16f, 0f), _materials.LampError),
            };
            foreach (var (position, material) in beacons)
            {
                // Beacons are added to an existing drone, so shadows are switched off here as
                // well.
                Part(drone, position, new Vector3(0.12f, 0.08f, 0.12f), material).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>Body colours a drone can be painted in, picked by index.</summary>
        private static readonly Color[] DronePaints =
        {
            new Color(0.92f, 0.55f, 0.15f),
            new Color(0.15f, 0.35f, 0.85f),
            new Color(0.75f, 0.1f, 0.12f),
            new Color(0.1f, 0.65f, 0.3f),
            new Color(0.18f, 0.19f, 0.21f),
            new Color(0.92f, 0.93f, 0.95f),
            new Color(0.95f, 0.75f, 0.2f),
        };

        public Material DroneLens(bool lit) => lit ? _materials.LampIdle : _materials.DarkSteel;

        /// <summary>A short strand of signal wire, for showing where a controller points.</summary>
        public GameObject CreateSignalCable(Vector3 from, Vector3 to)
        {
            var cable = CreateCable(from, to);
            cable.name = "Signal";
            // Thicker than a power cable (5 cm against 3.5 cm); the length is kept from
            // CreateCable.
            cable.transform.localScale = new Vector3(0.05f, 0.05f, cable.transform.localScale.z);
            cable.GetComponent<MeshRenderer>().sharedMaterial = _materials.PortInput;
            return cable;
        }

        public Transform CreateParticle(int kind)
        {
            // Dust: dark fragments; sparks: warm cubes; water: near-white spray.
            var go = new GameObject("Particle");
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            var r = go.AddComponent<MeshRenderer>();
            // Sparks glow, smoke is dark grey and any other kind gets the near-white colour.
            r.sharedMaterial = kind == FactoryParticles.Sparks ? _materials.FireGlow
                : _materials.Paint(kind == FactoryParticles.Smoke ? new Color(0.24f, 0.24f, 0.25f) : new Color(0.90f, 0.92f, 0.95f));
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// Drone reach: a flat ring 0.28 wide around <paramref name="radius"/>, drawn in the ghost colour,
        /// and a flat fill inside it, both without shadows.
        /// </summary>
        public GameObject CreateReachCircle(float radius)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // The fill is a fan around the centre vertex at index 0, so ring vertex i sits at
            // index i + 1.
            var insetVertices = new List<Vector3> { Vector3.zero };
            var insetTriangles = new List<int>();
            const int Segments = 160;
            // Running to i = Segments repeats the first angle, closing the ring without wrapping
            // indices.
            for (int i = 0; i <= Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // 0.14 each side of the radius gives the 0.28 band; the fill stops at the band's
                // inner edge so they don't overlap.
                vertices.Add(direction * (radius - 0.14f));
                vertices.Add(direction * (radius + 0.14f));
                insetVertices.Add(direction * (radius - 0.14f));
                if (i > 0)
                {
                    int v = i * 2;
                    triangles.AddRange(new[] { v - 2, v, v - 1, v - 1, v, v + 1 });
                    // Fan winding matches the rim so both faces point the same way.
                    insetTriangles.AddRange(new[] { 0, i + 1, i });
                }
            }

            var go = new GameObject("Reach");
            go.transform.SetParent(_parent, false);
            AddFlat(go.transform, "Rim", vertices, triangles, _materials.GhostValid);
            AddFlat(go.transform, "Inside", insetVertices, insetTriangles, _materials.RangeFill);
            return go;

            void AddFlat(Transform parent, string partName, List<Vector3> vertices, List<int> triangles, Material material)
            {
                var mesh = new Mesh { name = $"Reach {partName} (runtime)" };
                mesh.SetVertices(vertices);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _owned.Add(mesh);

                var part = new GameObject(partName);
                part.transform.SetParent(parent, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>The power preview's area marker, hidden until it is placed.</summary>
        public GameObject CreateAreaMarker()
        {
            var go = new GameObject("Power area");
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _materials.GhostValid;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Flat grid lines hovering just above the terrain, spanning -halfSize..halfSize in both axes, one
        /// every metre, built once at full size.
        /// </summary>
        public GameObject CreateGridOverlay(int halfSize)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            const float Thickness = 0.035f;
            const float Height = 0.02f; // float just above the terrain

            void AddLine(Vector3 min, Vector3 max)
            {
                int start = vertices.Count;
                vertices.Add(new Vector3(min.x, Height, min.z));
                vertices.Add(new Vector3(min.x, Height, max.z));
                vertices.Add(new Vector3(max.x, Height, max.z));
                vertices.Add(new Vector3(max.x, Height, min.z));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            // Each coordinate adds one line along Z and one along X: halfSize 50 gives 101 of
            // each, 202 quads and 808 vertices.
            for (int coordinate = -halfSize; coordinate <= halfSize; coordinate++)
            {
                AddLine(new Vector3(coordinate - Thickness, 0f, -halfSize), new Vector3(coordinate + Thickness, 0f, halfSize));
                AddLine(new Vector3(-halfSize, 0f, coordinate - Thickness), new Vector3(halfSize, 0f, coordinate + Thickness));
            }

            // Larger grids pass 65535 vertices (a halfSize of about 8200), beyond 16-bit indices.
            var mesh = new Mesh { name = "Grid Overlay (runtime)", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _ownedMeshes.Add(mesh);

            var go = new GameObject("Grid Overlay");
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _materials.GridLine;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        public void Tick(float time) => _materials.Tick(time);

        /// <summary>
        /// Destroys every mesh and material this factory made: the cube, the stars and reach
        /// meshes, cached ramp surfaces and the grid. The builtin cylinder belongs to Unity and is
        /// not destroyed. Views already created must not be used after this.
        /// </summary>
        public void Dispose()
        {
            _materials.Dispose();
            UnityEngine.Object.Destroy(_cube);
            foreach (var created in _owned) UnityEngine.Object.Destroy(created);
            _owned.Clear();
            foreach (var surface in _rampSurfaces.Values) UnityEngine.Object.Destroy(surface);
            _rampSurfaces.Clear();
            _conveyorMeshes.Dispose();
            foreach (var mesh in _ownedMeshes) UnityEngine.Object.Destroy(mesh);
            _ownedMeshes.Clear();
        }

        private ModelParts NewModel(string modelName, bool isGhost)
        {
            var root = new GameObject(modelName).transform;
            root.SetParent(_parent, false);
            // Every part of a model borrows these shared meshes, so they must outlive all models
            // built from this factory.
            return new ModelParts(root, _cube, _cylinder, _conveyorMeshes.Straight, isGhost);
        }
    }
}
