/*
 * Decides where a butler enemy takes a victim's body and keeps the carry and the blood cleanup
 * matched on every networked client. ChooseBodyRoom, CosyRoom, FarRoom and BrackenSpot each pick a
 * drop spot in their own way, and all of them build on the same NavMesh helpers. InsideSpot finds
 * a point behind a door, and SameSpace confirms that point really lies on that side of the wall.
 * RoomExits counts the other usable doors of the room, and RoomSize measures how open a spot is.
 * For syncing, the caller applies a carry or clean locally, then sends a named message to each
 * other connected client, whose OnCarry or OnClean handler applies the same change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Picks a small room near the butler, away from players and within
        // carry distance. If none qualifies it settles for a quiet corner.
        private static bool ChooseBodyRoom(ButlerState s, ButlerEnemyAI butler,
            Vector3 from, out DoorLock door, out int side, out Vector3 drop)
        {
            // The out values are set first so that a failed search returns no door, side 0 and a
            // drop equal to the starting point.
            door = null;
            side = 0;
            drop = from;

            NavMeshHit entry;
            // Snaps the start onto the NavMesh within 3 m so the path queries have a valid origin.
            // If sampling fails, the raw position is kept.
            if (NavMesh.SamplePosition(from, out entry, 3f, NavMesh.AllAreas)) from = entry.position;

            float best = float.MaxValue;
            NavMeshPath path = new NavMeshPath();
            NavMeshPath exitPath = new NavMeshPath();
            int bestExits = 0;
            float bestArea = 0f, bestWalk = 0f;
            // These counters only feed the log line written when no room qualifies.
            int rejLocked = 0, rejHeight = 0, rejNoSpot = 0, rejPlayers = 0, rejFar = 0, rejNoPath = 0;
            int rejCloset = 0, rejHall = 0;
            // A door and its twin form one doorway. Marking both as seen stops the same doorway
            // from being scored twice.
            HashSet<DoorLock> seenBases = new HashSet<DoorLock>();
            // Candidates sorted by walking length - the exit test (a NavMesh path
            // per door) is only run on the shortest ones.
            List<KeyValuePair<float, object[]>> cands = new List<KeyValuePair<float, object[]>>();
            foreach (DoorLock d in AllDoors)
            {
                if (d == null || seenBases.Contains(d)) continue;
                seenBases.Add(d);
                DoorLock twin = Twin(d);
                if (twin != null) seenBases.Add(twin);

                DoorGeo g = GetGeo(d);
                // A door that starts locked is counted with the locked rejections and never used.
                if (!g.Ready || g.StartLocked) { rejLocked++; continue; }
                // Doors more than 5 m above or below are treated as another floor. For example, a
                // door at y=12 with the butler at y=4 differs by 8 and is skipped.
                if (Mathf.Abs(g.Center.y - from.y) > 5f) { rejHeight++; continue; }

                // A doorway this butler locked itself (either half is in MyLocks) stays usable
                // even though it is locked.
                bool mine = s.MyLocks.Contains(d) || (twin != null && s.MyLocks.Contains(twin));
                if ((d.isLocked || (twin != null && twin.isLocked)) && !mine) { rejLocked++; continue; }

                // Each doorway is tried from both sides. sd is the sign along g.Normal that marks
                // which side counts as the room.
                foreach (int sd in new[] { 1, -1 })
                {
                    Vector3 inside;
                    if (!InsideSpot(g, sd, out inside)) { rejNoSpot++; continue; }

                    // The path from here to the inside spot must stay on this side of
                    // the wall: a door gap must never be used to walk through the wall.
                    if (!SameSpace(g, sd, inside, path)) { rejNoSpot++; continue; }

                    // A spot with any player within 10 m is rejected before any path work is done.
                    if (AnyPlayerNear(inside, 10f)) { rejPlayers++; continue; }

                    // The path object was just filled by SameSpace, so it is recomputed here from
                    // the butler's own position.
                    if (!NavMesh.CalculatePath(from, inside, NavMesh.AllAreas, path) ||
                        path.status != NavMeshPathStatus.PathComplete) { rejNoPath++; continue; }
                    float walk = PathLength(from, path);
                    if (walk > BodyCarryDistance.Value) { rejFar++; continue; }

                    // The candidate is stored as a boxed array of door, side and spot. The loop
                    // below unboxes the items in that same order.
                    cands.Add(new KeyValuePair<float, object[]>(walk, new object[] { d, sd, inside }));
                }
            }

            // --- Evaluate the shortest walks and take the best of those ---
            // A good room is a short walk away, small, with no other doors
            // leading off it, and well away from the main exit.
            const float exitClearance = 60f;
            // Sorted by walk length, shortest first, so the cap below keeps the nearest
            // candidates.
            cands.Sort((x, y) => x.Key.CompareTo(y.Key));
            // Exit distances are measured against the main entrance's inside point. If there is no
            // main entrance, the butler's start position stands in.
            Vector3 exitIn = MainEntranceInside(from);
            const int evalMax = 10;
            // Only the 10 shortest walks get the costly closet, exit-count and size tests.
            for (int ci = 0; ci < cands.Count && ci < evalMax; ci++)
            {
                float walk = cands[ci].Key;
                DoorLock d = (DoorLock)cands[ci].Value[0];
                int sd = (int)cands[ci].Value[1];
                Vector3 inside = (Vector3)cands[ci].Value[2];
                DoorGeo g = GetGeo(d);
                // A spot whose door does not lead out is counted as a closet and skipped.
                if (!LeadsOut(g, inside, exitPath)) { rejCloset++; continue; }

                int exits = RoomExits(inside, d, g, exitPath);
                float area = RoomSize(inside);
                // A room with other doors is still accepted if its size is 5 or less. Larger rooms
                // with other doors count as halls.
                if (exits > 0 && area > 5f) { rejHall++; continue; }

                // Distance to the main entrance is capped at 60 m, so the exit bonus in the cost
                // can subtract at most 15.
                float exitDist = Mathf.Min(Vector3.Distance(inside, exitIn), exitClearance);
                // Lower cost wins. Example: walk 20, no other doors, size 3.5 and entrance 40 m
                // away give 20 + 0 + 0.5*10 - 10 = 15. An extra door would add 25.
                float cost = walk + exits * 25f + Mathf.Max(0f, area - 3f) * 10f - exitDist * 0.25f;
                if (cost < best)
                {
                    best = cost;
                    door = d;
                    side = sd;
                    drop = inside;
                    bestExits = exits;
                    bestArea = area;
                    bestWalk = walk;
                }
            }

            if (door != null)
            {
                Note("Chose a room " + bestWalk.ToString("0") + " m away (" + bestExits +
                    " other door(s), room size " + bestArea.ToString("0.0") + " m).");
                return true;
            }
            // why lists every rejection count. Candidates dropped in the first loop and in the
            // evaluation loop are counted separately.
            string why = "locked " + rejLocked + ", other floor " + rejHeight + ", no spot inside " + rejNoSpot +
                ", players near " + rejPlayers + ", no path " + rejNoPath + ", too far " + rejFar +
                ", closet " + rejCloset + ", hall " + rejHall;
            Note("No room found (" + why + ") - looking for a quiet corner instead.");

            // --- Plan B: a quiet corner instead ---
            // No room on this interior: put the body away from everyone, with a path
            // from the butler, close enough to carry. Prefer a small room corner.
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            // Without AI nodes there is nothing to fall back on. The method fails with door still
            // null.
            if (nodes == null) return false;
            float bestScore = float.MaxValue;
            int cornerTries = 0;
            foreach (GameObject node in nodes)
            {
                if (node == null) continue;
                Vector3 p = node.transform.position;
                float dist = Vector3.Distance(p, from);
                // A cheap straight-line filter comes first: nodes closer than 4 m or beyond carry
                // distance are skipped before any NavMesh work.
                if (dist < 4f || dist > BodyCarryDistance.Value) continue;
                if (AnyPlayerNear(p, 10f)) continue;
                // Counts only nodes that pass the cheap filters. At most 30 of them get sampled
                // and pathed.
                if (++cornerTries > 30) break;
                NavMeshHit onFloor;
                if (!NavMesh.SamplePosition(p, out onFloor, 2f, NavMesh.AllAreas)) continue;
                p = onFloor.position;
                if (!NavMesh.CalculatePath(from, p, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;
                float walk = PathLength(from, path);
                if (walk > BodyCarryDistance.Value) continue;

                // Lower score wins, and small rooms weigh most. Example: size 2, walk 20 and
                // entrance 60+ m away give 12 + 6 - 12 = 6.
                float score = RoomSize(p) * 6f + walk * 0.3f - Mathf.Min(Vector3.Distance(p, exitIn), exitClearance) * 0.2f;
                if (score < bestScore) { bestScore = score; drop = p; }
            }
            // A corner result leaves door null and side 0, so a true return without a door means
            // drop at a bare spot.
            if (bestScore < float.MaxValue) Note("Quiet corner: room size " + RoomSize(drop).ToString("0.0") + " m.");
            return bestScore < float.MaxValue;
        }

        // True if the body already lies somewhere cosy: a small room whose only
        // door is returned, or a nook no bigger than CosySize.
        private static bool CosyRoom(ButlerState s, Vector3 body, out DoorLock door, out int side)
        {
            door = null;
            side = 0;
            // Doors beyond 14 m are ignored. Each accepted door lowers this limit, so the nearest
            // qualifying door wins.
            float nearest = 14f;
            NavMeshPath path = new NavMeshPath();
            string why = "no door near the body";

            NavMeshHit onFloor;
            // A body more than 2.5 m from the NavMesh is treated as off the floor and never cosy.
            if (!NavMesh.SamplePosition(body, out onFloor, 2.5f, NavMesh.AllAreas))
            {
                Note("Not a cosy spot (body is off the floor) - looking for a better room.");
                return false;
            }
            body = onFloor.position;
            // The size is measured at the snapped floor point, not at the raw body position.
            float area = RoomSize(body);
            // The limit is the larger of the two values, so a spot between CosySize and 4.5 m
            // passes here but can only be cosy through a single-door room.
            if (area > Mathf.Max(4.5f, CosySize.Value))
            {
                Note("Not a cosy spot (room size " + area.ToString("0.0") + " m - too open) - looking for a better room.");
                return false;
            }

            foreach (DoorLock d in AllDoors)
            {
                if (d == null) continue;
                DoorGeo g = GetGeo(d);
                // Doors are only considered within 3 m of the body's height, a tighter limit than
                // the 5 m used in ChooseBodyRoom.
                if (!g.Ready || g.StartLocked || Mathf.Abs(g.Center.y - body.y) > 3f) continue;
                float dist = FlatDistance(g.Center, body);
                if (dist >= nearest) continue;

                DoorLock twin = Twin(d);
                bool mine = s.MyLocks.Contains(d) || (twin != null && s.MyLocks.Contains(twin));
                // A doorway locked by someone else is skipped. One locked by this butler is still
                // allowed.
                if ((d.isLocked || (twin != null && twin.isLocked)) && !mine) continue;

                // A body whose Side value is under 0.6 in magnitude lies in the doorway itself and
                // belongs to neither room.
                if (Mathf.Abs(Side(g, body)) < 0.6f) continue;
                int sd = Side(g, body) >= 0f ? 1 : -1;
                if (!SameSpace(g, sd, body, path)) continue;
                // Each later failure overwrites why, so the log reports the last reason seen.
                if (!LeadsOut(g, body, path)) { why = "the nearest door only leads into a closet"; continue; }

                int others = RoomExits(body, d, g, path);
                if (others > 0) { why = "the room has " + others + " other door(s)"; continue; }

                nearest = dist;
                door = d;
                side = sd;
            }

            if (door != null)
            {
                Note("Cosy spot: one door, room size " + area.ToString("0.0") + " m.");
                return true;
            }
            // No single-door room qualified. The spot still counts as cosy if it is small enough
            // on its own. Example: with CosySize 3, a size of 4 passed the earlier check against
            // 4.5 but fails here.
            if (area <= CosySize.Value)
            {
                Note("Cosy spot: a quiet nook (room size " + area.ToString("0.0") + " m, " + why + ") - leaving the body here.");
                return true;
            }
            Note("Not a cosy spot (" + why + ", room size " + area.ToString("0.0") + " m) - looking for a better room.");
            return false;
        }

        // True if p is reached from just inside the door without going back
        // through the doorway or making a long detour.
        private static bool SameSpace(DoorGeo g, int sd, Vector3 p, NavMeshPath path)
        {
            NavMeshHit start;
            // The start point lies 0.7 along the normal on side sd and is snapped within 2 m.
            if (!NavMesh.SamplePosition(g.Center + g.Normal * (sd * 0.7f), out start, 2f, NavMesh.AllAreas)) return false;
            // The snapped start must stay at least 0.2 on side sd. Otherwise the snap slid into
            // the doorway or the other room.
            if (Side(g, start.position) * sd < 0.2f) return false;
            if (!NavMesh.CalculatePath(start.position, p, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete) return false;
            // A path that passes back through this doorway means p is only reached by leaving the
            // room.
            if (PathThrough(path, start.position, g)) return false;
            float straight = Vector3.Distance(start.position, p);
            // A path may be at most 1.5 times the straight line plus 2 m of slack.
            // Longer means the spot is only reached by going around.
            return PathLength(start.position, path) <= straight * 1.5f + 2f;
        }

        // Counts the other doors that can be walked to from p without passing
        // through door d and that lead somewhere.
        private static int RoomExits(Vector3 p, DoorLock d, DoorGeo g, NavMeshPath path)
        {
            int exits = 0;
            DoorLock twin = Twin(d);
            HashSet<DoorLock> counted = new HashSet<DoorLock>();
            foreach (DoorLock other in AllDoors)
            {
                // Skips the door being tested, its twin, and any door already counted through its
                // own twin.
                if (other == null || other == d || other == twin || counted.Contains(other)) continue;
                DoorGeo og = GetGeo(other);
                if (!og.Ready || Mathf.Abs(og.Center.y - p.y) > 3f) continue;
                // Doors farther than 12 m are ignored. Doors within 1.6 m of this
                // door's center are treated as the same doorway.
                if (FlatDistance(og.Center, p) > 12f || FlatDistance(og.Center, g.Center) < 1.6f) continue;

                // Approaches the other door from the side facing p, 0.7 out from its center and
                // snapped within 1 m.
                float sd = Side(og, p) >= 0f ? 1f : -1f;
                NavMeshHit near;
                if (!NavMesh.SamplePosition(og.Center + og.Normal * (sd * 0.7f), out near, 1f, NavMesh.AllAreas)) continue;
                // Only doors with a complete path of 16 m or less from p count.
                if (!NavMesh.CalculatePath(p, near.position, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete || PathLength(p, path) > 16f) continue;

                // Walks the path corner by corner. If a segment switches sides of door d's plane
                // within 2 m of d's center, the route leaves through d, so the other door belongs
                // to a different room.
                bool crosses = false;
                Vector3 last = p;
                foreach (Vector3 c in path.corners)
                {
                    if (Side(g, last) * Side(g, c) < 0f && FlatDistanceToSegment(g.Center, last, c) < 2f)
                    {
                        crosses = true;
                        break;
                    }
                    last = c;
                }
                // The other door must itself lead somewhere, or it is not an exit.
                if (crosses || !LeadsOut(og, p, path)) continue;

                exits++;
                counted.Add(other);
                // Adding the twin means a double door adds one exit, not two.
                if (Twin(other) != null) counted.Add(Twin(other));
            }
            return exits;
        }

        // Average free distance around p: 16 NavMesh rays of up to 10 m.
        private static float RoomSize(Vector3 p)
        {
            float total = 0f;
            // Casts 16 rays at 22.5 degree steps. A blocked ray adds its hit distance and a clear
            // ray adds the full 10.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8f;
                Vector3 end = p + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 10f;
                NavMeshHit hit;
                total += NavMesh.Raycast(p, end, out hit, NavMesh.AllAreas) ? hit.distance : 10f;
            }
            // The result lies between 0 and 10. Example: 8 rays blocked at 2 m and 8 clear give
            // (16 + 80) / 16 = 6.
            return total / 16f;
        }

        /// <summary>
        /// Turns the butler on the horizontal plane toward pos. Each call moves it only part of the
        /// way, by a fraction of Time.deltaTime*4.
        /// </summary>
        private static void FaceTowards(ButlerEnemyAI butler, Vector3 pos)
        {
            Vector3 dir = pos - butler.transform.position;
            dir.y = 0f;
            // Targets closer than 0.2 m (0.04 squared) are skipped, because LookRotation needs a
            // direction that is not near zero.
            if (dir.sqrMagnitude < 0.04f) return;
            butler.transform.rotation = Quaternion.Slerp(butler.transform.rotation,
                Quaternion.LookRotation(dir), Time.deltaTime * 4f);
        }

        // The remembered maintenance room is still usable: not ignored, not
        // locked by someone else, and its door can still be walked to.
        private static bool MaintenanceRoomOk(ButlerState s, Vector3 me)
        {
            DoorLock door = s.MaintDoor;
            if (door == null || IgnoredDoors.Contains(door)) return false;
            DoorGeo g = GetGeo(door);
            if (!g.Ready) return false;
            DoorLock twin = Twin(door);
            // A locked door is still fine if it belongs to a body room or to this butler's own
            // locks.
            if ((door.isLocked || (twin != null && twin.isLocked)) &&
                !BodyRooms.Contains(door) && !s.MyLocks.Contains(door)) return false;

            NavMeshHit meHit;
            if (NavMesh.SamplePosition(me, out meHit, 3f, NavMesh.AllAreas)) me = meHit.position;
            NavMeshHit outside;
            // The target point is 1.2 m on the side opposite MaintSide, just outside the room.
            // Only reaching the door from outside is checked, not the path inside.
            if (!NavMesh.SamplePosition(g.Center - g.Normal * (s.MaintSide * 1.2f), out outside, 2f, NavMesh.AllAreas))
                return false;
            NavMeshPath path = new NavMeshPath();
            return NavMesh.CalculatePath(me, outside.position, NavMesh.AllAreas, path) &&
                path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Collects the inside end of every entrance. Entrances marked as leading into the building
        /// are the outside ends and are skipped.
        /// </summary>
        private static List<Vector3> AllExitsInside()
        {
            List<Vector3> exits = new List<Vector3>();
            foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (e == null || e.isEntranceToBuilding) continue;
                // Uses the entrance point when it is set, and otherwise the teleport's own
                // position.
                exits.Add(e.entrancePoint != null ? e.entrancePoint.position : e.transform.position);
            }
            return exits;
        }

        // A small dead-end room as far from every exit as possible, reachable
        // from the butler.
        private static bool FarRoom(ButlerState s, Vector3 me, out DoorLock door, out int side, out Vector3 drop)
        {
            door = null;
            side = 0;
            drop = me;

            NavMeshHit meHit;
            if (NavMesh.SamplePosition(me, out meHit, 3f, NavMesh.AllAreas)) me = meHit.position;
            List<Vector3> exits = ExitPoints();
            // Without exit points there is nothing to be far from, so the search fails.
            if (exits.Count == 0) return false;
            // Straight-line distance from q to the closest exit. Both the sort and the score rely
            // on it.
            Func<Vector3, float> fromExits = q => {
                float m = float.MaxValue;
                foreach (Vector3 e in exits) m = Mathf.Min(m, Vector3.Distance(q, e));
                return m;
            };

            NavMeshPath path = new NavMeshPath();
            NavMeshPath exitPath = new NavMeshPath();
            List<KeyValuePair<float, object[]>> cands = new List<KeyValuePair<float, object[]>>();
            HashSet<DoorLock> seenBases = new HashSet<DoorLock>();
            foreach (DoorLock d in AllDoors)
            {
                if (d == null || seenBases.Contains(d)) continue;
                seenBases.Add(d);
                DoorLock twin = Twin(d);
                if (twin != null) seenBases.Add(twin);

                DoorGeo g = GetGeo(d);
                // Unlike ChooseBodyRoom, any locked doorway is rejected here, even one this butler
                // locked.
                if (!g.Ready || g.StartLocked || d.isLocked || (twin != null && twin.isLocked)) continue;

                foreach (int sd in new[] { 1, -1 })
                {
                    Vector3 inside;
                    if (InsideSpot(g, sd, out inside))
                        cands.Add(new KeyValuePair<float, object[]>(fromExits(inside), new object[] { d, sd, inside }));
                }
            }

            // Farthest from the exits first.
            cands.Sort((x, y) => y.Key.CompareTo(x.Key));
            int rejThrough = 0, rejCloset = 0, rejHall = 0, rejNoPath = 0, tried = 0;
            float best = float.MinValue, bestArea = 0f, bestFar = 0f;
            int bestExits = 0;
            // tried caps the expensive tests at the 25 farthest candidates.
            for (int ci = 0; ci < cands.Count && tried < 25; ci++)
            {
                DoorLock d = (DoorLock)cands[ci].Value[0];
                int sd = (int)cands[ci].Value[1];
                Vector3 inside = (Vector3)cands[ci].Value[2];
                DoorGeo g = GetGeo(d);
                tried++;

                if (!SameSpace(g, sd, inside, path)) { rejThrough++; continue; }
                if (!LeadsOut(g, inside, exitPath)) { rejCloset++; continue; }

                int others = RoomExits(inside, d, g, exitPath);
                float area = RoomSize(inside);
                // The same hall rule as ChooseBodyRoom: other doors are only tolerated in rooms of
                // size 5 or less.
                if (others > 0 && area > 5f) { rejHall++; continue; }

                if (!NavMesh.CalculatePath(me, inside, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) { rejNoPath++; continue; }

                // Higher score wins. Example: 50 m from the nearest exit, no other doors and size
                // 3.5 give 50 - 0 - 3 = 47. Each other door costs 20.
                float score = cands[ci].Key - others * 20f - Mathf.Max(0f, area - 3f) * 6f;
                if (score > best)
                {
                    best = score;
                    door = d;
                    side = sd;
                    drop = inside;
                    bestArea = area;
                    bestExits = others;
                    bestFar = cands[ci].Key;
                }
                // A small dead end is as good as it gets.
                if (others == 0 && area <= 4f) break;
            }

            if (door != null)
                Note("Maintenance room found: " + bestFar.ToString("0") + " m from the nearest exit (" + bestExits +
                    " other door(s), room size " + bestArea.ToString("0.0") + " m).");
            else
                Note("No maintenance room found (" + cands.Count + " door sides; other space " + rejThrough +
                    ", closet " + rejCloset + ", hall " + rejHall + ", no path " + rejNoPath + ").");
            return door != null;
        }

        // A walkable spot well inside the room on the given side of the door.
        private static bool InsideSpot(DoorGeo g, int sd, out Vector3 inside)
        {
            inside = Vector3.zero;
            // Tries depths of 3.5, 2.7 and 2.1 m behind the door and takes the first that works.
            // For example, if the 3.5 m sample snaps back to only 1.2 m, it fails and 2.7 m is
            // tried next.
            foreach (float depth in new[] { 3.5f, 2.7f, 2.1f })
            {
                NavMeshHit hit;
                // Each sample is snapped within 2.5 m and must land at least 1.7 along side sd,
                // clear of the doorway.
                if (NavMesh.SamplePosition(g.Center + g.Normal * (sd * depth), out hit, 2.5f, NavMesh.AllAreas) &&
                    Side(g, hit.position) * sd >= 1.7f)
                {
                    inside = hit.position;
                    return true;
                }
            }
            return false;
        }

        // The inside point of the main entrance, or the fallback if there is none.
        private static Vector3 MainEntranceInside(Vector3 fallback)
        {
            foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                // Only the inside end with entranceId 0 counts as the main entrance. The first
                // match is returned.
                if (e == null || e.isEntranceToBuilding || e.entranceId != 0) continue;
                if (e.entrancePoint == null) return e.transform.position;
                return e.entrancePoint.position;
            }
            return fallback;
        }

        // Bracken style: a favourite spot far from every exit, picked once
        // and remembered for the round.
        private static bool BrackenStyle()
        {
            // The setting is trimmed and compared without regard to case. A null value means a
            // style other than bracken.
            return HideStyle.Value != null && HideStyle.Value.Trim().ToLowerInvariant() == "bracken";
        }

        /// <summary>
        /// Returns a spot the butler can walk to, chosen as far as possible from every inside exit.
        /// The result is cached in the state for as long as the same RoundManager instance is
        /// current.
        /// </summary>
        private static bool BrackenSpot(ButlerState s, Vector3 me, out Vector3 spot)
        {
            spot = me;

            RoundManager round = RoundManager.Instance;
            // A cached spot is reused only when FavRound is the current RoundManager. A new
            // instance forces a fresh pick.
            if (s.HasFavSpot && s.FavRound == round) { spot = s.FavSpot; return true; }
            GameObject[] nodes = round != null ? round.insideAINodes : null;
            if (nodes == null || nodes.Length == 0) return false;

            List<Vector3> exits = AllExitsInside();
            // With no inside exits found, the main entrance, or the butler's own position, serves
            // as the only exit.
            if (exits.Count == 0) exits.Add(MainEntranceInside(me));
            Func<Vector3, float> fromExits = q => {
                float m = float.MaxValue;
                foreach (Vector3 e in exits) m = Mathf.Min(m, Vector3.Distance(q, e));
                return m;
            };

            // Try the nodes farthest from any exit first and take the first one
            // that can be walked to.
            List<Vector3> ordered = new List<Vector3>();
            foreach (GameObject n in nodes) if (n != null) ordered.Add(n.transform.position);
            // Sorted farthest first. The comparer recomputes the exit distance for every
            // comparison.
            ordered.Sort((x, y) => fromExits(y).CompareTo(fromExits(x)));

            if (NavMesh.SamplePosition(me, out NavMeshHit meHit, 3f, NavMesh.AllAreas)) me = meHit.position;
            NavMeshPath path = new NavMeshPath();
            int tried = 0;
            for (int i = 0; i < ordered.Count && tried < 40; i++)
            {
                // Nodes that do not snap onto the NavMesh within 2 m are skipped without counting
                // toward the limit of 40 tries.
                if (!NavMesh.SamplePosition(ordered[i], out NavMeshHit onNav, 2f, NavMesh.AllAreas)) continue;
                ++tried;
                if (!NavMesh.CalculatePath(me, onNav.position, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;

                // The first reachable node is stored with the round so later calls return it
                // directly.
                s.FavSpot = onNav.position;
                s.HasFavSpot = true;
                s.FavRound = round;
                spot = onNav.position;
                Note("Favourite spot picked: " + fromExits(onNav.position).ToString("0") +
                    " m from the nearest exit (" + exits.Count + " exits), room size " +
                    RoomSize(onNav.position).ToString("0.0") + " m.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sums the distance from `from` to the first corner and then between corners. A path with
        /// no corners gives 0.
        /// </summary>
        private static float PathLength(Vector3 from, NavMeshPath path)
        {
            float length = 0f;
            Vector3 last = from;
            foreach (Vector3 c in path.corners)
            {
                length += Vector3.Distance(last, c);
                last = c;
            }
            return length;
        }

        // The butler's carry point, a child of its own transform, so the body
        // is held at hip height rather than at the butler's feet.
        private static Transform CarryAnchor(ButlerEnemyAI butler)
        {
            // The anchor is found by name under the butler, so it is created only once per butler.
            Transform anchor = butler.transform.Find("ProperButlerCarry");
            if (anchor != null) return anchor;
            GameObject go = new GameObject("ProperButlerCarry");
            go.transform.SetParent(butler.transform, false);
            // Local offset in the butler's own space: 0.3 to the side, 1.1 up and 0.6 forward.
            go.transform.localPosition = new Vector3(0.3f, 1.1f, 0.6f);
            return go.transform;
        }

        // --- carry multiplayer sync ---
        // Every client attaches its own copy of the body to the butler's carry
        // anchor, so each one sees the body carried.

        private static void CarryEverywhere(ButlerEnemyAI butler, PlayerControllerB victim, bool on)
        {
            // Only the host picks up or drops the victim's items.
            if (IsHost && butler != null)
            {
                // The state is fetched or created for this butler so the item handling has
                // somewhere to record its work.
                ButlerState carryState = Butlers.GetOrCreateValue(butler);
                if (on) PickUpVictimItems(butler, carryState, victim);
                else DropVictimItems(butler, carryState,
                    FlatDistance(butler.transform.position, carryState.AkDrop) < 2.5f);
            }

            StartOfRound round = StartOfRound.Instance;
            // The victim is identified by its index in allPlayerScripts, an int every client can
            // resolve. A victim not in the array stops both the local carry and the broadcast.
            int index = round != null ? Array.IndexOf(round.allPlayerScripts, victim) : -1;
            if (index < 0) return;
            ApplyCarry(butler, index, on);

            // Everyone else: tell them, so each client attaches its own copy of
            // the body.
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null) return;
            foreach (ulong client in net.ConnectedClientsIds)
            {
                if (client == net.LocalClientId) continue;
                // 16 bytes holds the ulong id (8), the int index (4) and the bool (1). The write
                // order must match the reads in OnCarry.
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    ulong butlerId = butler.NetworkObjectId;
                    w.WriteValueSafe(in butlerId);
                    w.WriteValueSafe(in index);
                    w.WriteValueSafe(in on);
                    net.CustomMessagingManager.SendNamedMessage(CarryMsg, client, w, NetworkDelivery.Reliable);
                }
            }
        }

        private static void ApplyCarry(ButlerEnemyAI butler, int index, bool on)
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                // The index may come from the network, so it is bounds-checked before use.
                if (round == null || index < 0 || index >= round.allPlayerScripts.Length) return;
                DeadBodyInfo body = round.allPlayerScripts[index].deadBody;
                if (body == null) return;
                if (on)
                {
                    // Attach to the butler's own carry anchor (a child transform)
                    // rather than the butler itself.
                    body.attachedTo = CarryAnchor(butler);
                    // The first body part serves as the limb that follows the anchor.
                    body.attachedLimb = body.bodyParts[0];
                    // One position: no per-part jelly, no tilt from limbs reaching
                    // for offset points.
                    body.matchPositionExactly = true;
                }
                else if (body.attachedTo == CarryAnchor(butler))
                {
                    body.matchPositionExactly = false;
                    body.attachedTo = null;
                    // A stale velocity in the body limbs flings it on release.
                    foreach (Rigidbody part in body.bodyParts)
                        if (part != null) { part.velocity = Vector3.zero; part.angularVelocity = Vector3.zero; }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning rather than thrown to the caller.
                Log.LogWarning("Butler carry failed: " + ex.Message);
            }
        }

        private static void OnCarry(ulong sender, FastBufferReader reader)
        {
            // Reads in the same order CarryEverywhere writes: butler id, player index, on flag.
            reader.ReadValueSafe(out ulong butlerId);
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out bool on);
            // A message naming an unknown butler is ignored.
            ButlerEnemyAI butler = ButlerById(butlerId);
            if (butler != null) ApplyCarry(butler, index, on);
        }

        /// <summary>
        /// Cleans locally first, then sends the position (12 bytes, within the 16-byte buffer) to
        /// every other client.
        /// </summary>
        private static void CleanEverywhere(Vector3 pos)
        {
            ApplyClean(pos);
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null) return;
            foreach (ulong client in net.ConnectedClientsIds)
            {
                if (client == net.LocalClientId) continue;
                using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                {
                    w.WriteValueSafe(in pos);
                    net.CustomMessagingManager.SendNamedMessage(CleanMsg, client, w, NetworkDelivery.Reliable);
                }
            }
        }

        private static void ApplyClean(Vector3 pos)
        {
            try
            {
                Transform parent = StartOfRound.Instance != null
                    ? StartOfRound.Instance.bloodObjectsContainer : null;
                if (parent == null) return;
                int cleaned = 0;
                // Stains are deactivated rather than destroyed. The activeSelf check keeps
                // already-cleaned stains out of the count.
                foreach (Transform bp in parent)
                {
                    if (bp == null || !bp.gameObject.activeSelf) continue;
                    // Only stains within CleanRadius of pos, by full 3D distance, are removed.
                    if (Vector3.Distance(bp.position, pos) > CleanRadius) continue;
                    bp.gameObject.SetActive(false);
                    ++cleaned;
                }
                if (cleaned > 0) Note("Cleaned " + cleaned + " blood stain(s).");
            }
            catch { }
        }

        private static void OnClean(ulong sender, FastBufferReader reader)
        {
            // Reads the single Vector3 that CleanEverywhere wrote and applies the same cleanup on
            // this client.
            reader.ReadValueSafe(out Vector3 pos);
            ApplyClean(pos);
        }
    }
}
