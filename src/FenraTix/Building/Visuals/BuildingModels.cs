/*
 * Builds the 3D model for each kind of building out of simple boxes, cylinders, flat segments and
 * pivots, all added through a ModelParts builder with materials taken from BuildingMaterials.
 * Build is the entry point: it picks a per-kind builder method, and then AddCablePoints adds
 * power-cable attachment points to whatever was built. Every builder works in one shared frame
 * where Y is up, the building is centered on the origin, and +Z is the front face, which is where
 * most output ports sit. Named pivots and boxes such as the status lamp, smoke vents, cable points
 * and the dropship are how other code can find the parts it needs to animate or recolor, so their
 * names and positions are part of the contract. CablePoints and CableHeight are public so that
 * cable endpoints can be computed from the same numbers the model uses.
 */
using System;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using UnityEngine;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// All members are static, and every model is drawn again from the definition alone, so nothing
    /// is remembered between calls.
    /// </summary>
    public static class BuildingModels
    {
        /// <summary>
        /// Thickness of the concrete slab under multi-tile buildings, which spans Y 0 to 0.12. The
        /// same value lifts cable points and insulators above their supports and sets the wheel
        /// radius of train cars.
        /// </summary>
        private const float FoundationHeight = 0.12f;
        /// <summary>
        /// Number of straight pieces used to approximate a curved conveyor's side rails and rubber.
        /// </summary>
        private const int CurveSegments = 8;

        /// <summary>
        /// Name given to the status lamp box so it can be looked up later by name.
        /// </summary>
        public const string StatusLampName = "StatusLamp";

        /// <summary>
        /// Bit flags for the rail arms, one bit each, so that a BuildRail mask can combine them
        /// with OR. For example, North|East = 3 draws a corner.
        /// </summary>
        public const int RailNorth = 1;
        public const int RailEast = 2;
        public const int RailSouth = 4;
        public const int RailWest = 8;

        /// <summary>
        /// Names given to the movable pivots on the dropship pad and freight array, which other
        /// code can find by name.
        /// </summary>
        public const string DropshipName = "Dropship";
        public const string ArrayTowerName = "ArrayTower";
        /// <summary>
        /// Centre height of a ground-level pipe run. A riser reuses it for its lower run.
        /// </summary>
        private const float PipeHeight = 0.35f;

        /// <summary>
        /// Names given to empty pivots at chimney tops and other emitters, marking where those
        /// effects are anchored.
        /// </summary>
        public const string SmokeName = "Smoke";
        public const string SteamName = "Steam";
        public const string SparksName = "Sparks";

        /// <summary>
        /// Adds every part of one building to parts. Curved conveyor belt surfaces come from
        /// conveyorMeshes, and shape is only read for conveyors. A kind with no case throws before
        /// any cable points are added.
        /// </summary>
        public static void Build(BuildingDefinition definition, ConveyorShape shape, ModelParts parts, BuildingMaterials materials, ConveyorMeshes conveyorMeshes)
        {
            // The kind's colour is the main paint, although the crate, power pole and rail
            // builders never receive it.
            Color paint = BuildingStyle.ColorOf(definition.Kind);

            switch (definition.Kind)
            {
                case BuildingKind.Conveyor:
                    // Any shape other than Straight counts as a curve, and its geometry is left to
                    // ConveyorGeometry and ConveyorMeshes.
                    if (shape == ConveyorShape.Straight)
                    {
                        BuildStraightConveyor(parts, materials, paint);
                    }
                    else
                    {
                        BuildCurvedConveyor(parts, materials, paint, shape, conveyorMeshes);
                    }

                    break;

                case BuildingKind.Crate:
                    BuildCrate(parts, materials);
                    break;

                case BuildingKind.Drill:
                    BuildDrill(parts, materials, paint);
                    break;

                case BuildingKind.Smelter:
                    BuildBlastKiln(parts, materials, paint);
                    break;

                case BuildingKind.Shaper:
                    BuildShaper(parts, materials, paint);
                    break;

                case BuildingKind.Assembler:
                    BuildAssembler(parts, materials, paint);
                    break;

                case BuildingKind.Splitter:
                    // The three output plates sit on the left, front (+Z) and right sides, and the
                    // input plate sits on the back. Vector2.y maps to Z in SidePlate.
                    BuildRouter(parts, materials, paint, new[] { Vector2.left, Vector2.up, Vector2.right }, new[] { Vector2.down });
                    break;

                case BuildingKind.Sorter:
                    BuildRouter(parts, materials, paint, new[] { Vector2.left, Vector2.up, Vector2.right }, new[] { Vector2.down });
                    // The sorter looks the same as the splitter except for this raised dark block
                    // with a glowing top.
                    parts.Box(new Vector3(0f, 0.42f, 0f), new Vector3(0.34f, FoundationHeight, 0.34f), materials.DarkSteel);
                    parts.Box(new Vector3(0f, 0.49f, 0f), new Vector3(0.18f, 0.03f, 0.18f), materials.StatusGlow);
                    break;

                case BuildingKind.Merger:
                    // The merger reverses the splitter: three input sides and one output at the
                    // front.
                    BuildRouter(parts, materials, paint, new[] { Vector2.up }, new[] { Vector2.left, Vector2.down, Vector2.right });
                    break;

                case BuildingKind.PowerPole:
                    BuildPowerPole(parts, materials, definition);
                    break;

                case BuildingKind.StokerBoiler:
                    BuildStokerBoiler(parts, materials, paint);
                    break;

                case BuildingKind.WellPump:
                    BuildWellPump(parts, materials, paint);
                    break;

                case BuildingKind.Container:
                    BuildContainer(parts, materials, paint);
                    break;

                case BuildingKind.Pipe:
                    // Any positive Rise draws the two-level riser. Zero or a negative value draws
                    // a flat run.
                    BuildPipe(parts, materials, paint, definition.Rise > 0);
                    break;

                case BuildingKind.Foundation:
                    // The slab spans Y -0.22 to 0, so its top sits flush with ground level, and
                    // the thin painted skin just above it marks the tile.
                    parts.Box(new Vector3(0f, -0.11f, 0f), new Vector3(1f, 0.22f, 1f), materials.Concrete);
                    parts.Box(new Vector3(0f, -0.005f, 0f), new Vector3(0.96f, 0.01f, 0.96f), materials.Paint(paint));
                    break;

                case BuildingKind.AnalysisRig:
                    BuildAnalysisRig(parts, materials, paint);
                    break;

                case BuildingKind.Recycler:
                    // The recycler reuses the analysis rig in full, then adds a hazard block and a
                    // spinning dish on top of it.
                    BuildAnalysisRig(parts, materials, paint);
                    parts.Box(new Vector3(0.3f, 1.35f, 0.3f), new Vector3(0.7f, 0.35f, 0.7f), materials.Hazard);
                    // The dish pivot is placed at 1.6, which is 0.05 above the top of the hazard
                    // block (1.35 + 0.35/2 = 1.525).
                    Transform dish = parts.Pivot(parts.Root, new Vector3(0.3f, 1.6f, 0.3f));
                    parts.Box(dish, Vector3.zero, new Vector3(0.6f, 0.08f, 0.12f), materials.DarkSteel, Quaternion.identity);
                    parts.Spin(dish, 200f);
                    break;

                case BuildingKind.Wellhead:
                    BuildWellhead(parts, materials, paint);
                    break;

                case BuildingKind.Cracker:
                    BuildCracker(parts, materials, paint);
                    break;

                case BuildingKind.Rail:
                case BuildingKind.RailSignal:
                    // Placed rails always get the straight north–south layout here. Other arm
                    // combinations come only through calling BuildRail directly with a mask.
                    BuildRail(parts, materials, RailNorth | RailSouth, definition.Kind == BuildingKind.RailSignal);
                    break;

                case BuildingKind.LoadingStation:
                case BuildingKind.UnloadingStation:
                    BuildContainer(parts, materials, paint);
                    // The loading and unloading stations are the container model with a wide
                    // canopy at 1.75, held up by a short post that rises from the container's top
                    // rim at 1.48.
                    parts.Box(new Vector3(0f, 1.75f, 0f), new Vector3(1.95f, 0.08f, 1.95f), materials.DarkSteel);
                    parts.Box(new Vector3(0f, 1.62f, 0f), new Vector3(0.12f, 0.2f, 0.12f), materials.Steel);
                    break;

                case BuildingKind.Locomotive:
                    // A locomotive is a train car with a cab.
                    BuildTrainCar(parts, materials, paint, locomotive: true);
                    break;

                case BuildingKind.HydroTurbine:
                    BuildTurbine(parts, materials, paint);
                    break;

                case BuildingKind.DropshipPad:
                    BuildDropshipPad(parts, materials, paint);
                    break;

                case BuildingKind.FreightArray:
                    BuildFreightArray(parts, materials, paint);
                    break;

                case BuildingKind.SteamPlant:
                    BuildSteamPlant(parts, materials, paint);
                    break;

                case BuildingKind.SolarArray:
                    BuildSolarArray(parts, materials, paint);
                    break;

                case BuildingKind.Battery:
                    BuildBattery(parts, materials, paint);
                    break;

                case BuildingKind.GeothermalPlant:
                    BuildGeothermal(parts, materials, paint);
                    break;

                case BuildingKind.FusionCore:
                    BuildFusionCore(parts, materials, paint);
                    break;

                case BuildingKind.LogicGate:
                case BuildingKind.BeltSensor:
                case BuildingKind.StorageSensor:
                    BuildLogic(parts, materials, paint, definition.Kind);
                    break;

                default:
                    // The exception carries the unhandled kind as its actual value.
                    throw new ArgumentOutOfRangeException(nameof(definition), definition.Kind, "No model for this building kind.");
            }

            // Runs after the switch for every handled kind, and does nothing when the definition
            // asks for zero cable points.
            AddCablePoints(definition, parts, materials);
        }

        /// <summary>
        /// Draws a chevron pointing toward +Z. For a conveyor it lies on the belt inside the tile;
        /// for other buildings it sits just beyond the front edge.
        /// </summary>
        public static void AddDirectionArrow(FenraTix.Simulation.Buildings.BuildingDefinition definition, ModelParts parts, UnityEngine.Material material)
        {
            bool conveyor = definition.Kind == BuildingKind.Conveyor;

            // Buildings that declare ports get no arrow from this method; only conveyors and
            // buildings without ports get one.
            if (!conveyor && definition.Ports.Count > 0)
            {
                return;
            }

            // Conveyors use their own set of numbers so the arrow fits inside the tile. Other
            // buildings scale off their size instead.
            float thickness = conveyor ? 0.24f : 0.03f;
            float half = definition.Size * 0.5f;
            // Example: a building of size 3 has half = 1.5, so the arrow runs from Z 1.62 to 2.0,
            // just outside the front face.
            float from = conveyor ? -0.18f : half + 0.12f;
            float to = conveyor ? 0.24f : half + 0.5f;
            float stemHalf = conveyor ? 0.24f : 0.35f;
            float stemWidth = conveyor ? 0.08f : 0.1f;

            // The two strokes start at ±stemHalf on the back line and meet at (0, to), which forms
            // the tip of the chevron.
            parts.Segment(new Vector2(-stemHalf, from), new Vector2(0f, to), thickness, stemWidth, 0.04f, material, stemWidth);
            parts.Segment(new Vector2(stemHalf, from), new Vector2(0f, to), thickness, stemWidth, 0.04f, material, stemWidth);
        }

        /// <summary>
        /// For each port, draws a square outline and a chevron on the tile just outside the
        /// building face, coloured by whether the port is an input or an output.
        /// </summary>
        public static void AddPortMarkers(FenraTix.Simulation.Buildings.BuildingDefinition definition, ModelParts parts, BuildingMaterials materials)
        {
            foreach (PortDefinition port in definition.Ports)
            {
                Material material = port.Flow == PortFlow.Input ? materials.PortInput : materials.PortOutput;
                // Example: size 2, column 1 gives x = 0.5.
                float x = ColumnX(definition.Size, port.Column);
                // Z is the centre of the neighbouring tile, half a unit beyond the face. For size
                // 2 that is +1.5 for the front and -1.5 for the back.
                float z = port.Side == PortSide.Front ? definition.Size * 0.5f + 0.5f : -definition.Size * 0.5f - 0.5f;

                // Four thin boxes at ±0.42 from the tile centre make a 0.9-wide square outline.
                parts.Box(new Vector3(x, 0.02f, z - 0.42f), new Vector3(0.9f, 0.03f, 0.06f), material);
                parts.Box(new Vector3(x, 0.02f, z + 0.42f), new Vector3(0.9f, 0.03f, 0.06f), material);
                parts.Box(new Vector3(x - 0.42f, 0.02f, z), new Vector3(0.06f, 0.03f, 0.9f), material);
                parts.Box(new Vector3(x + 0.42f, 0.02f, z), new Vector3(0.06f, 0.03f, 0.9f), material);

                // The chevron points toward +Z for both sides and both flows; only the material
                // tells inputs from outputs.
                parts.Segment(new Vector2(x - 0.2f, z - 0.12f), new Vector2(x, z + 0.16f), 0.03f, 0.08f, 0.03f, material, 0.08f);
                parts.Segment(new Vector2(x + 0.2f, z - 0.12f), new Vector2(x, z + 0.16f), 0.03f, 0.08f, 0.03f, material, 0.08f);
            }
        }

        /// <summary>
        /// Draws a post from baseY to baseY + 0.72 and puts the lamp box right on top of it,
        /// spanning 0.72 to 0.92 above baseY.
        /// </summary>
        private static void StatusLamp(ModelParts p, BuildingMaterials m, float x, float baseY, float z)
        {
            p.Cylinder(new Vector3(x, baseY + 0.36f, z), 0.04f, 0.72f, m.DarkSteel);
            // The lamp starts with the idle material, and its fixed name is what lets the lamp be
            // found again.
            UnityEngine.Object box = p.Box(new Vector3(x, baseY + 0.82f, z), new Vector3(0.22f, 0.2f, 0.22f), m.LampIdle);
            box.name = StatusLampName;
        }

        /// <summary>
        /// Gives CablePoint0, CablePoint1 and so on. The index matches the position in the
        /// CablePoints array.
        /// </summary>
        public static string CablePointName(int index) => string.Format("CablePoint{0}", index);

        /// <summary>
        /// Works out where each cable attaches, relative to the building centre. AddCablePoints
        /// places its pivots from this same array, so the two always agree.
        /// </summary>
        public static Vector3[] CablePoints(FenraTix.Simulation.Buildings.BuildingDefinition definition)
        {
            int count = definition.CablePoints;
            Vector3[] points = new Vector3[count];

            // When there are no cable points, the result is an empty array rather than null.
            if (count == 0)
            {
                return points;
            }

            // Power poles spread their points over the four compass directions, filling one
            // cross-arm level at a time.
            if (definition.Kind == BuildingKind.PowerPole)
            {
                float[] floors = PoleFloors(definition);
                // Relay poles have longer cross-arms (half-length 0.8) than normal poles (0.5), so
                // the points sit further out.
                float reach = IsRelay(definition) ? 0.72f : 0.42f;
                Vector3[] heading = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };

                for (int i = 0; i < count; i++)
                {
                    // Every four points move down to the next level. The index is clamped, so
                    // points after the last level repeat earlier positions. Example: on a relay
                    // pole, points 0–3 sit at 4.19 + 0.12 = 4.31 and points 4–7 at 3.29 + 0.12 =
                    // 3.41.
                    float y = floors[Math.Min(i / heading.Length, floors.Length - 1)] + FoundationHeight;
                    // Points 0 to 3 head forward, right, back and left in that order.
                    points[i] = heading[i % heading.Length] * reach + new Vector3(0f, y, 0f);
                }

                return points;
            }

            // Other buildings line their points up along X on a crossbar at the top of a mast in
            // the back-left corner.
            Vector3 mast = AntennaMast(definition);

            for (int i = 0; i < count; i++)
            {
                // The points are spread evenly over 0.32 around the mast. Example: with 3 points
                // the offsets are -0.16, 0 and +0.16. Math.Max keeps a single point from dividing
                // by zero, which puts it at -0.16.
                points[i] = new Vector3(mast.x - 0.16f + 0.32f * i / Math.Max(1, count - 1),
                    mast.y + FoundationHeight, mast.z);
            }

            return points;
        }

        /// <summary>
        /// Gives the heights of the cross-arm tops. A normal pole has one level at its cable
        /// height; a relay pole has two.
        /// </summary>
        private static float[] PoleFloors(FenraTix.Simulation.Buildings.BuildingDefinition definition)
        {
            float top = CableHeight(definition);

            if (!IsRelay(definition))
            {
                return new[] { top };
            }

            // With the relay cable height of 4.75, the two levels are 4.19 and 3.29, upper level
            // first.
            return new[] { top - 0.56f, top - 1.46f };
        }

        /// <summary>
        /// Returns the top of the antenna mast in the corner at negative X and negative Z, 0.15 in
        /// from each edge. Taller kinds get a taller mast so it rises above their roofs.
        /// </summary>
        private static Vector3 AntennaMast(FenraTix.Simulation.Buildings.BuildingDefinition definition)
        {
            // Example: size 2 puts the corner at -0.85 on both X and Z.
            float corner = -definition.Size * 0.5f + 0.15f;
            float top = definition.Kind switch
            {
                BuildingKind.Drill => 3.5f,
                BuildingKind.StokerBoiler => 3.4f,
                BuildingKind.Shaper => 2.7f,
                _ => 2.6f
            };

            return new Vector3(corner, top, corner);
        }

        /// <summary>
        /// Adds a glass insulator and a named empty pivot at each cable point. The pivots are what
        /// make the points findable by name.
        /// </summary>
        private static void AddCablePoints(FenraTix.Simulation.Buildings.BuildingDefinition definition, ModelParts p, BuildingMaterials m)
        {
            Vector3[] points = CablePoints(definition);

            if (points.Length == 0)
            {
                return;
            }

            // Only buildings that are not power poles need a separate mast, because a pole's own
            // cross-arms carry the insulators.
            if (definition.Kind != BuildingKind.PowerPole)
            {
                Vector3 mast = AntennaMast(definition);
                // The mast is centred halfway between the slab top and mast.y, and its length is
                // the gap between them, so it stands on the slab and ends at the crossbar.
                p.Cylinder(new Vector3(mast.x, (mast.y + FoundationHeight) * 0.5f, mast.z), 0.045f, mast.y - FoundationHeight, m.DarkSteel);
                p.Box(new Vector3(mast.x, mast.y, mast.z), new Vector3(0.46f, 0.05f, 0.06f), m.DarkSteel);
            }

            for (int i = 0; i < points.Length; i++)
            {
                // The insulator is as tall as FoundationHeight and is centred 0.06 below the
                // point, so it fills the space from the support's top up to the point itself.
                p.Cylinder(points[i] - new Vector3(0f, 0.06f, 0f), 0.045f, FoundationHeight, m.Glass);
                // The pivot sits exactly at the computed point and is named by its index.
                UnityEngine.Object tip = p.Pivot(p.Root, points[i]);
                tip.name = CablePointName(i);
            }
        }

        /// <summary>
        /// Gives the X centre of a one-unit column across a building of the given width. Example:
        /// size 3 gives columns 0, 1, 2 at -1, 0, 1, and size 2 gives -0.5 and 0.5.
        /// </summary>
        public static float ColumnX(int size, int column)
        {
            return -size * 0.5f + 0.5f + column;
        }

        /// <summary>
        /// The belt runs along Z across the whole one-unit tile, so neighbouring belts join up end
        /// to end.
        /// </summary>
        private static void BuildStraightConveyor(ModelParts p, BuildingMaterials m, Color paint)
        {
            p.Box(new Vector3(0f, 0.03f, -0.36f), new Vector3(0.88f, 0.06f, 0.08f), m.DarkSteel);
            p.Box(new Vector3(0f, 0.03f, 0.36f), new Vector3(0.88f, 0.06f, 0.08f), m.DarkSteel);
            p.Box(new Vector3(-0.43f, 0.13f, 0f), new Vector3(0.07f, 0.14f, 1f), m.Paint(paint));
            p.Box(new Vector3(0.43f, 0.13f, 0f), new Vector3(0.07f, 0.14f, 1f), m.Paint(paint));
            // The rubber top sits at 0.16, and the belt surface goes 0.001 above it so the two
            // faces do not overlap.
            p.Box(new Vector3(0f, 0.135f, 0f), new Vector3(0.79f, 0.05f, 1f), m.Rubber);
            // The flat belt surface is placed at the same height as the curved belts' custom mesh,
            // so straight and curved belts line up.
            p.Surface(new Vector3(0f, 0.161f, 0f), new Vector2(0.79f, 1f), m.Belt);
        }

        /// <summary>
        /// Builds a curve from straight pieces between sampled points, using the same lateral
        /// offsets (±0.43) and rubber width (0.79) as the straight belt.
        /// </summary>
        private static void BuildCurvedConveyor(ModelParts p, BuildingMaterials m, Color paint, ConveyorShape shape, ConveyorMeshes meshes)
        {
            // A single dark crossbar drawn at the curve's halfway point.
            p.Segment(ConveyorGeometry.Point(shape, 0.5f, 0.44f), ConveyorGeometry.Point(shape, 0.5f, -0.44f), 0.03f, 0.08f, 0.06f, m.DarkSteel, 0f);

            // Example: with 8 segments, piece 3 runs from 0.375 to 0.5.
            for (int i = 0; i < CurveSegments; i++)
            {
                float from = i / (float)CurveSegments;
                float to = (i + 1) / (float)CurveSegments;
                p.Segment(ConveyorGeometry.Point(shape, from, 0.43f), ConveyorGeometry.Point(shape, to, 0.43f), 0.13f, 0.07f, 0.14f, m.Paint(paint), 0.04f);
                p.Segment(ConveyorGeometry.Point(shape, from, -0.43f), ConveyorGeometry.Point(shape, to, -0.43f), 0.13f, 0.07f, 0.14f, m.Paint(paint), 0.04f);
                p.Segment(ConveyorGeometry.Point(shape, from, 0f), ConveyorGeometry.Point(shape, to, 0f), 0.135f, 0.79f, 0.05f, m.Rubber, 0.05f);
            }

            // The belt surface is a prebuilt mesh chosen for the shape, not assembled from
            // segments.
            p.CustomMesh(meshes.SurfaceFor(shape), new Vector3(0f, 0.161f, 0f), m.Belt);
        }

        /// <summary>
        /// Draws a one-tile crate: a wooden body and lid, four corner posts, two bands around it
        /// and a front latch.
        /// </summary>
        private static void BuildCrate(ModelParts p, BuildingMaterials m)
        {
            p.Box(new Vector3(0f, 0.3f, 0f), new Vector3(0.74f, 0.56f, 0.74f), m.Wood);
            p.Box(new Vector3(0f, 0.61f, 0f), new Vector3(0.78f, 0.06f, 0.78f), m.Wood);

            // Each entry from Corners is an (x, z) pair.
            foreach (Vector2 corner in Corners(0.36f))
            {
                p.Box(new Vector3(corner.x, 0.32f, corner.y), new Vector3(0.07f, 0.62f, 0.07f), m.DarkSteel);
            }

            p.Box(new Vector3(0f, 0.14f, 0f), new Vector3(0.765f, 0.05f, 0.765f), m.DarkSteel);
            p.Box(new Vector3(0f, 0.46f, 0f), new Vector3(0.765f, 0.05f, 0.765f), m.DarkSteel);
            p.Box(new Vector3(0f, 0.5f, 0.39f), new Vector3(0.12f, 0.14f, 0.03f), m.Steel);
        }

        /// <summary>
        /// Draws a three-tile drill: a painted base, a frame tower with two rings of braces, a head
        /// on top, and a spinning auger in the middle.
        /// </summary>
        private static void BuildDrill(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 3);
            p.Box(new Vector3(0f, 0.2f, 0f), new Vector3(2.46f, 0.16f, 2.46f), m.DarkSteel);
            p.Box(new Vector3(0f, 0.63f, 0f), new Vector3(2.3f, 0.7f, 2.3f), m.Paint(paint));
            p.Box(new Vector3(0f, 1f, 0f), new Vector3(2.38f, 0.06f, 2.38f), m.DarkSteel);

            foreach (Vector2 corner in Corners(0.5f))
            {
                // The posts span 1.03 to 2.6, from the top of the deck to the upper brace ring.
                p.Box(new Vector3(corner.x, 1.815f, corner.y), new Vector3(0.1f, 1.57f, 0.1f), m.Steel);
            }

            foreach (float band in new[] { 1.8f, 2.6f })
            {
                p.Box(new Vector3(0f, band, -0.5f), new Vector3(1.1f, 0.08f, 0.08f), m.Steel);
                p.Box(new Vector3(0f, band, 0.5f), new Vector3(1.1f, 0.08f, 0.08f), m.Steel);
                p.Box(new Vector3(-0.5f, band, 0f), new Vector3(0.08f, 0.08f, 1.1f), m.Steel);
                p.Box(new Vector3(0.5f, band, 0f), new Vector3(0.08f, 0.08f, 1.1f), m.Steel);
            }

            p.Box(new Vector3(0f, 2.86f, 0f), new Vector3(0.7f, 0.45f, 0.7f), m.Paint(paint));
            p.Box(new Vector3(0f, 3.11f, 0f), new Vector3(0.76f, 0.06f, 0.76f), m.DarkSteel);

            // Everything added under the rotor pivot moves with it when it spins. The pivot sits
            // on the deck top at 1.03.
            Transform rotor = p.Pivot(p.Root, new Vector3(0f, 1.03f, 0f));
            p.Cylinder(rotor, new Vector3(0f, 0.785f, 0f), 0.1f, 1.57f, m.Steel, Quaternion.identity);

            // Seven flights spaced 0.2 apart, each turned 45° from the one below it.
            for (int step = 0; step < 7; step++)
            {
                p.Box(rotor, new Vector3(0f, 0.15f + step * 0.2f, 0f), new Vector3(0.44f, 0.035f, 0.08f), m.DarkSteel, Quaternion.Euler(0f, step * 45f, 0f));
            }

            // The spin is set on the pivot, so it moves every part that was parented to it.
            p.Spin(rotor, 200f);

            StatusLamp(p, m, 0.95f, 1.03f, 0.95f);
            p.Box(new Vector3(0f, 0.63f, 1.16f), new Vector3(0.7f, 0.5f, 0.04f), m.PortOutput);
            // A chute on the front (+Z) face, tilted 25° about X, next to the output plate.
            p.Box(p.Root, new Vector3(0f, 0.62f, 1.27f), new Vector3(0.48f, 0.08f, 0.46f), m.DarkSteel, Quaternion.Euler(25f, 0f, 0f));
        }

        /// <summary>
        /// Draws a two-tile shaper: a press frame whose cutter head moves back and forth between
        /// two pillars, with the output at the front and the input at the back, both in column 0.
        /// </summary>
        private static void BuildShaper(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 2);
            // For a width of 2 this is -0.5, so both ports line up with column 0 of the building.
            float portX = ColumnX(2, 0);

            p.Box(new Vector3(0f, 0.32f, 0f), new Vector3(1.66f, 0.4f, 1.66f), m.Paint(paint));
            p.Box(new Vector3(0f, 0.58f, 0f), new Vector3(0.7f, 0.12f, 0.6f), m.Steel);
            p.Box(new Vector3(-0.62f, 1.12f, 0f), new Vector3(0.26f, 1.2f, 0.46f), m.DarkSteel);
            p.Box(new Vector3(0.62f, 1.12f, 0f), new Vector3(0.26f, 1.2f, 0.46f), m.DarkSteel);
            p.Box(new Vector3(0f, 1.86f, 0f), new Vector3(1.5f, 0.3f, 0.54f), m.Paint(paint));
            p.Cylinder(new Vector3(0f, 1.56f, 0f), 0.13f, 0.3f, m.Steel);

            // The cutter pivot hangs below the crossbeam, and its oscillation moves the cutter box
            // attached to it.
            Transform cutter = p.Pivot(p.Root, new Vector3(0f, 1.28f, 0f));
            p.Box(cutter, Vector3.zero, new Vector3(0.66f, 0.2f, 0.54f), m.DarkSteel, Quaternion.identity);
            p.Oscillate(cutter, 0.55f, 0.8f);

            StatusLamp(p, m, 0.55f, 2.01f, 0f);
            p.Box(new Vector3(portX, 0.4f, 0.84f), new Vector3(0.62f, 0.36f, 0.04f), m.PortOutput);
            p.Box(new Vector3(portX, 0.38f, 0.85f), new Vector3(0.44f, 0.24f, 0.04f), m.Rubber);
            p.Box(new Vector3(portX, 0.4f, -0.84f), new Vector3(0.62f, 0.36f, 0.04f), m.PortInput);
            p.Box(new Vector3(portX, 0.38f, -0.85f), new Vector3(0.44f, 0.24f, 0.04f), m.Rubber);
        }

        /// <summary>
        /// Draws a one-tile box with a coloured plate on each listed side. Each side is a unit
        /// Vector2 in the X–Z plane.
        /// </summary>
        private static void BuildRouter(ModelParts p, BuildingMaterials m, Color paint, Vector2[] outputs, Vector2[] inputs)
        {
            p.Box(new Vector3(0f, 0.16f, 0f), new Vector3(0.84f, 0.32f, 0.84f), m.Paint(paint));
            p.Box(new Vector3(0f, 0.34f, 0f), new Vector3(0.7f, 0.04f, 0.7f), m.DarkSteel);

            foreach (Vector2 side in outputs)
            {
                SidePlate(p, side, m.PortOutput);
            }

            foreach (Vector2 side in inputs)
            {
                SidePlate(p, side, m.PortInput);
            }
        }

        /// <summary>
        /// Puts a thin plate at the middle of the given side, 0.44 out from the centre.
        /// </summary>
        private static void SidePlate(ModelParts p, Vector2 side, Material material)
        {
            // Plates on the left and right sides are thin in X; front and back plates are thin in
            // Z.
            Vector3 size = Mathf.Abs(side.x) > 0f
                ? new Vector3(0.04f, 0.2f, 0.46f)
                : new Vector3(0.46f, 0.2f, 0.04f);
            p.Box(new Vector3(side.x * 0.44f, 0.16f, side.y * 0.44f), size, material);
        }

        /// <summary>
        /// Draws a two-tile brick kiln. The paint colour is passed in as brick for the masonry
        /// walls. The output opening glows at the front, and the input is at the back.
        /// </summary>
        private static void BuildBlastKiln(ModelParts p, BuildingMaterials m, Color brick)
        {
            Foundation(p, m, 2);
            float portX = ColumnX(2, 0);

            p.Box(new Vector3(0f, 0.62f, 0f), new Vector3(1.6f, 1f, 1.6f), m.Masonry(brick));
            p.Box(new Vector3(0f, 1.29f, 0f), new Vector3(1.3f, 0.34f, 1.3f), m.Masonry(brick));
            p.Box(new Vector3(0f, 0.35f, 0f), new Vector3(1.64f, 0.07f, 1.64f), m.DarkSteel);
            p.Box(new Vector3(0f, 1.08f, 0f), new Vector3(1.64f, 0.07f, 1.64f), m.DarkSteel);

            foreach (Vector2 corner in Corners(0.79f))
            {
                p.Box(new Vector3(corner.x, 0.62f, corner.y), new Vector3(0.1f, 1f, 0.1f), m.DarkSteel);
            }

            p.Box(new Vector3(portX, 0.58f, 0.805f), new Vector3(0.66f, 0.52f, 0.04f), m.PortOutput);
            p.Box(new Vector3(portX, 0.56f, 0.815f), new Vector3(0.48f, 0.34f, 0.04f), m.FireGlow);

            foreach (float offset in new[] { -0.15f, 0f, 0.15f })
            {
                p.Box(new Vector3(portX + offset, 0.56f, 0.845f), new Vector3(0.035f, 0.36f, 0.03f), m.DarkSteel);
            }

            p.Box(new Vector3(portX, 0.5f, -0.86f), new Vector3(0.6f, 0.4f, 0.14f), m.PortInput);
            p.Box(new Vector3(portX, 0.48f, -0.875f), new Vector3(0.44f, 0.28f, 0.14f), m.Rubber);
            StatusLamp(p, m, -0.42f, 1.46f, 0.42f);

            // The chimney sits over the back-right corner, at X 0.38 and Z -0.38.
            Vector2 exhaust = new Vector2(0.38f, -0.38f);

            p.Cylinder(new Vector3(exhaust.x, 2f, exhaust.y), 0.17f, 1.4f, m.DarkSteel);
            p.Cylinder(new Vector3(exhaust.x, 2.72f, exhaust.y), 0.21f, 0.08f, m.DarkSteel);
            p.Cylinder(new Vector3(exhaust.x, 2.765f, exhaust.y), 0.12f, 0.02f, m.Rubber);
            // The named smoke pivot sits at 2.8, just above the chimney cap (2.72 ± 0.04).
            UnityEngine.Object vent = p.Pivot(p.Root, new Vector3(exhaust.x, 2.8f, exhaust.y));
            vent.name = SmokeName;
        }

        /// <summary>
        /// Draws a three-tile assembler: a glass-sided body with a spinning table on the roof and a
        /// bent pipe.
        /// </summary>
        private static void BuildAssembler(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 3);

            p.Box(new Vector3(0f, 0.77f, 0f), new Vector3(2.5f, 1.3f, 2.5f), m.Paint(paint));

            foreach (Vector2 corner in Corners(1.24f))
            {
                p.Box(new Vector3(corner.x, 0.83f, corner.y), new Vector3(0.18f, 1.42f, 0.18f), m.DarkSteel);
            }

            p.Box(new Vector3(0f, 1.47f, 0f), new Vector3(2.62f, 0.1f, 2.62f), m.DarkSteel);
            p.Box(new Vector3(-1.255f, 0.95f, 0f), new Vector3(0.04f, 0.42f, 1.4f), m.Glass);
            p.Box(new Vector3(1.255f, 0.95f, 0f), new Vector3(0.04f, 0.42f, 1.4f), m.Glass);
            // Full-width ports on the front (+Z) and back faces, just inside the building's 1.5
            // half-width.
            Port(p, m.PortOutput, m.Rubber, 1.27f);
            Port(p, m.PortInput, m.Rubber, -1.27f);

            Vector2 trough = new Vector2(0.55f, -0.55f);

            p.Cylinder(new Vector3(trough.x, 1.62f, trough.y), 0.5f, 0.2f, m.DarkSteel);

            Transform table = p.Pivot(p.Root, new Vector3(trough.x, 1.73f, trough.y));

            // Three blades 60° apart give six arms.
            for (int rotation = 0; rotation < 3; rotation++)
            {
                p.Box(table, Vector3.zero, new Vector3(0.86f, 0.02f, 0.12f), m.Steel, Quaternion.Euler(0f, rotation * 60f, 0f));
            }

            p.Cylinder(table, new Vector3(0f, 0.01f, 0f), 0.08f, 0.06f, m.Steel, Quaternion.identity);
            p.Spin(table, 300f);
            // Turning 90° about Z lays the pipe along X. Its left end meets the top of the
            // vertical pipe at X -1.34.
            p.Cylinder(p.Root, new Vector3(-0.42f, 1.6f, 0.65f), 0.07f, 1.84f, m.Steel, Quaternion.Euler(0f, 0f, 90f));
            p.Cylinder(new Vector3(-1.34f, 0.85f, 0.65f), 0.07f, 1.5f, m.Steel);
            StatusLamp(p, m, 1f, 1.52f, 1f);
        }

        /// <summary>
        /// Relay poles carry their cables higher. Both the pole model and the cable points use this
        /// value.
        /// </summary>
        public static float CableHeight(FenraTix.Simulation.Buildings.BuildingDefinition definition)
        {
            return IsRelay(definition) ? 4.75f : 2.95f;
        }

        /// <summary>
        /// A pole counts as a relay when its reach is greater than 20; a reach of exactly 20 is a
        /// normal pole.
        /// </summary>
        private static bool IsRelay(FenraTix.Simulation.Buildings.BuildingDefinition definition) => definition.PoleReach > 20;

        /// <summary>
        /// Draws a power pole. A relay pole is a tapered three-stage steel tower with two levels of
        /// cross-arms; a normal pole is a single steel mast with one cross-arm. The lamp sits on
        /// top of both.
        /// </summary>
        private static void BuildPowerPole(ModelParts p, BuildingMaterials m, FenraTix.Simulation.Buildings.BuildingDefinition definition)
        {
            bool relay = IsRelay(definition);

            // The relay pole's base is wider (0.86 against 0.5) to carry the taller tower.
            p.Box(new Vector3(0f, 0.08f, 0f), new Vector3(relay ? 0.86f : 0.5f, 0.16f, relay ? 0.86f : 0.5f), m.Concrete);

            float top = CableHeight(definition);

            if (relay)
            {
                // Three stacked stages that get thinner as they rise, spanning about 0.15–1.95,
                // 1.95–3.55 and 3.5–4.6.
                p.Box(new Vector3(0f, 1.05f, 0f), new Vector3(0.56f, 1.8f, 0.56f), m.DarkSteel);
                p.Box(new Vector3(0f, 2.75f, 0f), new Vector3(0.38f, 1.6f, 0.38f), m.DarkSteel);
                p.Box(new Vector3(0f, 4.05f, 0f), new Vector3(0.22f, 1.1f, 0.22f), m.DarkSteel);

                foreach (float tier in new[] { 0.6f, 1.5f, 2.3f, 3.2f })
                {
                    // Hazard bands below height 2 are wider, to match the thicker lower stage.
                    p.Box(new Vector3(0f, tier, 0f), new Vector3(tier < 2f ? 0.62f : 0.44f, 0.06f, tier < 2f ? 0.62f : 0.44f), m.Hazard);
                }

                // Each cross-arm is 0.08 thick and centred 0.04 below its level, so its top is
                // exactly at the level and the insulators from AddCablePoints rest on it.
                foreach (float floor in PoleFloors(definition))
                {
                    p.Box(new Vector3(0f, floor - 0.04f, 0f), new Vector3(1.6f, 0.08f, 0.12f), m.DarkSteel);
                    p.Box(new Vector3(0f, floor - 0.04f, 0f), new Vector3(0.12f, 0.08f, 1.6f), m.DarkSteel);
                }
            }
            else
            {
                // The mast spans 0.1 to 2.9. The cross-arm top is at 2.95, which matches
                // CableHeight.
                p.Cylinder(new Vector3(0f, 1.5f, 0f), 0.07f, 2.8f, m.Steel);
                p.Box(new Vector3(0f, top - 0.035f, 0f), new Vector3(1f, 0.07f, 0.09f), m.DarkSteel);
                p.Box(new Vector3(0f, top - 0.035f, 0f), new Vector3(0.09f, 0.07f, 1f), m.DarkSteel);
            }

            // The lamp sits just above the highest point of the pole and is named so that it is
            // found the same way as StatusLamp.
            UnityEngine.Object lamp = p.Box(new Vector3(0f, relay ? top + 0.12f : top + 0.09f, 0f), new Vector3(0.16f, 0.16f, 0.16f), m.LampIdle);
            lamp.name = StatusLampName;
        }

        /// <summary>
        /// Draws a three-tile boiler: a brick firebox with a fire glow, a painted horizontal drum,
        /// a spinning blower, and a stack with a smoke vent.
        /// </summary>
        private static void BuildStokerBoiler(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 3);
            p.Box(new Vector3(0f, 0.62f, -0.75f), new Vector3(2.3f, 1f, 0.9f), m.Masonry(new Color(0.45f, 0.26f, 0.2f)));
            p.Box(new Vector3(-1.16f, 0.55f, -0.75f), new Vector3(0.04f, 0.4f, 0.5f), m.FireGlow);
            // Turning 90° about X lays the drum along Z, from -1.05 to 1.25.
            p.Cylinder(p.Root, new Vector3(0f, 1.35f, 0.1f), 0.62f, 2.3f, m.Paint(paint), Quaternion.Euler(90f, 0f, 0f));

            foreach (float along in new[] { -0.7f, 0.1f, 0.9f })
            {
                p.Cylinder(p.Root, new Vector3(0f, 1.35f, along), 0.65f, 0.08f, m.DarkSteel, Quaternion.Euler(90f, 0f, 0f));
            }

            p.Box(new Vector3(0.55f, 0.55f, 0.95f), new Vector3(1f, 0.75f, 0.8f), m.Steel);

            // The blower disc is turned to face along X, and its hazard blade spins with it.
            Transform blower = p.Pivot(p.Root, new Vector3(-0.45f, 0.62f, 0.95f));
            p.Cylinder(blower, Vector3.zero, 0.42f, 0.12f, m.DarkSteel, Quaternion.Euler(0f, 0f, 90f));
            p.Box(blower, Vector3.zero, new Vector3(0.14f, 0.78f, 0.1f), m.Hazard, Quaternion.identity);
            p.Spin(blower, 240f);
            p.Cylinder(new Vector3(0.85f, 2.4f, -0.85f), 0.2f, 2.6f, m.DarkSteel);
            p.Cylinder(new Vector3(0.85f, 3.72f, -0.85f), 0.25f, 0.1f, m.DarkSteel);

            // The smoke pivot sits just above the stack cap at 3.72.
            UnityEngine.Object vent = p.Pivot(p.Root, new Vector3(0.85f, 3.8f, -0.85f));
            vent.name = SmokeName;

            Port(p, m.PortInput, m.Rubber, -1.27f);
            StatusLamp(p, m, -1f, 1.12f, 1.05f);
        }

        /// <summary>
        /// Draws a one-tile hand pump with a lever that rocks back and forth.
        /// </summary>
        private static void BuildWellPump(ModelParts p, BuildingMaterials m, Color paint)
        {
            p.Box(new Vector3(0f, 0.06f, 0f), new Vector3(0.86f, 0.12f, 0.86f), m.Concrete);
            p.Cylinder(new Vector3(0f, 0.45f, 0f), 0.16f, 0.66f, m.Paint(paint));
            p.Cylinder(p.Root, new Vector3(0.2f, 0.62f, 0f), 0.04f, 0.3f, m.Steel, Quaternion.Euler(0f, 0f, 90f));

            // The lever box itself is passed to Oscillate, without its own pivot.
            Transform lever = p.Box(new Vector3(-0.2f, 0.86f, 0f), new Vector3(0.5f, 0.05f, 0.06f), m.DarkSteel);
            p.Oscillate(lever, 0.06f, 1.6f);
            StatusLamp(p, m, 0.28f, 0.12f, 0.28f);
        }

        /// <summary>
        /// Draws a two-tile container with ribbed sides, with two outputs at the front and two
        /// inputs at the back. The loading and unloading stations reuse it.
        /// </summary>
        private static void BuildContainer(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 2);
            p.Box(new Vector3(0f, 0.8f, 0f), new Vector3(1.8f, 1.3f, 1.76f), m.Paint(paint));

            // Nine ribs at X -0.8 to 0.8, spaced 0.2 apart.
            for (int stripe = -4; stripe <= 4; stripe++)
            {
                // Multiplying the Color by 0.85 scales all four channels, which makes the ribs
                // darker than the body.
                p.Box(new Vector3(stripe * 0.2f, 0.8f, 0f), new Vector3(0.05f, 1.26f, 1.79f), m.Paint(paint * 0.85f));
            }

            p.Box(new Vector3(0f, 1.48f, 0f), new Vector3(1.84f, 0.06f, 1.8f), m.DarkSteel);

            foreach (Vector2 corner in Corners(0.88f))
            {
                p.Box(new Vector3(corner.x, 0.8f, corner.y), new Vector3(0.08f, 1.36f, 0.08f), m.DarkSteel);
            }

            // One pair of ports for each column, at X -0.5 and 0.5.
            for (int column = 0; column < 2; column++)
            {
                float x = ColumnX(2, column);
                p.Box(new Vector3(x, 0.45f, 0.9f), new Vector3(0.6f, 0.56f, 0.04f), m.PortOutput);
                p.Box(new Vector3(x, 0.43f, 0.91f), new Vector3(0.42f, 0.4f, 0.04f), m.Rubber);
                p.Box(new Vector3(x, 0.45f, -0.9f), new Vector3(0.6f, 0.56f, 0.04f), m.PortInput);
                p.Box(new Vector3(x, 0.43f, -0.91f), new Vector3(0.42f, 0.4f, 0.04f), m.Rubber);
            }
        }

        /// <summary>
        /// Draws a two-tile analysis rig: a glass-fronted body with a moving block on top and one
        /// input at the back. The recycler reuses it.
        /// </summary>
        private static void BuildAnalysisRig(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 2);
            p.Box(new Vector3(0f, 0.55f, 0f), new Vector3(1.7f, 0.9f, 1.6f), m.Paint(paint));
            p.Box(new Vector3(0f, 0.6f, 0.81f), new Vector3(1.2f, 0.6f, 0.04f), m.Glass);
            p.Box(new Vector3(0f, 1.1f, 0f), new Vector3(1.76f, 0.1f, 1.66f), m.DarkSteel);

            // The block hangs from its own pivot, so the oscillation moves the pivot rather than
            // the rig.
            Transform ball = p.Pivot(p.Root, new Vector3(0f, 1.5f, 0f));
            p.Box(ball, Vector3.zero, new Vector3(0.6f, 0.5f, 0.6f), m.Steel, Quaternion.identity);
            p.Oscillate(ball, 0.12f, 0.7f);

            float portX = ColumnX(2, 0);

            p.Box(new Vector3(portX, 0.45f, -0.82f), new Vector3(0.6f, 0.4f, 0.04f), m.PortInput);
            p.Box(new Vector3(portX, 0.43f, -0.83f), new Vector3(0.44f, 0.28f, 0.04f), m.Rubber);
            StatusLamp(p, m, 0.7f, 1.15f, 0.6f);
        }

        /// <summary>
        /// Draws a two-tile wellhead: a casing, a painted upright, and a long arm that rocks on a
        /// pivot at its top.
        /// </summary>
        private static void BuildWellhead(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 2);
            p.Cylinder(new Vector3(0.45f, 0.4f, 0.45f), 0.18f, 0.6f, m.DarkSteel);
            p.Box(new Vector3(-0.4f, 0.8f, 0f), new Vector3(0.12f, 1.4f, 0.5f), m.Paint(paint));

            // The arm and its counterweight are offset in +X from the pivot, so the oscillation
            // rocks them about the upright.
            Transform wheel = p.Pivot(p.Root, new Vector3(-0.4f, 1.5f, 0f));
            p.Box(wheel, new Vector3(0.35f, 0f, 0f), new Vector3(1.5f, 0.14f, 0.16f), m.Hazard, Quaternion.identity);
            p.Box(wheel, new Vector3(1.05f, -0.15f, 0f), new Vector3(0.2f, 0.4f, 0.3f), m.DarkSteel, Quaternion.identity);
            p.Oscillate(wheel, 0.08f, 1.8f);

            StatusLamp(p, m, -0.75f, 0.12f, 0.75f);
        }

        /// <summary>
        /// Draws a two-tile cracker: a dark base, a tall banded column, a smaller tank, and one
        /// output at the front.
        /// </summary>
        private static void BuildCracker(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 2);
            p.Box(new Vector3(0f, 0.35f, 0f), new Vector3(1.7f, 0.5f, 1.7f), m.DarkSteel);
            p.Cylinder(new Vector3(0.35f, 1.6f, -0.3f), 0.34f, 2.2f, m.Paint(paint));

            float[] bands = { 1f, 1.6f, 2.2f };

            foreach (float height in bands)
            {
                p.Cylinder(new Vector3(0.35f, height, -0.3f), 0.38f, 0.06f, m.DarkSteel);
            }

            p.Cylinder(new Vector3(-0.45f, 0.95f, 0.3f), 0.25f, 0.7f, m.Steel);

            float portX = ColumnX(2, 0);

            p.Box(new Vector3(portX, 0.4f, 0.86f), new Vector3(0.6f, 0.36f, 0.04f), m.PortOutput);
            p.Box(new Vector3(portX, 0.38f, 0.87f), new Vector3(0.44f, 0.24f, 0.04f), m.Rubber);
            StatusLamp(p, m, 0.75f, 0.6f, 0.7f);
        }

        /// <summary>
        /// Draws one rail tile with an arm for each bit set in mask. When signal is true, a signal
        /// post is added in a corner.
        /// </summary>
        public static void BuildRail(ModelParts p, BuildingMaterials m, int mask, bool signal)
        {
            // A mask of 0 falls back to the straight north–south layout, so the tile is never
            // drawn bare.
            if (mask == 0)
            {
                mask = RailNorth | RailSouth;
            }

            (int bit, Vector2 arm)[] arms =
            {
                (RailNorth, Vector2.up), (RailEast, Vector2.right), (RailSouth, Vector2.down), (RailWest, Vector2.left)
            };

            p.Box(new Vector3(0f, 0.03f, 0f), new Vector3(0.7f, 0.06f, 0.7f), m.Concrete);

            foreach ((int bit, Vector2 arm) in arms)
            {
                if ((mask & bit) == 0)
                {
                    continue;
                }

                // This perpendicular is used to offset the rails and ties sideways. Example: arm
                // up (0,1) gives (1,0), so the rails run from (±0.22, 0) to (±0.22, 0.5).
                Vector2 left = new Vector2(arm.y, -arm.x);
                Vector2 end = arm * 0.5f;
                p.Segment(Vector2.zero, end, 0.03f, 0.7f, 0.06f, m.Concrete, 0.02f);

                // Two rails, 0.44 apart, run from the centre out to the tile edge.
                foreach (float side in new[] { -0.22f, 0.22f })
                {
                    p.Segment(left * side, end + left * side, 0.11f, 0.06f, 0.06f, m.Steel, 0.03f);
                }

                // Two ties across each arm, at 0.15 and 0.4 along it, each 0.64 wide.
                foreach (float along in new[] { 0.15f, 0.4f })
                {
                    p.Segment(arm * along - left * 0.32f, arm * along + left * 0.32f, 0.07f, 0.08f, 0.04f, m.Wood, 0f);
                }
            }

            // The signal is a post in the +X/+Z corner with a head in the input colour.
            if (signal)
            {
                p.Cylinder(new Vector3(0.42f, 0.5f, 0.42f), 0.03f, 1f, m.DarkSteel);
                p.Box(new Vector3(0.42f, 1.05f, 0.42f), new Vector3(0.14f, 0.18f, 0.14f), m.PortInput);
            }
        }

        /// <summary>
        /// Draws one train car on a chassis with two axles. A locomotive adds a cab and stack; a
        /// wagon gets an open cargo box instead.
        /// </summary>
        public static void BuildTrainCar(ModelParts p, BuildingMaterials m, Color paint, bool locomotive)
        {
            p.Box(new Vector3(0f, 0.22f, 0f), new Vector3(0.62f, FoundationHeight, 0.9f), m.DarkSteel);

            foreach (float side in new[] { -0.3f, 0.3f })
            {
                // Each axle is turned to lie along X. FoundationHeight serves as the wheel radius
                // here.
                p.Cylinder(p.Root, new Vector3(0f, 0.14f, side), FoundationHeight, 0.62f, m.Rubber, Quaternion.Euler(0f, 0f, 90f));
            }

            // The early return means a locomotive never gets the cargo box.
            if (locomotive)
            {
                p.Box(new Vector3(0f, 0.5f, 0.12f), new Vector3(0.56f, 0.44f, 0.62f), m.Paint(paint));
                p.Box(new Vector3(0f, 0.62f, -0.3f), new Vector3(0.6f, 0.68f, 0.3f), m.Paint(paint * 0.8f));
                p.Box(new Vector3(0f, 0.7f, -0.15f), new Vector3(0.62f, 0.2f, 0.02f), m.Glass);
                p.Cylinder(new Vector3(0f, 0.85f, 0.3f), 0.07f, 0.3f, m.DarkSteel);
                p.Box(new Vector3(0f, 0.4f, 0.46f), new Vector3(0.4f, 0.16f, 0.04f), m.Hazard);
                return;
            }

            p.Box(new Vector3(0f, 0.42f, 0f), new Vector3(0.6f, 0.3f, 0.86f), m.Paint(paint));
            p.Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.2f, 0.76f), m.Rubber);
        }

        /// <summary>
        /// Draws a turbine: a concrete housing at the back and a spinning runner at the front.
        /// </summary>
        private static void BuildTurbine(ModelParts p, BuildingMaterials m, Color paint)
        {
            p.Box(new Vector3(0f, 0.3f, -0.45f), new Vector3(1.8f, 0.9f, 0.8f), m.Concrete);
            p.Box(new Vector3(0f, 0.95f, -0.45f), new Vector3(1.6f, 0.4f, 0.7f), m.Paint(paint));

            Transform fan = p.Pivot(p.Root, new Vector3(0f, 0.35f, 0.45f));
            p.Cylinder(fan, Vector3.zero, 0.55f, 1.4f, m.DarkSteel, Quaternion.Euler(0f, 0f, 90f));

            // Four blades turned in 45° steps about X fill all eight directions around the axle.
            for (int angle = 0; angle < 4; angle++)
            {
                p.Box(fan, Vector3.zero, new Vector3(1.3f, 0.06f, 1.2f), m.Steel, Quaternion.Euler(angle * 45f, 0f, 0f));
            }

            p.Spin(fan, 90f);
            StatusLamp(p, m, -0.75f, 1.15f, -0.75f);
        }

        /// <summary>
        /// Draws a three-tile pad with three inputs along the back edge and a named ship pivot that
        /// can be moved as a single piece.
        /// </summary>
        private static void BuildDropshipPad(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 3);
            p.Box(new Vector3(0f, 0.2f, 0f), new Vector3(2.8f, 0.16f, 2.8f), m.Concrete);
            p.Box(new Vector3(0f, 0.29f, 0f), new Vector3(1.8f, 0.02f, 1.8f), m.Paint(paint));
            p.Box(new Vector3(0f, 0.3f, 0f), new Vector3(1.4f, 0.02f, 1.4f), m.DarkSteel);

            // The input plates sit at X -1, 0 and 1 on the back edge, at Z -1.38.
            for (int slot = 0; slot < 3; slot++)
            {
                p.Box(new Vector3(ColumnX(3, slot), 0.35f, -1.38f), new Vector3(0.6f, 0.36f, 0.04f), m.PortInput);
            }

            // Every ship part is parented to this pivot, so moving the pivot moves the whole ship.
            Transform ship = p.Pivot(p.Root, new Vector3(0f, 0.32f, 0f));
            ship.name = DropshipName;
            p.Box(ship, new Vector3(0f, 0.4f, 0f), new Vector3(0.9f, 0.6f, 1.5f), m.Steel, Quaternion.identity);
            p.Box(ship, new Vector3(0f, 0.75f, 0.35f), new Vector3(0.6f, 0.2f, 0.5f), m.Glass, Quaternion.identity);
            p.Box(ship, new Vector3(0f, 0.45f, 0f), new Vector3(1.9f, 0.08f, 0.6f), m.Paint(paint), Quaternion.identity);
            p.Box(ship, new Vector3(0f, 0.3f, -0.8f), new Vector3(0.5f, 0.3f, 0.2f), m.FireGlow, Quaternion.identity);
        }

        /// <summary>
        /// Draws a five-tile freight array with five inputs along the back, corner masts, and a
        /// named tower pivot.
        /// </summary>
        private static void BuildFreightArray(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 5);
            p.Box(new Vector3(0f, 0.4f, 0f), new Vector3(4.6f, 0.6f, 4.6f), m.Concrete);

            for (int slot = 0; slot < 5; slot++)
            {
                p.Box(new Vector3(ColumnX(5, slot), 0.45f, -2.32f), new Vector3(0.6f, 0.4f, 0.04f), m.PortInput);
            }

            foreach (Vector2 corner in Corners(1.9f))
            {
                p.Cylinder(new Vector3(corner.x, 2.2f, corner.y), FoundationHeight, 3.6f, m.DarkSteel);
            }

            // The tower body and its glass roof are parented to this pivot, so both move when it
            // does.
            Transform tower = p.Pivot(p.Root, new Vector3(0f, 0.7f, 0f));
            tower.name = ArrayTowerName;
            p.Box(tower, new Vector3(0f, 0.5f, 0f), new Vector3(1.4f, 1f, 1.4f), m.Paint(paint), Quaternion.identity);
            p.Box(tower, new Vector3(0f, 1.02f, 0f), new Vector3(1.6f, 0.04f, 1.6f), m.Glass, Quaternion.identity);
        }

        /// <summary>
        /// Draws a one-tile pipe running along Z. A riser adds a second run at 1.6 and a vertical
        /// pipe joining the two runs.
        /// </summary>
        private static void BuildPipe(ModelParts p, BuildingMaterials m, Color paint, bool riser)
        {
            Quaternion horizontal = Quaternion.Euler(90f, 0f, 0f);
            float top = riser ? 1.6f : PipeHeight;

            // Each run gets flanges at both tile edges (Z ±0.47) and a collar at its centre.
            foreach (float height in riser ? new[] { PipeHeight, top } : new[] { PipeHeight })
            {
                p.Cylinder(p.Root, new Vector3(0f, height, 0f), 0.13f, 1f, m.Paint(paint), horizontal);
                p.Cylinder(p.Root, new Vector3(0f, height, 0.47f), 0.17f, 0.06f, m.DarkSteel, horizontal);
                p.Cylinder(p.Root, new Vector3(0f, height, -0.47f), 0.17f, 0.06f, m.DarkSteel, horizontal);
                p.Cylinder(new Vector3(0f, height, 0f), 0.18f, 0.3f, m.Paint(paint * 0.9f));
            }

            // The vertical pipe is centred between the two runs and is as long as the gap between
            // them: centre 0.975, length 1.25.
            if (riser)
            {
                p.Cylinder(new Vector3(0f, (PipeHeight + top) * 0.5f, 0f), 0.13f, top - PipeHeight, m.Paint(paint));
            }

            // The support post spans 0 to 0.21, up to the bottom of the lower run.
            p.Box(new Vector3(0f, 0.105f, 0f), new Vector3(0.08f, 0.21f, 0.08f), m.DarkSteel);
        }

        /// <summary>
        /// Draws a three-tile steam plant: a painted block with a spinning fan at the front, two
        /// stacks at the back, one steam vent between them, and an input port at the back.
        /// </summary>
        private static void BuildSteamPlant(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 3);
            p.Box(new Vector3(0.2f, 0.75f, 0.2f), new Vector3(2.2f, 1.3f, 2.2f), m.Paint(paint));
            p.Box(new Vector3(0.2f, 1.45f, 0.2f), new Vector3(2.3f, 0.1f, 2.3f), m.DarkSteel);

            Transform fan = p.Pivot(p.Root, new Vector3(0.2f, 0.75f, 1.32f));
            p.Cylinder(fan, Vector3.zero, 0.42f, 0.08f, m.Steel, Quaternion.Euler(90f, 0f, 0f));
            p.Box(fan, Vector3.zero, new Vector3(0.78f, 0.12f, 0.1f), m.Hazard, Quaternion.identity);
            p.Spin(fan, 300f);

            foreach (float x in new[] { -0.7f, 0.7f })
            {
                p.Cylinder(new Vector3(x, 2.3f, -0.8f), 0.32f, 1.7f, m.Concrete);
                p.Cylinder(new Vector3(x, 3.2f, -0.8f), 0.36f, 0.1f, m.DarkSteel);
            }

            UnityEngine.Object vent = p.Pivot(p.Root, new Vector3(0f, 3.3f, -0.8f));
            vent.name = SteamName;

            Port(p, m.PortInput, m.Rubber, -1.27f);
            StatusLamp(p, m, 1.1f, 1.5f, 1.1f);
        }

        /// <summary>
        /// Draws four panels, one above each quarter of the tile. Each panel has a dark cell layer
        /// over a painted backing, both tilted -25° about X.
        /// </summary>
        private static void BuildSolarArray(ModelParts p, BuildingMaterials m, Color paint)
        {
            Material cell = m.Paint(new Color(0.08f, 0.14f, 0.32f));

            foreach (Vector2 corner in Corners(0.5f))
            {
                p.Cylinder(new Vector3(corner.x, 0.4f, corner.y), 0.04f, 0.8f, m.Steel);
                // The cell layer sits 0.02 above the backing so that both stay visible.
                p.Box(p.Root, new Vector3(corner.x, 0.85f, corner.y), new Vector3(0.9f, 0.04f, 0.86f), cell, Quaternion.Euler(-25f, 0f, 0f));
                p.Box(p.Root, new Vector3(corner.x, 0.83f, corner.y), new Vector3(0.94f, 0.03f, 0.9f), m.Paint(paint), Quaternion.Euler(-25f, 0f, 0f));
            }
        }

        /// <summary>
        /// Draws a one-tile battery with a glowing strip on its front face.
        /// </summary>
        private static void BuildBattery(ModelParts p, BuildingMaterials m, Color paint)
        {
            p.Box(new Vector3(0f, 0.06f, 0f), new Vector3(0.9f, 0.12f, 0.9f), m.Concrete);
            p.Box(new Vector3(0f, 0.62f, 0f), new Vector3(0.74f, 1f, 0.74f), m.Paint(paint));
            p.Box(new Vector3(0f, 0.62f, 0.375f), new Vector3(0.12f, 0.8f, 0.02f), m.StatusGlow);
            p.Box(new Vector3(0f, 1.15f, 0f), new Vector3(0.8f, 0.06f, 0.8f), m.DarkSteel);
        }

        /// <summary>
        /// Draws a three-tile geothermal plant: a painted well, a concrete tower with a steam vent,
        /// and a pipe joining them.
        /// </summary>
        private static void BuildGeothermal(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 3);
            p.Cylinder(new Vector3(-0.6f, 0.5f, 0.5f), 0.7f, 0.8f, m.Paint(paint));
            p.Cylinder(new Vector3(-0.6f, 0.95f, 0.5f), 0.5f, 0.15f, m.DarkSteel);
            p.Cylinder(new Vector3(0.6f, 1.2f, -0.6f), 0.62f, 2.2f, m.Concrete);
            p.Cylinder(new Vector3(0.6f, 2.32f, -0.6f), 0.66f, 0.08f, m.DarkSteel);
            // The pipe links the well at (-0.6, 0.5) to the tower at (0.6, -0.6) in the X–Z plane.
            p.Segment(new Vector2(-0.6f, 0.5f), new Vector2(0.6f, -0.6f), 0.7f, 0.14f, 0.14f, m.Steel, 0f);
            p.Box(new Vector3(-0.6f, 0.2f, -0.8f), new Vector3(0.9f, 0.3f, 0.9f), m.Steel);

            // The steam pivot sits just above the tower cap at 2.32.
            UnityEngine.Object vent = p.Pivot(p.Root, new Vector3(0.6f, 2.4f, -0.6f));
            vent.name = SteamName;
        }

        /// <summary>
        /// Draws a five-tile fusion core: twelve coils around a glowing centre, a spinning ring
        /// above them, a spark point, and an input at the back.
        /// </summary>
        private static void BuildFusionCore(ModelParts p, BuildingMaterials m, Color paint)
        {
            Foundation(p, m, 5);
            p.Box(new Vector3(0f, 0.3f, 0f), new Vector3(4.2f, 0.4f, 4.2f), m.Steel);

            for (int step = 0; step < 12; step++)
            {
                float angle = step * 30f;
                // Turning (0, 1.3, 1.45) about Y spreads the coils around a circle. Example: step
                // 3 is 90°, which puts the coil at (1.45, 1.3, 0).
                Vector3 coil = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 1.3f, 1.45f);
                p.Box(p.Root, coil, new Vector3(0.8f, 0.9f, 0.5f), m.Paint(paint), Quaternion.Euler(0f, angle, 0f));
            }

            p.Cylinder(new Vector3(0f, 1.3f, 0f), 0.55f, 1.3f, m.FireGlow);
            Transform ring = p.Pivot(p.Root, new Vector3(0f, 2.05f, 0f));

            // Four hazard blocks at 90° steps, 1.2 from the ring's centre, all turning with the
            // ring pivot.
            for (int step = 0; step < 4; step++)
            {
                float angle = step * 90f;
                p.Box(ring, Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 1.2f), new Vector3(0.3f, 0.3f, 0.6f), m.Hazard, Quaternion.Euler(0f, angle, 0f));
            }

            p.Spin(ring, 90f);

            UnityEngine.Object sparks = p.Pivot(p.Root, new Vector3(0f, 2.2f, 0f));
            sparks.name = SparksName;

            // At -2.27 the port sits just inside the back face of the five-wide building.
            Port(p, m.PortInput, m.Rubber, -2.27f);
            StatusLamp(p, m, 1.9f, 0.5f, 1.9f);
        }

        /// <summary>
        /// Draws a one-tile logic part. The storage sensor is a squat glowing box; the gate and
        /// belt sensor share a post-and-head shape with different face colours.
        /// </summary>
        private static void BuildLogic(ModelParts p, BuildingMaterials m, Color paint, BuildingKind kind)
        {
            p.Box(new Vector3(0f, 0.05f, 0f), new Vector3(0.7f, 0.1f, 0.7f), m.Concrete);

            // The early return keeps the storage sensor from also getting the post.
            if (kind == BuildingKind.StorageSensor)
            {
                p.Box(new Vector3(0f, 0.35f, 0f), new Vector3(0.6f, 0.5f, 0.6f), m.Paint(paint));
                p.Box(new Vector3(0f, 0.62f, 0f), new Vector3(0.4f, 0.04f, 0.4f), m.StatusGlow);
                return;
            }

            p.Cylinder(new Vector3(0f, 0.5f, 0f), 0.05f, 0.9f, m.DarkSteel);
            p.Box(new Vector3(0f, 0.95f, 0.05f), new Vector3(0.3f, 0.22f, 0.3f), m.Paint(paint));
            // The small face is in the input colour for a logic gate and in the output colour for
            // a belt sensor.
            p.Box(new Vector3(0f, 0.95f, 0.21f), new Vector3(0.16f, 0.1f, 0.02f), kind == BuildingKind.LogicGate ? m.PortInput : m.PortOutput);
        }

        /// <summary>
        /// Lays a slab of height FoundationHeight from Y 0 to 0.12, 0.05 short of each edge.
        /// Example: size 3 gives a 2.9-wide slab.
        /// </summary>
        private static void Foundation(ModelParts p, BuildingMaterials m, int size)
        {
            p.Box(new Vector3(0f, 0.06f, 0f), new Vector3(size - 0.1f, FoundationHeight, size - 0.1f), m.Concrete);
        }

        /// <summary>
        /// Draws a full-width port frame on the Z face given by z, with a darker opening set in it.
        /// </summary>
        private static void Port(ModelParts p, Material frame, Material opening, float z)
        {
            p.Box(new Vector3(0f, 0.5f, z), new Vector3(0.8f, 0.72f, 0.08f), frame);
            // Moving the opening 0.005 outward by the sign of z keeps it in front of the frame on
            // either face.
            p.Box(new Vector3(0f, 0.45f, z + Mathf.Sign(z) * 0.005f), new Vector3(0.6f, 0.56f, 0.09f), opening);
        }

        /// <summary>
        /// Returns the four corners of a square in the X–Z plane, as ±offset combinations in a
        /// fixed order.
        /// </summary>
        private static Vector2[] Corners(float offset) => new[]
        {
            new Vector2(-offset, -offset), new Vector2(offset, -offset), new Vector2(-offset, offset), new Vector2(offset, offset)
        };
    }
}
