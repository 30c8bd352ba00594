/*
 * Fills a 0.5 m grid with water cells, using a queue-driven flood. Each cell is identified by its
 * column and its floor height, so stacked floors in one column hold separate cells. The order of
 * calls is Clear, then AddSource for each source, then Solve. Expand looks at the four neighbours
 * through Classify, which uses a linecast and a downward raycast and caches both. Offer creates a
 * cell or raises its strength and puts it back in the queue. Cells and Falls hold the result, and
 * FindCell and Depth let callers read neighbouring water heights.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Terraform.Water
{
    /// <summary>
    /// Builds surface water from one or more sources. Water loses one step of strength for each
    /// flat cell it spreads across, so a source is a limited water body rather than an endless
    /// river. Downhill steps keep the strength. A real vertical gap becomes a fall, and the water
    /// resumes at full strength on the lower floor. On level ground the water heads toward the
    /// nearest descent. Cells reached from several sources keep the highest strength.
    /// </summary>
    internal sealed class WaterStreamSolver
    {
        /// <summary>
        /// Cells are only ever appended during a solve, so an index stays valid. _cellsByColumn and
        /// _open rely on this.
        /// </summary>
        public readonly List<WaterStreamCell> Cells = new List<WaterStreamCell>();
        public readonly List<WaterStreamFall> Falls = new List<WaterStreamFall>();

        public const float CellSize = 0.5f;
        public const int MaxStrength = 8;
        /// <summary>
        /// Number of flat cells FindNearestDescent searches outward for a downhill or drop step.
        /// </summary>
        private const int DropSearchDepth = 5;
        /// <summary>
        /// Past this count new cells are dropped, but existing cells can still be raised.
        /// </summary>
        private const int MaxCells = 4096;
        private const float FlatTolerance = 0.1f;
        /// <summary>
        /// The floor probe starts this far above the current floor. A neighbour up to 0.25 m higher
        /// is still found, and it counts as Flat because its drop is negative.
        /// </summary>
        private const float StepUp = 0.25f;
        private const float FallThreshold = 0.75f;
        /// <summary>
        /// Blocking linecasts run this far above the floor, so small bumps below it do not count as
        /// walls.
        /// </summary>
        private const float WallProbeHeight = 0.15f;
        private const float MaxFall = 64f;
        private const float LayerMatch = 1f;
        private const float MinDepth = 0.04f;
        private const float MaxDepth = 0.16f;

        /// <summary>Water depth in metres for a cell of the given strength.</summary>
        public static float Depth(int strength) => MinDepth + 0.12f * strength / MaxStrength;

        /// <summary>
        /// Example: cell (2, -1) at height y has its centre at (1.25, y, -0.25).
        /// </summary>
        public static Vector3 Center(int x, int z, float y) => new Vector3((x + 0.5f) * CellSize, y, (z + 0.5f) * CellSize);
        /// <summary>
        /// Rounds toward negative infinity, so -0.1 gives -1 rather than 0.
        /// </summary>
        public static int CellIndex(float world) => Mathf.FloorToInt(world / CellSize);

        /// <summary>
        /// The floor and step caches are cleared here as well, so a new solve casts again against
        /// the current geometry.
        /// </summary>
        public void Clear()
        {
            Cells.Clear();
            Falls.Clear();
            _cellsByColumn.Clear();
            _fallKeys.Clear();
            _floorCache.Clear();
            _stepCache.Clear();
            _open.Clear();
        }

        /// <summary>The cell on this column whose floor lies within one metre of floorY, or -1.</summary>
        public int FindCell(int x, int z, float floorY)
        {
            // Column keys use y = 0, so every floor in a column shares one list of indices.
            if (!_cellsByColumn.TryGetValue(Pack(x, z, 0), out List<int> atColumn)) return -1;
            foreach (int index in atColumn)
                if (Mathf.Abs(Cells[index].FloorY - floorY) < LayerMatch) return index;
            return -1;
        }
        public void AddSource(Vector3 opening)
        {
            int sourceX = CellIndex(opening.x), sourceZ = CellIndex(opening.z);
            // With nothing within MaxFall below the opening, the source adds no water.
            if (!TryProbeFloor(sourceX, sourceZ, opening.y + StepUp, out float sourceFloor)) return;
            // An opening more than 0.75 m above its floor gets a fall from the opening's height
            // down to that floor.
            if (opening.y - sourceFloor > FallThreshold) AddFall(sourceX, sourceZ, opening.y, sourceFloor);
            Offer(sourceX, sourceZ, sourceFloor, MaxStrength);
        }

        /// <summary>
        /// A cell goes back into the queue each time its strength rises. The loop ends because
        /// strength only goes up to MaxStrength and no new cells are made past MaxCells.
        /// </summary>
        public void Solve()
        {
            while (_open.Count > 0) Expand(_open.Dequeue());
        }

        private void Expand(int index)
        {
            WaterStreamCell cell = Cells[index];
            StepKind bestKind = StepKind.Blocked;
            for (int direction = 0; direction < Directions.Length; direction++)
            {
                _steps[direction] = Classify(cell.X, cell.Z, cell.FloorY, direction);
                // Enum order Blocked < Flat < Downhill < Drop makes this pick the steepest kind
                // available. Only neighbours of that kind receive water.
                if (_steps[direction].Kind > bestKind) bestKind = _steps[direction].Kind;
            }
            if (bestKind == StepKind.Blocked) return;
            bool flatWave = bestKind == StepKind.Flat;
            // Flat spread costs one strength per cell, so weak water stops on level ground.
            if (flatWave && cell.Strength <= 1) return;

            // The search reads _steps, so it must run after the loop above has filled it. Its
            // results go to _descentDistance, which is read by direction in the loop below.
            int nearestDescent = flatWave ? FindNearestDescent() : 0;
            for (int direction = 0; direction < Directions.Length; direction++)
            {
                Step step = _steps[direction];
                if (step.Kind != bestKind) continue;
                // When no descent lies within reach, nearestDescent is int.MaxValue and every flat
                // neighbour receives water.
                if (flatWave && nearestDescent != int.MaxValue && _descentDistance[direction] != nearestDescent)
                    continue;

                switch (step.Kind)
                {
                    case StepKind.Flat:
                        Offer(step.X, step.Z, step.Floor, cell.Strength - 1);
                        break;
                    case StepKind.Downhill:
                        Offer(step.X, step.Z, step.Floor, cell.Strength);
                        break;
                    case StepKind.Drop:
                        // The fall starts at this cell's water surface, and the lower floor starts
                        // again at full strength.
                        float dropTop = cell.FloorY + Depth(cell.Strength);
                        AddFall(step.X, step.Z, dropTop, step.Floor);
                        Offer(step.X, step.Z, step.Floor, MaxStrength);
                        break;
                }
            }
        }

        /// <summary>
        /// A breadth-first search from the flat neighbours. For each starting direction it records
        /// the fewest flat cells to reach a downhill or drop step, and returns the smallest such
        /// count. Example: if the +X neighbour itself has a downhill step, +X gets 1 and the search
        /// stops before any node at depth 2.
        /// </summary>
        private int FindNearestDescent()
        {
            _search.Clear();
            _searchSeen.Clear();
            for (int direction = 0; direction < Directions.Length; direction++)
            {
                _descentDistance[direction] = int.MaxValue;
                Step first = _steps[direction];
                if (first.Kind == StepKind.Flat && _searchSeen.Add(Pack(first.X, first.Z, FloorBand(first.Floor))))
                    _search.Enqueue(new SearchNode {
                        X = first.X, Z = first.Z, Floor = first.Floor, FirstDirection = direction, Depth = 1
                    });
            }

            int shortest = int.MaxValue;
            while (_search.Count > 0)
            {
                SearchNode node = _search.Dequeue();
                // Nodes come out in depth order, so once a node is deeper than the best found, no
                // shorter path is left.
                if (node.Depth > shortest) break;
                for (int direction = 0; direction < Directions.Length; direction++)
                {
                    Step step = Classify(node.X, node.Z, node.Floor, direction);
                    if (step.Kind == StepKind.Downhill || step.Kind == StepKind.Drop)
                    {
                        _descentDistance[node.FirstDirection] = Mathf.Min(_descentDistance[node.FirstDirection], node.Depth);
                        shortest = Mathf.Min(shortest, node.Depth);
                        continue;
                    }
                    if (step.Kind != StepKind.Flat || node.Depth >= DropSearchDepth) continue;
                    if (_searchSeen.Add(Pack(step.X, step.Z, FloorBand(step.Floor))))
                        _search.Enqueue(new SearchNode {
                            X = step.X, Z = step.Z, Floor = step.Floor,
                            FirstDirection = node.FirstDirection, Depth = node.Depth + 1
                        });
                }
            }
            return shortest;
        }

        private Step Classify(int x, int z, float floor, int direction)
        {
            // Pack uses 60 bits, so multiplying by 4 still fits in a long and leaves room for the
            // direction in the low two bits.
            long key = Pack(x, z, FloorBand(floor)) * 4 + direction;
            if (_stepCache.TryGetValue(key, out Step cached)) return cached;

            (int offsetX, int offsetZ) = Directions[direction];
            Step step = new Step { X = x + offsetX, Z = z + offsetZ, Kind = StepKind.Blocked };
            float sampleHeight = floor + WallProbeHeight;
            Vector3 from = Center(x, z, sampleHeight), to = Center(step.X, step.Z, sampleHeight);
            if (!Physics.Linecast(from, to, PlacedWater.GroundMask, QueryTriggerInteraction.Ignore)
                && TryProbeFloor(step.X, step.Z, floor + StepUp, out float next))
            {
                step.Floor = next;
                float drop = floor - next;
                // Example with floor 10: a neighbour at 9.5 drops 0.5 (Downhill), one at 9 drops
                // 1.0 (Drop), and one at 10.05 is Flat.
                step.Kind = drop > FallThreshold ? StepKind.Drop
                    : drop > FlatTolerance ? StepKind.Downhill : StepKind.Flat;
            }
            _stepCache[key] = step;
            return step;
        }

        private bool TryProbeFloor(int x, int z, float fromY, out float floor)
        {
            // Misses are cached as NaN, so a failed probe is not cast again. Start heights in the
            // same 1/8 m band share one cached result.
            long key = Pack(x, z, FloorBand(fromY));
            if (!_floorCache.TryGetValue(key, out floor))
            {
                floor = Physics.Raycast(Center(x, z, fromY), Vector3.down, out RaycastHit hit,
                    MaxFall, PlacedWater.GroundMask, QueryTriggerInteraction.Ignore) ? hit.point.y : float.NaN;
                _floorCache[key] = floor;
            }
            return !float.IsNaN(floor);
        }

        private void Offer(int x, int z, float floor, int strength)
        {
            if (strength <= 0) return;
            int index = FindCell(x, z, floor);
            if (index >= 0)
            {
                WaterStreamCell cell = Cells[index];
                // A cell's strength only ever rises. An equal or weaker offer is ignored and does
                // not put the cell back in the queue.
                if (cell.Strength >= strength) return;
                cell.Strength = strength;
                Cells[index] = cell;
            }
            else
            {
                if (Cells.Count >= MaxCells) return;
                index = Cells.Count;
                Cells.Add(new WaterStreamCell { X = x, Z = z, FloorY = floor, Strength = strength });
                long column = Pack(x, z, 0);
                if (!_cellsByColumn.TryGetValue(column, out List<int> atColumn))
                    _cellsByColumn[column] = atColumn = new List<int>(1);
                atColumn.Add(index);
            }
            _open.Enqueue(index);
        }

        private void AddFall(int x, int z, float topY, float bottomY)
        {
            // One fall per column and lower floor band. The first top height recorded is kept.
            if (!_fallKeys.Add(Pack(x, z, FloorBand(bottomY)))) return;
            Falls.Add(new WaterStreamFall { X = x, Z = z, TopY = topY, BottomY = bottomY });
        }

        /// <summary>
        /// Bands are 1/8 m wide. Example: 1.3 gives RoundToInt(10.4) = 10.
        /// </summary>
        private static int FloorBand(float y) => Mathf.RoundToInt(y * 8f);

        /// <summary>
        /// Each of x, z and y keeps its low 20 bits, with negatives in two's complement, so values
        /// give distinct keys within any span of 1,048,576.
        /// </summary>
        private static long Pack(int x, int z, int y)
            => ((long)(x & 0xFFFFF) << 40) | ((long)(z & 0xFFFFF) << 20) | (uint)(y & 0xFFFFF);

        // Neighbour offsets: +X, -X, +Z, -Z.
        private static readonly (int x, int z)[] Directions =
            { (1, 0), (-1, 0), (0, 1), (0, -1) };
        private struct SearchNode { public int X, Z, FirstDirection, Depth; public float Floor; }
        private struct Step { public int X, Z; public StepKind Kind; public float Floor; }
        private enum StepKind { Blocked, Flat, Downhill, Drop }

        private readonly Dictionary<long, List<int>> _cellsByColumn = new Dictionary<long, List<int>>();
        private readonly HashSet<long> _fallKeys = new HashSet<long>();
        private readonly Dictionary<long, float> _floorCache = new Dictionary<long, float>();
        private readonly Dictionary<long, Step> _stepCache = new Dictionary<long, Step>();
        private readonly Queue<int> _open = new Queue<int>();
        private readonly Queue<SearchNode> _search = new Queue<SearchNode>();
        private readonly HashSet<long> _searchSeen = new HashSet<long>();
        /// <summary>
        /// Scratch space for one Expand call: the four neighbour steps and, for flat waves, each
        /// direction's distance to a descent.
        /// </summary>
        private readonly Step[] _steps = new Step[4];
        private readonly int[] _descentDistance = new int[4];
    }
}
