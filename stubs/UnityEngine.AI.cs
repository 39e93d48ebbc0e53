// Stand-in for Unity's navigation (UnityEngine.AI): the floor is Level's walkable grid minus carving obstacles,
// paths are A* over that grid, and agents walk them each frame. Not Unity's NavMesh; just enough for the plug-in to run.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
        GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance
    }

    public enum NavMeshObstacleShape { Capsule, Box }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
        public Vector3 normal;
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape;
        public Vector3 size = Vector3.one;
        public Vector3 center;
        public bool carving;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // How far a path's start or end, or an agent, may lie from the floor.
        internal const float Near = 1.2f;

        static int w, d;
        static sbyte[] state; // per query: 0 not looked at yet, 1 floor, -1 not floor
        static float[] cost;
        static int[] prev;
        static bool[] closed;
        static readonly List<(Vector3 c, Quaternion inv, float hx, float hz)> boxes = new List<(Vector3, Quaternion, float, float)>();

        // Every query starts here, so a changed grid or an obstacle turned on is seen at once.
        static void Begin()
        {
            bool[,] walk = Level.Walkable;
            w = walk == null ? 0 : walk.GetLength(0);
            d = walk == null ? 0 : walk.GetLength(1);
            if (state == null || state.Length != w * d)
            {
                state = new sbyte[w * d];
                cost = new float[w * d];
                prev = new int[w * d];
                closed = new bool[w * d];
            }
            else Array.Clear(state, 0, state.Length);
            boxes.Clear();
            // A margin of almost half a cell: a thin door blocks the row of cells it stands in, or both
            // rows when it stands on their border, and a door as wide as its gap covers the gap.
            float m = Level.CellSize * 0.45f;
            foreach (NavMeshObstacle o in Object.FindObjectsOfType<NavMeshObstacle>())
            {
                if (!o.enabled || !o.carving) continue;
                Transform t = o.transform;
                Vector3 s = Vector3.Scale(o.size, t.lossyScale);
                boxes.Add((t.TransformPoint(o.center), Quaternion.Inverse(t.rotation), Mathf.Abs(s.x) / 2f + m, Mathf.Abs(s.z) / 2f + m));
            }
        }

        static bool Walk(int x, int z)
        {
            if (x < 0 || z < 0 || x >= w || z >= d) return false;
            int i = x * d + z;
            if (state[i] == 0)
            {
                bool ok = Level.Walkable[x, z];
                Vector3 c = Center(i);
                foreach (var b in boxes)
                {
                    Vector3 l = b.inv * (c - b.c);
                    if (Mathf.Abs(l.x) <= b.hx && Mathf.Abs(l.z) <= b.hz) ok = false;
                }
                state[i] = (sbyte)(ok ? 1 : -1);
            }
            return state[i] > 0;
        }

        static int CellX(Vector3 p) => Mathf.FloorToInt((p.x - Level.Origin.x) / Level.CellSize);
        static int CellZ(Vector3 p) => Mathf.FloorToInt((p.z - Level.Origin.z) / Level.CellSize);
        static bool WalkAt(Vector3 p) => Walk(CellX(p), CellZ(p));

        static Vector3 Center(int i)
        {
            Vector3 o = Level.Origin;
            float cs = Level.CellSize;
            return new Vector3(o.x + (i / d + 0.5f) * cs, o.y, o.z + (i % d + 0.5f) * cs);
        }

        internal static float Flat(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x, z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        // The floor point nearest p within max (p itself on the floor's height when it stands over floor,
        // else the nearest floor cell's center); returns its cell, or -1 when there is none.
        static int Snap(Vector3 p, float max, out Vector3 q)
        {
            int px = CellX(p), pz = CellZ(p);
            q = new Vector3(p.x, Level.Origin.y, p.z);
            if (Walk(px, pz)) return Mathf.Abs(p.y - q.y) <= max ? px * d + pz : -1;
            int r = Mathf.CeilToInt(max / Level.CellSize) + 1, found = -1;
            float best = max;
            for (int x = px - r; x <= px + r; x++)
            {
                for (int z = pz - r; z <= pz + r; z++)
                {
                    if (!Walk(x, z)) continue;
                    Vector3 c = Center(x * d + z);
                    float dist = Vector3.Distance(p, c);
                    if (dist <= best)
                    {
                        best = dist;
                        q = c;
                        found = x * d + z;
                    }
                }
            }
            return found;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Begin();
            hit = default;
            if (Snap(sourcePosition, maxDistance, out Vector3 q) < 0) return false;
            hit = new NavMeshHit { position = q, distance = Vector3.Distance(sourcePosition, q), hit = true, normal = Vector3.up };
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            Begin();
            float y = Level.Origin.y;
            Vector3 a = new Vector3(sourcePosition.x, y, sourcePosition.z), b = new Vector3(targetPosition.x, y, targetPosition.z);
            float len = Flat(a, b);
            int n = Mathf.CeilToInt(len / (0.05f * Level.CellSize));
            Vector3 last = a;
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = n == 0 ? a : Vector3.Lerp(a, b, (float)i / n);
                if (!WalkAt(p))
                {
                    // The last point on the floor before the ray leaves it.
                    hit = new NavMeshHit { position = last, distance = Flat(a, last), hit = true, normal = (a - b).normalized };
                    return true;
                }
                last = p;
            }
            hit = new NavMeshHit { position = b, distance = len };
            return false;
        }

        // Whether the straight line from a to b stays on the floor, a quarter cell clear of its edges.
        static bool Clear(Vector3 a, Vector3 b)
        {
            float r = 0.25f * Level.CellSize;
            int n = Mathf.CeilToInt(Flat(a, b) / (0.1f * Level.CellSize));
            for (int i = 1; i < n; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)i / n);
                if (!WalkAt(new Vector3(p.x - r, 0f, p.z - r)) || !WalkAt(new Vector3(p.x + r, 0f, p.z - r)) ||
                    !WalkAt(new Vector3(p.x - r, 0f, p.z + r)) || !WalkAt(new Vector3(p.x + r, 0f, p.z + r))) return false;
            }
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            Begin();
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            int s = Snap(sourcePosition, Near, out Vector3 a);
            if (s < 0) return false;
            int goal = Snap(targetPosition, Near, out Vector3 b);
            int end = Search(s, goal, goal >= 0 ? Center(goal) : targetPosition);
            bool complete = end == goal;

            // The cells walked, then only the corners needed to keep the line of sight.
            var pts = new List<Vector3>();
            for (int i = prev[end]; i >= 0 && i != s; i = prev[i]) pts.Add(Center(i));
            pts.Add(a);
            pts.Reverse();
            pts.Add(complete ? b : Center(end));
            var corners = new List<Vector3> { a };
            int k = 0;
            for (int j = 2; j < pts.Count; j++)
            {
                if (Clear(pts[k], pts[j])) continue;
                k = j - 1;
                corners.Add(pts[k]);
            }
            corners.Add(pts[pts.Count - 1]);
            path.corners = corners.ToArray();
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // A* over the 8-connected grid (no cutting corners past walls). Returns the goal cell, or when it
        // cannot be reached, the reached cell nearest the target.
        static int Search(int s, int goal, Vector3 target)
        {
            for (int i = 0; i < cost.Length; i++)
            {
                cost[i] = float.MaxValue;
                prev[i] = -1;
                closed[i] = false;
            }
            float cs = Level.CellSize, bestDist = float.MaxValue;
            int best = s;
            var open = new SortedSet<(float, int)>();
            cost[s] = 0f;
            open.Add((Flat(Center(s), target) / cs, s));
            while (open.Count > 0)
            {
                int i = open.Min.Item2;
                open.Remove(open.Min);
                if (closed[i]) continue;
                closed[i] = true;
                if (i == goal) return i;
                float dist = Flat(Center(i), target);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
                int x = i / d, z = i % d;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if ((dx == 0 && dz == 0) || !Walk(x + dx, z + dz)) continue;
                        bool diagonal = dx != 0 && dz != 0;
                        if (diagonal && (!Walk(x + dx, z) || !Walk(x, z + dz))) continue;
                        int j = (x + dx) * d + z + dz;
                        float c = cost[i] + (diagonal ? 1.41421f : 1f);
                        if (closed[j] || c >= cost[j]) continue;
                        cost[j] = c;
                        prev[j] = i;
                        open.Add((c + Flat(Center(j), target) / cs, j));
                    }
                }
            }
            return best;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        // How close the agent's middle comes to a solid collider before it stops.
        const float Radius = 0.3f;

        public float speed = 3.5f;
        public bool isStopped;
        public bool updateRotation = true;
        public int areaMask = -1;
        public int avoidancePriority = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        // Without a path, where he stands (on the floor), as Unity's agent reports it.
        public Vector3 destination
        {
            get => hasPath ? target : NavMesh.SamplePosition(transform.position, out NavMeshHit h, NavMesh.Near, areaMask) ? h.position : transform.position;
            private set => target = value;
        }
        public bool pathPending => false;

        Vector3[] corners = new Vector3[0];
        Vector3 target;
        int next; // the corner being walked to
        NavMeshPathStatus status;

        // A partial path stays after its end is reached: he stands there still wanting to go on.
        public bool hasPath => next < corners.Length;
        public NavMeshPathStatus pathStatus => status;
        public Vector3 steeringTarget => hasPath ? corners[next] : transform.position;
        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, NavMesh.Near, areaMask);

        // What is left of the path, starting where he stands.
        public NavMeshPath path
        {
            get
            {
                var p = new NavMeshPath { status = status };
                if (!hasPath) return p;
                var c = new Vector3[corners.Length - next + 1];
                c[0] = transform.position;
                Array.Copy(corners, next, c, 1, corners.Length - next);
                p.corners = c;
                return p;
            }
        }

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float r = NavMesh.Flat(transform.position, corners[next]);
                for (int i = next + 1; i < corners.Length; i++) r += Vector3.Distance(corners[i - 1], corners[i]);
                return r;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, target, areaMask, p)) return false;
            corners = p.corners;
            status = p.status;
            next = 1;
            destination = NavMesh.SamplePosition(target, out NavMeshHit h, NavMesh.Near, areaMask) ? h.position : target;
            return true;
        }

        public void ResetPath()
        {
            corners = new Vector3[0];
            next = 0;
            status = NavMeshPathStatus.PathComplete;
        }

        // Called once a frame by Engine.Step.
        public static void StepAll(float dt)
        {
            Collider[] solids = null;
            foreach (NavMeshAgent a in FindObjectsOfType<NavMeshAgent>())
            {
                if (a.enabled) a.Step(dt, ref solids);
            }
        }

        void Step(float dt, ref Collider[] solids)
        {
            if (isStopped || !hasPath || dt <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 from = transform.position, pos = new Vector3(from.x, Level.Origin.y, from.z);
            int n = next;
            bool arrived = false;
            for (float left = speed * dt; left > 0f;)
            {
                Vector3 c = corners[n];
                float dist = NavMesh.Flat(pos, c);
                if (dist > left)
                {
                    pos = Vector3.MoveTowards(pos, new Vector3(c.x, pos.y, c.z), left);
                    break;
                }
                pos = new Vector3(c.x, pos.y, c.z);
                left -= dist;
                if (n < corners.Length - 1) n++;
                else
                {
                    arrived = status == NavMeshPathStatus.PathComplete;
                    break;
                }
            }
            if (solids == null) solids = FindObjectsOfType<Collider>();
            if (Blocked(from, pos, solids))
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 step = pos - from;
            step.y = 0f;
            transform.position = pos;
            if (updateRotation && step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
            velocity = arrived ? Vector3.zero : step / dt;
            next = n;
            if (arrived) ResetPath();
        }

        // Would this move take him closer into a solid collider of something else (a closed door)?
        bool Blocked(Vector3 from, Vector3 to, Collider[] solids)
        {
            foreach (Collider c in solids)
            {
                if (c == null || !c.enabled || c.isTrigger || Mine(c.transform)) continue;
                Bounds b = c.bounds;
                if (b.max.y < to.y || b.min.y > to.y + 2f) continue;
                float near = Gap(b, to);
                if (near < Radius && near < Gap(b, from)) return true;
            }
            return false;
        }

        // Flat distance from p to the box (0 inside).
        static float Gap(Bounds b, Vector3 p)
        {
            float x = Mathf.Max(b.min.x - p.x, 0f, p.x - b.max.x), z = Mathf.Max(b.min.z - p.z, 0f, p.z - b.max.z);
            return Mathf.Sqrt(x * x + z * z);
        }

        // Colliders on his own GameObject, its children or its parents are his.
        bool Mine(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p == transform) return true;
            }
            for (Transform p = transform.parent; p != null; p = p.parent)
            {
                if (p == t) return true;
            }
            return false;
        }
    }
}
