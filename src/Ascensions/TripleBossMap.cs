using System.Runtime.CompilerServices;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;

namespace WelteVik.WelteVikCode.Ascensions;

/// Gives an act a third boss by adding a node right of the second boss on the map.
///
/// The third boss gets its own map point, reached from the second boss point.
internal static class TripleBossMap
{
    /// Horizontal distance between the boss icons.
    private const float _stepX = 350f;

    /// <summary>
    /// Entries live only as long as their ActMap, so a discarded map drops its third point with no
    /// cleanup. Add throws on a duplicate key, which is why Attach checks Third first.
    /// </summary>
    private static readonly ConditionalWeakTable<ActMap, MapPoint> _points = new();

    /// <summary>
    /// These reach private NMapScreen members by name. If the game renames one, this class fails to
    /// initialise.
    /// </summary>
    private static readonly AccessTools.FieldRef<NMapScreen, Dictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>>> _pathsField =
        AccessTools.FieldRefAccess<NMapScreen, Dictionary<(MapCoord from, MapCoord to), IReadOnlyList<TextureRect>>>("_paths");

    private static readonly AccessTools.FieldRef<NMapScreen, ActMap?> _mapField =
        AccessTools.FieldRefAccess<NMapScreen, ActMap?>("_map");

    private static readonly AccessTools.FieldRef<NMapScreen, RunState?> _runStateField =
        AccessTools.FieldRefAccess<NMapScreen, RunState?>("_runState");

    private static readonly AccessTools.FieldRef<NMapScreen, Control> _containerField =
        AccessTools.FieldRefAccess<NMapScreen, Control>("_points");

    private static readonly AccessTools.FieldRef<NMapScreen, Dictionary<MapCoord, NMapPoint>> _dictField =
        AccessTools.FieldRefAccess<NMapScreen, Dictionary<MapCoord, NMapPoint>>("_mapPointDictionary");

    /// <summary>
    /// Calls the screen's private DrawPaths for a map node and its point. It is invoked again after
    /// nodes are added or moved.
    /// </summary>
    private static readonly Action<NMapScreen, NMapPoint, MapPoint> _drawPaths =
        AccessTools.MethodDelegate<Action<NMapScreen, NMapPoint, MapPoint>>(
            AccessTools.Method(typeof(NMapScreen), "DrawPaths"));

    /// <summary>
    /// Null for a null map or for a map that never had a third point attached.
    /// </summary>
    internal static MapPoint? Third(ActMap? map) =>
        map != null && _points.TryGetValue(map, out var point) ? point : null;

    /// Hangs the clone off the second boss point, once per map.
    internal static void Attach(IRunState run, ActMap map)
    {
        var second = map.SecondBossMapPoint;
        // Returning when a third point already exists keeps the Add below from throwing on a map
        // that is set twice.
        if (second == null || Third(map) != null)
            return;

        // The run is recorded before the active check, so the top bar patches always see the
        // latest run, even one without a third boss.
        TripleBoss.Run = run;
        TripleBoss.RollIfNeeded(run);
        if (!TripleBoss.IsActive(run.Act) || TripleBoss.ThirdBoss(run.Act) == null)
            return;

        // The clone is a boss point one row above the second boss point.
        MapPoint third = new(second.coord.col, second.coord.row + 1)
        {
            PointType = MapPointType.Boss,
            CanBeModified = false,
        };
        // Linking the new point as a child is what makes it reachable from the second boss point.
        second.AddChildPoint(third);

        _points.Add(map, third);
    }

    internal static void EnsureNode(NMapScreen screen)
    {
        try
        {
            ActMap? map = _mapField(screen);
            RunState? run = _runStateField(screen);
            MapPoint? third = Third(map);
            // Any missing piece (no attached point, no second boss, no encounter) leaves the
            // screen untouched.
            if (third == null || map!.SecondBossMapPoint == null ||
                TripleBoss.ThirdBoss(run!.Act) is not { } encounter)
            {
                return;
            }

            MapPoint second = map.SecondBossMapPoint;
            var dict = _dictField(screen);
            // This method runs from both SetMap and RecalculateTravelability. An existing entry
            // means the node is already built. Without the second boss node there is no position
            // to place it from.
            if (dict.ContainsKey(third.coord) || !dict.TryGetValue(second.coord, out var secondNode))
            {
                return;
            }

            var node = NBossMapPoint.Create(third, screen, encounter, run!);
            // This is a provisional spot; ApplyLayout later moves all three boss nodes.
            node.Position = secondNode.Position + new Vector2(_stepX, 0);
            node.Scale = secondNode.Scale;

            _containerField(screen).AddChild(node);
            // Registering the node lets the game's lookups by coord find it, and makes later calls
            // stop at the check above.
            dict[third.coord] = node;
            // Redrawing from the second boss adds the path to the new node.
            _drawPaths(screen, secondNode, second);

            // Focus stays on the new point except to the left, back to the second boss.
            node.FocusNeighborTop = node.GetPath();
            node.FocusNeighborRight = node.GetPath();
            node.FocusNeighborBottom = node.GetPath();
            node.FocusNeighborLeft = secondNode.GetPath();

            MainFile.Logger.Info($"Third boss node placed at {node.Position}, beside {secondNode.Position}");
        }
        catch (Exception ex)
        {
            // A missing third boss node is a map defect, not worth a crash.
            MainFile.Logger.Info($"Could not build the third boss node: {ex}");
        }
    }

    /// Redraws the boss row in a single line, now it holds three points.
    internal static void ApplyLayout(NMapScreen screen)
    {
        try
        {
            ActMap? map = _mapField(screen);
            MapPoint? third = Third(map);
            if (third == null || map!.SecondBossMapPoint == null)
            {
                return;
            }

            var dict = _dictField(screen);
            var secondPoint = map.SecondBossMapPoint;
            if (!dict.TryGetValue(map.BossMapPoint.coord, out var first) ||
                !dict.TryGetValue(secondPoint.coord, out var second) ||
                !dict.TryGetValue(third.coord, out var last))
            {
                return;
            }

            // The row is centred on the first boss's old spot. For example, if first is at x =
            // 800, the nodes end up at 450, 800 and 1150.
            Vector2 origin = first.Position;
            first.Position = origin - new Vector2(_stepX, 0);
            second.Position = origin;
            last.Position = origin + new Vector2(_stepX, 0);
            last.Scale = second.Scale;

            // The connection paths keep the spacing they were drawn with, so the ones
            // that meet the row have to be redrawn as well.
            var paths = _pathsField(screen);
            // Paths from the last ordinary row were drawn to the first boss's old position. Their
            // nodes are freed before redrawing so no stale copies stay on screen.
            foreach (MapPoint bottom in map.GetPointsInRow(map.GetRowCount() - 1))
            {
                if (dict.TryGetValue(bottom.coord, out var bottomNode))
                {
                    DiscardPath(paths, bottom.coord, map.BossMapPoint.coord);
                    _drawPaths(screen, bottomNode, bottom);
                }
            }

            // Both boss-to-boss paths are discarded, then regenerated from the new positions by
            // the two redraws below.
            DiscardPath(paths, map.BossMapPoint.coord, secondPoint.coord);
            DiscardPath(paths, secondPoint.coord, third.coord);

            _drawPaths(screen, first, map.BossMapPoint);
            _drawPaths(screen, second, secondPoint);

            // Pointing Top back at each node itself keeps focus from leaving the boss row upwards.
            // Left and right step along the three bosses.
            first.FocusNeighborTop = first.GetPath();
            first.FocusNeighborRight = second.GetPath();
            second.FocusNeighborTop = second.GetPath();
            second.FocusNeighborLeft = first.GetPath();
            second.FocusNeighborRight = last.GetPath();
            last.FocusNeighborTop = last.GetPath();
            last.FocusNeighborBottom = last.GetPath();
            last.FocusNeighborLeft = second.GetPath();
            last.FocusNeighborRight = last.GetPath();

            MainFile.Logger.Info($"Boss row at {first.Position}, {second.Position}, {last.Position}");
        }
        catch (Exception ex)
        {
            MainFile.Logger.Info($"Could not lay out the boss row: {ex}");
        }
    }

    /// Removes the drawn path between two points, if there is one, and frees its nodes.
    private static void DiscardPath(Dictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>> paths, MapCoord from, MapCoord to)
    {
        // A pair with no drawn path is ignored.
        if (!paths.Remove((from, to), out var nodes))
            return;

        foreach (var node in nodes)
            node.QueueFree();
    }
}

/// Attaches the third boss point whenever a run is given a new map.
[HarmonyPatch(typeof(RunState), nameof(RunState.Map), MethodType.Setter)]
internal static class TripleBossMapAttachPatch
{
    [HarmonyPostfix]
    private static void AttachThirdPoint(RunState __instance, ActMap value)
    {
        // This runs on every map assignment; Attach ignores maps that already have a third point.
        TripleBossMap.Attach(__instance, value);
    }
}

[HarmonyPatch(typeof(ActMap), nameof(ActMap.GetPoint), typeof(int), typeof(int))]
internal static class TripleBossGetPointPatch
{
    [HarmonyPostfix]
    private static void IncludeThirdPoint(ActMap __instance, int col, int row, ref MapPoint? __result)
    {
        // It only fills in a missing result, so a real point at the same coord always takes
        // precedence.
        if (__result == null && TripleBossMap.Third(__instance) is { } point &&
            point.coord.col == col && point.coord.row == row)
        {
            __result = point;
        }
    }
}

[HarmonyPatch(typeof(ActMap), nameof(ActMap.HasPoint))]
internal static class TripleBossHasPointPatch
{
    [HarmonyPostfix]
    private static void IncludeThirdPoint(ActMap __instance, MapCoord coord, ref bool __result)
    {
        // Like GetPoint, this only turns a false into true for the attached coord.
        if (!__result && TripleBossMap.Third(__instance) is { } point && point.coord == coord)
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(NMapScreen), "RecalculateTravelability")]
internal static class TripleBossTravelabilityPatch
{
    /// Builds the third boss node before the game works out which points can be travelled to.
    [HarmonyPrefix]
    private static void BuildThirdNodeFirst(NMapScreen __instance)
    {
        // As a prefix, it puts the node in the screen's dictionary before travelability is worked
        // out.
        TripleBossMap.EnsureNode(__instance);
    }
}

[HarmonyPatch(typeof(NMapScreen), nameof(NMapScreen.SetMap))]
internal static class TripleBossSetMapPatch
{
    [HarmonyPostfix]
    private static void BuildThirdNode(NMapScreen __instance)
    {
        // EnsureNode must come first, because ApplyLayout returns early unless all three nodes are
        // in the dictionary.
        TripleBossMap.EnsureNode(__instance);
        TripleBossMap.ApplyLayout(__instance);
    }
}
