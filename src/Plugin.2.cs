using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace VoxelTerrain
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (VoxelZone.NotifyOncePerDig)
            {
                try
                {
                    ReleaseHeld();
                    foreach (VoxelZone zone in _zones.Values) { zone?.TimeOutDigs(); }
                }
                catch (Exception dexc) { Logger.LogWarning("Dig notices: " + dexc.Message); }
            }
            Lap(-1);
            WallFx.Tick();
            try { TarFix.LookTick(); }
            catch (Exception lexc) { Logger.LogWarning("Tar look: " + lexc.Message); }
            Player player = Player.m_localPlayer;
            // The scan keeps running while you wait dead to respawn, so the
            // spot you are about to wake up in is ready.
            bool respawning = (player == null || player.IsDead())
                              && ZNet.instance != null && ZoneSystem.instance != null
                              && Game.instance != null && Game.instance.WaitingForRespawn()
                              && !Game.instance.IsShuttingDown();
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                string worldName = ZNet.instance.GetWorld()?.m_name;
                if (!string.IsNullOrEmpty(worldName) && worldName != _world)
                {
                    UnloadAll();
                    _world = worldName; _remote = false; LoadIndex();
                }
                UpdateNet();
                UpdateExport();
                return;   // a server generates terrain but never renders it
            }
            if ((player == null && !respawning) || ZNet.instance == null || ZoneSystem.instance == null)
            {
                if (_zones.Count > 0 || _world != null) { UnloadAll(); }
                _wasTeleporting = false;
                LoadingHold = false;
                return;
            }
            string world = ZNet.instance.GetWorld()?.m_name;
            if (string.IsNullOrEmpty(world)) { world = "unknown"; }
            if (world != _world)
            {
                UnloadAll(); _world = world; _remote = !ZNet.instance.IsServer(); LoadIndex();
            }
            UpdateNet();
            UpdateExport();
            if (respawning)
            {
                // Scan where you will stand and build the zones there.
                Vector3 spot = ZNet.instance.GetReferencePosition();
                _wasTeleporting = false;
                Scan(spot, true);
                UpdateZones(spot);
                return;
            }
            // Dev keys: cycle the wall look and the soil look on every zone.
            if (DevKey(_wallLookKey))
            {
                WallMaterial();   // gather the list first so "1/7" is exact
                if (_looks.Count > 0)
                {
                    _wallLook = (_wallLook + 1) % _looks.Count;
                    foreach (VoxelZone zone in _zones.Values) { zone.SetWallMaterial(CurrentWallMaterial(null)); }
                    Say($"Wall look {_wallLook + 1}/{_looks.Count}: {_looks[_wallLook].Item1}");
                }
            }
            if (DevKey(_soilLookKey))
            {
                WallMaterial();
                _soilLook++;
                if (_soilLook >= _looks.Count) { _soilLook = -1; }
                Material pick = _soilLook < 0 ? SoilMaterial() : _looks[_soilLook].Item2;
                foreach (VoxelZone zone in _zones.Values) { zone.SetSoilMaterial(pick); }
                Say("Soil look: " + (_soilLook < 0
                    ? (pick != null ? pick.name : "terrain dirt")
                    : _looks[_soilLook].Item1));
            }
            if (Time.unscaledTime >= _nextStatsLog && (_giCalls + _vCalls) != _lastLoggedCalls)
            {
                _nextStatsLog = Time.unscaledTime + 5f;
                _lastLoggedCalls = _giCalls + _vCalls;
                Log.LogInfo($"grass probes {_giCalls}: ok {_giOk}, miss {_giMiss}, other {_giOther} (last other: {_giOtherName}), flipped {_giFlipped}; " +
                            $"of ok: tilt>30deg {_giSteep}, tilt>20deg {_giTilt20}, cleared paint {_giCleared}, no biome {_giNoBiome}, " +
                            $"avg vegetation mask {(_giOk > 0 ? _giVegSum / _giOk : 0.0):0.00}, avg altitude {(_giOk > 0 ? _giAltSum / _giOk : 0.0):0.0} m; " +
                            $"VANILLA terrain probes {_vCalls}: ok {_vOk}, tilt>20deg {_vTilt20}, tilt>30deg {_vSteep}, cleared {_vCleared}");
            }
            UpdateSpawnHold(player);
            UpdateLoadingHold(player);
            // Cave drawing report. The cave debug key toggles the mode: while
            // on, each left click reports the cave mesh under the cursor.
            // Esc turns it off too.
            if (DevKey(_caveDebugKey) || (_pickMode && Input.GetKeyDown(KeyCode.Escape)))
            {
                _pickMode = !_pickMode && DevKey(_caveDebugKey);
                GameCamera cam = GameCamera.instance;
                if (cam != null)
                {
                    if (_pickMode) { _savedCapture = _mouseCapture.Invoke(cam); _mouseCapture.Invoke(cam) = false; }
                    else { _mouseCapture.Invoke(cam) = _savedCapture; }
                }
                Say(_pickMode ? "Cave debug: click where you see the problem (Ctrl+F4 / Esc to leave)"
                              : "Cave debug off");
            }
            if (_pickMode && Input.GetMouseButtonDown(0))
            {
                Camera cam = Utils.GetMainCamera();
                if (cam != null) { CaveReport(cam, cam.ScreenPointToRay(Input.mousePosition)); }
            }
            if (DevKey(_partsViewKey))
            {
                _partsView = !_partsView;
                if (!_partsView) { foreach (VoxelZone zone in _zones.Values) { zone.SetPartsView(null); } }
                _nextPartsView = 0f;   // assign (or clear) on the next pass below
                Say(_partsView
                    ? "Parts view: green = surface (terrain material), red = walls (cave rock), blue = soil (Alt+F3 again: off)"
                    : "Parts view off");
            }
            if (_partsView && Time.unscaledTime >= _nextPartsView)
            {
                _nextPartsView = Time.unscaledTime + 0.5f;   // zones appear as they build
                Material[] mats = PartsViewMaterials();
                if (mats != null) { foreach (VoxelZone zone in _zones.Values) { zone.SetPartsView(mats); } }
                else { _partsView = false; Say("Parts view: no plain shader found in this build"); }
            }
            if (_revertKey.Value.IsDown()) { Revert(ZoneSystem.GetZone(player.transform.position)); }
            Lap(8);
            UpdateRestore(Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.position : player.transform.position);
            Lap(7);
            Lap(-1);
            LodCut.SetCovered(_zones.Values);   // hide the row as zones cover it
            LodCut.Update(Utils.GetMainCamera());   // a thin rim behind the zones
            Lap(6);
            UpdateUndergroundWater();
            if (Time.unscaledTime >= _nextSelfCheck)
            {
                _nextSelfCheck = Time.unscaledTime + 2f;
                SelfCheck(player.transform.position);
            }
            Lap(0);
            if (Time.unscaledTime >= _nextRescue)
            {
                _nextRescue = Time.unscaledTime + 1f;
                RescueFallen();
                GroundPiles.Tick();
                RefreshOwnPaint();
            }
            Lap(1);
            if (GroundJobDone)
            {
                GroundJobDone = false;
                _nextScan = Mathf.Min(_nextScan, Time.unscaledTime + 0.05f);
            }
            if (Time.unscaledTime >= _nextScan || LoadingHold)
            {
                _nextScan = Time.unscaledTime + 0.5f;
                Scan(player.transform.position, LoadingHold);
                Lap(2);
            }
            Camera c = Utils.GetMainCamera();
            Lap(11);   // the scan above is neither main part below: name its share
            UpdateZones(c != null ? c.transform.position : player.transform.position);
            ReportLaps();
        }

        // Wait for this frame's ray batch (usually done by now - it ran since
        // the last frame) and hand the results out. Rays already on their way
        // will not be seen again, so they must complete.
        private void CompleteVisBatch()
        {
            if (_visPending)
            {
                _visJob.Complete();
                _visPending = false;
                // Tell each zone which of its chunks the view rays hit.
                for (int i = 0; i < _probeCount; i++)
                {
                    RaycastHit hit = _visHitArr[i];
                    // An instance id of zero marks a ray that hit nothing; the check comes before
                    // reading the collider.
                    if (hit.colliderInstanceID == 0) { continue; }
                    Collider c = hit.collider;
                    if (c == null || !c.TryGetComponent(out VoxelTag tag) || tag.Zone == null) { continue; }
                    tag.Zone.ScreenHit(c);
                }
                // Only into zones that are still the same objects: the scene
                // may have changed while the batch was in flight.
                foreach (VoxelZone z in _visZones)
                {
                    // A zone parked, destroyed or replaced while its rays were in flight is no
                    // longer the same object under its id, so it gets no results.
                    if (_zones.TryGetValue(z.Zone, out VoxelZone now) && now == z) { z.ApplyRays(_visHitArr); }
                }
            }
            // The lists are cleared even with no batch pending, so rays gathered in a frame that
            // scheduled nothing do not pile up.
            _visZones.Clear();
            _visCmds.Clear();
            _probeCount = 0;
        }

        // Start this frame's ray batch. The caller collects it next frame,
        // without waiting right now.
        private void ScheduleVisBatch()
        {
            int n = _visCmds.Count;
            if (n == 0) { return; }
            // The arrays only grow. The new size is at least 1024 and twice the request, so a
            // small rise in ray count does not mean another allocation. Example: 600 rays give
            // 1024 slots, and 800 rays then fit without reallocating.
            if (!_visCmdArr.IsCreated || _visCmdArr.Length < n)
            {
                // Any batch in flight still uses the old arrays, so it is completed before they
                // are disposed.
                DisposeVisBatch();
                int cap = Mathf.Max(1024, n * 2);
                _visCmdArr = new NativeArray<RaycastCommand>(cap,
                    Allocator.Persistent, NativeArrayOptions.ClearMemory);
                _visHitArr = new NativeArray<RaycastHit>(cap,
                    Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }
            for (int i = 0; i < n; i++) { _visCmdArr[i] = _visCmds[i]; }
            // Only the first n entries are given to the job, so leftover data from an earlier,
            // larger batch past n is never read.
            _visJob = RaycastCommand.ScheduleBatch(_visCmdArr.GetSubArray(0, n),
                _visHitArr.GetSubArray(0, n), 16, 1, default(JobHandle));
            // This starts the jobs now, so they run during the rest of this frame rather than when
            // the handle is next touched.
            JobHandle.ScheduleBatchedJobs();
            _visPending = true;
        }

        private void DisposeVisBatch()
        {
            if (_visPending) { _visJob.Complete(); _visPending = false; }
            if (_visCmdArr.IsCreated) { _visCmdArr.Dispose(); }
            if (_visHitArr.IsCreated) { _visHitArr.Dispose(); }
        }

        // Queue a spread of rays over a 96 x 54 grid of the view; each call
        // walks on through the grid, so repeated calls cover all of it.
        private void ScreenProbe(Camera cam, int count)
        {
            if (cam == null || _zones.Count == 0) { return; }
            if (_probeMask == 0)
            {
                _probeMask = LayerMask.GetMask("static_solid", "terrain", "Default", "piece");
            }
            QueryParameters qp = new QueryParameters(_probeMask, false, QueryTriggerInteraction.Ignore, false);
            // The probe count is set to this call's count, not added to it, so CompleteVisBatch
            // reads that many results back from the start of the hit array.
            _probeCount = count;
            for (int i = 0; i < count; i++)
            {
                // 7919 and 5184 share no factor, so adding 7919 mod 5184 visits every one of the
                // 96 x 54 = 5184 cells once before repeating. Example: from 0 the walk goes to
                // 2735, then 286, then 3021.
                _probeIndex = (_probeIndex + 7919) % 5184;
                // The cell's column and row plus 0.5, over 96 and 54, give the cell centre in
                // viewport units from 0 to 1. Example: cell 2735 with ProbeW 96 is column 47, row
                // 28, so x = 47.5/96 ≈ 0.49 and y = 28.5/54 ≈ 0.53.
                float x = (_probeIndex % ProbeW + 0.5f) / 96f;
                float y = (_probeIndex / ProbeW + 0.5f) / 54f;
                Ray ray = cam.ViewportPointToRay(new Vector3(x, y, 0f));
                _visCmds.Add(new RaycastCommand(ray.origin, ray.direction, qp, 150f));
            }
        }

        private void UpdateZones(Vector3 camPos)
        {
            Transform cam = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform : null;
            Quaternion look = cam != null ? cam.rotation : Quaternion.identity;
            // NaN in _visPos marks the state before any first probe. Moving more than 0.5 m (0.25
            // is the squared distance) or turning more than 3 degrees starts a new 2 second
            // settle.
            if (float.IsNaN(_visPos.x) || (camPos - _visPos).sqrMagnitude > 0.25f
                                       || Quaternion.Angle(look, _visRot) > 3f)
            {
                _visPos = camPos; _visRot = look;
                _visSettleUntil = Time.unscaledTime + 2f;   // re-probe from scratch
            }
            bool settling = Time.unscaledTime < _visSettleUntil;
            bool flying = GameCamera.InFreeFly();   // free fly: the whole view shows, ray probes skipped
            if (!flying)
            {
                // A camera that goes below the surface of a ready zone (or
                // comes back up) starts a fresh full probe.
                bool under = false;
                foreach (VoxelZone z0 in _zones.Values)
                {
                    if (z0.Ready && z0.UnderSurface(camPos, 1.5f)) { under = true; break; }
                }
                if (under != VoxelZone.CameraUnderground)
                {
                    VoxelZone.CameraUnderground = under;
                    _visSettleUntil = Time.unscaledTime + 2f;   // straight into the deep probe
                    settling = true;
                }
            }
            // Never wait for an unfinished batch right away: skip the
            // visibility work for one frame, then wait for it.
            _skipVis = _visPending && !_visJob.IsCompleted && !_visWaited;
            if (_skipVis) { _visWaited = true; _visSkipped++; }
            else
            {
                _visWaited = false;
                CompleteVisBatch();   // this frame's rays (sent last frame)
                if (!flying && cam != null)
                {
                    // For 2 seconds after a move the view gets 260 rays a
                    // frame, 40 once it has settled.
                    ScreenProbe(Utils.GetMainCamera(), settling ? 260 : 40);
                }
            }
            Lap(9);
            SyncNewZones();
            AttachLoaded();
            long aT0 = ScanT();
            // One frame, one budget: only the first zone with mesh work gets
            // to do it this frame.
            _zoneOrder.Clear();
            _zoneOrder.AddRange(_zones.Values);
            // Zone-nearest-first: close terrain finishes before far terrain
            // starts.
            _sortFrom = camPos;
            // The comparer is made once and reads _sortFrom, so it is not allocated again each
            // frame.
            _zoneOrder.Sort(_byEdgeDistance ??= (a, b) =>
                EdgeDistance(a.Zone, _sortFrom).CompareTo(EdgeDistance(b.Zone, _sortFrom)));
            AttachAdd(5, aT0);   // the distance sort above is part of zone upkeep
            // While loading, or with no local player, the mesh budget goes up to 50 ms a frame so
            // the area builds faster.
            VoxelZone.BudgetMs = LoadingHold || Player.m_localPlayer == null ? 50f : _meshBudget.Value;

            VoxelZone.FrameWatch.Restart();
            VoxelZone.ProfCollider = VoxelZone.ProfUpload =
                VoxelZone.ProfStart = VoxelZone.ProfEnsure = 0f;
            VoxelZone.ProfUploads = VoxelZone.ProfColliders = 0;
            bool terrainOpen = true;
            Vector2s spawn = ZNet.instance != null ? ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())
                                                   : ZoneSystem.GetZone(camPos);
            Vector2s camZone = ZoneSystem.GetZone(camPos);
            Vector2s playerZone = Player.m_localPlayer != null
                ? ZoneSystem.GetZone(Player.m_localPlayer.transform.position) : camZone;
            Lap(10);
            foreach (VoxelZone zone in _zoneOrder)
            {
                zone.CheckBorders();
                // Chebyshev distance in zones: the larger of the x and y gaps. Example: an offset
                // of (2, -3) gives 3, which still gets colliders.
                int chebyshev = Mathf.Max(Mathf.Abs(zone.Zone.x - spawn.x), Mathf.Abs(zone.Zone.y - spawn.y));
                int chebyshevCam = Mathf.Max(Mathf.Abs(zone.Zone.x - camZone.x), Mathf.Abs(zone.Zone.y - camZone.y));
                int chebyshevPlayer = Mathf.Max(Mathf.Abs(zone.Zone.x - playerZone.x),
                                                Mathf.Abs(zone.Zone.y - playerZone.y));
                // Colliders only within 3 zones of the reference point, the
                // camera or the player.
                zone.NeedColliders = Mathf.Min(chebyshev, Mathf.Min(chebyshevCam, chebyshevPlayer)) <= 3;
                float dist = EdgeDistance(zone.Zone, camPos);
                // The 80 m and 64 m thresholds form a band between them, so a zone near one edge
                // does not switch LOD back and forth each frame.
                if (!flying && zone.Lod == 0 && dist > 80f) { zone.SetLod(1); }
                else if (!flying && zone.Lod == 1 && dist < 64f) { zone.SetLod(0); }
                Lap(11);
                // Ready zones near the camera gather visibility rays: a full
                // pass while the view settles or after a change, one ray
                // otherwise.
                if (!_skipVis)
                {
                    if (!flying && zone.Ready && dist < 64f)
                    {
                        if (settling || zone.VisibilityDirty)
                        {
                            zone.GatherRays(camPos, 10, true, _visCmds);
                            _visZones.Add(zone);
                            // Outside the settle window the zone stays dirty until its full pass
                            // has reported done, so a pass that runs over several frames keeps
                            // going.
                            if (!settling) { zone.VisibilityDirty = !zone.VisibilityPassDone; }
                        }
                        else
                        {
                            zone.GatherRays(camPos, 1, false, _visCmds);
                            _visZones.Add(zone);
                        }
                    }
                }
                Lap(3);
                bool wasBuilt = zone.Built;
                bool hadWork = zone.HasMeshWork;   // terrain to rebuild or collide-check
                // Only the first zone in nearest-first order that has mesh work gets terrainOpen;
                // after that, every zone runs Update with it false for the rest of the frame.
                if (zone.Built || zone.Ready) { zone.Update(64, 32, terrainOpen && hadWork); }
                else { zone.Update(ZoneChunk, 64, terrainOpen && hadWork); }
                if (hadWork) { terrainOpen = false; }
                Lap(4);
                zone.CollectRetired();
                zone.UpdateMerge();
                zone.FlushPaint();
                Lap(5);
                if (zone.PendingGrass.Count > 0 && zone.Built && ClutterSystem.instance != null)
                {
                    foreach (Vector4 c in zone.PendingGrass)
                    {
                        ClutterSystem.instance.ResetGrass(new Vector3(c.x, c.y, c.z), c.w);
                    }
                    zone.PendingGrass.Clear();
                }
                // When the zone first finishes, the set it replaces goes;
                // then vanilla, water and grass.
                if (!wasBuilt && zone.Built)
                {
                    // The old set is destroyed only once the new zone has built, so the ground
                    // never shows a gap while it is being replaced.
                    if (_replacing.TryGetValue(zone.Zone, out VoxelZone swap))
                    {
                        _replacing.Remove(zone.Zone);
                        swap.Destroy();
                        // This runs before vanilla is hidden, so the zone's own chunks become
                        // visible as the old set goes.
                        zone.HoldHidden(false);   // the new set's chunks take over now
                    }
                    zone.HideVanilla(true);
                    zone.HideWaterIfDry(WaterLevel);
                    zone.ClipWater(WaterLevel);
                    if (_resetGrassFor.Remove(zone.Zone))
                    {
                        ClutterSystem.instance?.ResetGrass(ZoneSystem.GetZonePos(zone.Zone), 48f);
                    }
                }
            }
            Lap(11);
            if (!_skipVis) { ScheduleVisBatch(); }   // this frame's rays, collected next frame
            Lap(12);
        }

        // Timing of the zone upkeep sub-steps, for the profile log.
        private static string AttachText()
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < 6; i++)
            {
                // Steps that never ran, or added up to less than 0.1 ms, are left out of the
                // profile line.
                if (_attachN[i] > 0 && _attachMs[i] >= 0.1)
                {
                    b.Append($"{_attachN[i]} {AttachNames[i]} {_attachMs[i]:0.0} ms, ");
                }
            }
            return b.ToString().TrimEnd(',', ' ');
        }

        // Stopwatch timestamp now; see ScanAdd for the conversion.
        private static long ScanT() { return Stopwatch.GetTimestamp(); }

        private static void AttachAdd(int k, long t0)
        {
            // Stopwatch ticks to milliseconds: ticks times 1000 over Frequency. Example: 30,000
            // ticks at 10 MHz is 3 ms.
            _attachMs[k] += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            _attachN[k]++;
        }

        private static void ScanAdd(int k, long t0)
        {
            _scanMs[k] += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            _scanN[k]++;
        }

        // Park the zone in the warm cache or, when the cache is off or the
        // zone is stale, destroy it.
        private void ParkZone(Vector2s id)
        {
            long t0 = ScanT();
            try { ParkZoneInner(id); }
            finally { ScanAdd(0, t0); }
        }

        private void ParkZoneInner(Vector2s id)
        {
            if (!_zones.TryGetValue(id, out VoxelZone zone)) { return; }
            // The set this zone was replacing goes with it.
            if (_replacing.TryGetValue(id, out VoxelZone swap))
            {
                _replacing.Remove(id);
                swap.Destroy();
            }
            _zones.Remove(id);
            // Stale zones are never parked. With the warm cache at zero or below, every parked
            // zone is destroyed straight away.
            if (!zone.StillValid || _warmZones.Value <= 0)
            {
                long t0 = ScanT();
                zone.Destroy();
                ScanAdd(4, t0);
                return;
            }
            zone.Park();
            _warm[id] = zone;
            // Removing the id and then adding it again moves it to the back, so _warmOrder stays
            // oldest first and eviction takes from the front.
            _warmOrder.Remove(id);
            _warmOrder.Add(id);
            while (_warmOrder.Count > _warmZones.Value)
            {
                EvictWarm(_warmOrder[0]);
            }
        }

        internal void EvictWarm(Vector2s id)
        {
            _warmOrder.Remove(id);
            if (!_warm.TryGetValue(id, out VoxelZone zone)) { return; }
            _warm.Remove(id);
            long t0 = ScanT();
            zone.Destroy();
            ScanAdd(2, t0);
        }

        private void ClearReplacing()
        {
            foreach (VoxelZone swap in _replacing.Values) { swap.Destroy(); }
            _replacing.Clear();
        }

        private void ClearWarm()
        {
            foreach (VoxelZone zone in _warm.Values) { zone.Destroy(); }
            _warm.Clear();
            _warmOrder.Clear();
        }

        // Bring a parked zone back under its id. Returns true on success;
        // stale zones are destroyed instead.
        private bool Unpark(Vector2s id)
        {
            if (!_warm.TryGetValue(id, out VoxelZone z)) { return false; }
            long t0 = ScanT();
            try { return UnparkInner(id, z); }
            finally { ScanAdd(1, t0); }
        }

        private bool UnparkInner(Vector2s id, VoxelZone z)
        {
            _warm.Remove(id);
            _warmOrder.Remove(id);
            // A zone that went stale while parked is destroyed and not reused; the caller gets
            // false.
            if (!z.StillValid)
            {
                z.Destroy();
                return false;
            }
            _zones[id] = z;
            z.Unpark(WaterLevel);
            return true;
        }

        private void Scan(Vector3 playerPos, bool hurry = false)
        {
            if (_remote && !_indexReceived) { return; }
            List<Vector2s> drop = _scanDrop;
            drop.Clear();
            // Zones you walked away from are parked; edited zones within
            // reach stay.
            float dropDistance = Mathf.Max(_activeDistance.Value + 64f, LodCut.HideDistance() + 32f);
            _dropOrder.Clear();
            foreach (KeyValuePair<Vector2s, VoxelZone> kv in _zones)
            {
                float edge = EdgeDistance(kv.Key, playerPos);
                bool park = edge > dropDistance;
                // Edited zones within load distance plus 64 m stay even past the drop distance,
                // since they would be reloaded at once.
                if (_saved.Contains(kv.Key) && Flat(ZoneSystem.GetZonePos(kv.Key) - playerPos) <= _loadDistance.Value + 64f)
                {
                    park = false;   // never throw away edited terrain that can be restored
                }
                // Stale = level changed: never show wrong terrain, always redo.
                if (!kv.Value.StillValid || park)
                {
                    drop.Add(kv.Key);
                }
                else if (edge > _activeDistance.Value + 64f)
                {
                    _dropOrder.Add((edge, kv.Key));
                }
            }
            // Over the cap: send the farthest of them away too.
            int over = _zones.Count - drop.Count - _maxZones.Value;
            if (over > 0)
            {
                _dropOrder.Sort((a, b) => b.Item1.CompareTo(a.Item1));
                for (int i = 0; i < over && i < _dropOrder.Count; i++) { drop.Add(_dropOrder[i].Item2); }
            }
            Stopwatch clock = Stopwatch.StartNew();
            double budgetMs = hurry || LoadingHold ? 50 : 3;
            bool timeUp = false;
            // At least one zone is parked before the budget is checked, since the clock starts
            // near zero. Whatever is left over runs on the very next frame.
            foreach (Vector2s id in drop) if (clock.Elapsed.TotalMilliseconds <= budgetMs) ParkZone(id); else { timeUp = true; break; }
            if (timeUp) { _nextScan = Time.unscaledTime; return; }   // rest next frame

            // Parked zones near enough come back first, nearest first, within
            // the same time budget.
            if (_warm.Count > 0 && _zones.Count < _maxZones.Value - 6)
            {
                _unparkBuf.Clear();
                foreach (KeyValuePair<Vector2s, VoxelZone> kv in _warm)
                {
                    float edge = EdgeDistance(kv.Key, playerPos);
                    // Unpark only 16 m inside the drop distance, so a zone parked just now does
                    // not come straight back.
                    if (edge <= dropDistance - 16f) { _unparkBuf.Add((edge, kv.Key)); }
                }
                _unparkBuf.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                foreach ((float _, Vector2s uid) in _unparkBuf)
                {
                    if (_zones.Count >= _maxZones.Value - 6) { break; }
                    if (clock.Elapsed.TotalMilliseconds > budgetMs) { _nextScan = Time.unscaledTime; return; }
                    Unpark(uid);
                }
            }

            // Edited zones within load distance are restored, as long as the
            // game builds there.
            foreach (Vector2s id in _saved)
            {
                if (!_zones.ContainsKey(id) && !(Flat(ZoneSystem.GetZonePos(id) - playerPos) > _loadDistance.Value) && CanBuildFrom(id, playerPos))
                {
                    TryActivate(id, out _);
                }
            }

            // World mode: voxelize the area around the player (never the whole
            // world at once), nearest first, extended ahead in the direction
            // you move.
            if (_worldMode)
            {
                Vector3 ahead = playerPos;
                Rigidbody prb = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<Rigidbody>() : null;
                if (prb != null)
                {
                    Vector3 vel = prb.linearVelocity;
                    vel.y = 0f;
                    // This looks ahead up to 4 seconds of ground speed, capped at 150 m. Example:
                    // moving at 10 m/s puts the point 40 m ahead.
                    ahead += Vector3.ClampMagnitude(vel * 4f, 150f);
                }
                Vector2s center = ZoneSystem.GetZone(playerPos);
                // The number of zone rings covers the active distance plus the look-ahead, plus
                // one more. Example: 100 m active and 40 m ahead give ceil(140/64)+1 = 4.
                int ring = Mathf.CeilToInt((_activeDistance.Value + Flat(ahead - playerPos)) / 64f) + 1;
                var candidates = _scanCandidates;
                candidates.Clear();
                for (int dy = -ring; dy <= ring; dy++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        Vector2s id = new Vector2s(center.x + dx, center.y + dy);
                        if (_zones.ContainsKey(id)) { continue; }
                        float dist = Mathf.Min(EdgeDistance(id, playerPos), EdgeDistance(id, ahead));
                        if (dist <= _activeDistance.Value) { candidates.Add((dist, id)); }
                    }
                }
                // The urgent zone comes first, whatever its distance.
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].Item2.x == _urgent.x && candidates[i].Item2.y == _urgent.y)
                    {
                        // A distance of -1 sorts the urgent zone ahead of everything, since real
                        // edge distances are never below zero.
                        candidates[i] = (-1f, candidates[i].Item2);
                    }
                }
                candidates.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                // While vanilla is still regenerating, wait one quick extra
                // pass before creating zones, unless hurried or the nearest
                // candidate is urgent or already reached.
                if (!hurry && !_createWaited && VanillaRegensLast > 0
                    && candidates.Count > 0 && candidates[0].Item1 > 0f)
                {
                    _createWaited = true;
                    _createDeferred++;
                    _nextScan = Time.unscaledTime;   // one extra quick check
                    return;
                }
                _createWaited = false;
                // At most 4 new zones per scan, 9 when hurried.
                int maxCreate = hurry ? 9 : 4;
                int created = 0, tried = 0;
                foreach ((float _, Vector2s cid) in candidates)
                {
                    if (created >= maxCreate) { return; }
                    // At least one activation is tried per scan, even after the budget has run
                    // out, so creation always moves forward.
                    if (tried > 0 && clock.Elapsed.TotalMilliseconds > budgetMs)
                    {
                        _nextScan = Time.unscaledTime;
                        return;
                    }
                    tried++;
                    if (TryActivate(cid, out _)) { created++; }
                }

            }
        }

        private static float EdgeDistance(Vector2s id, Vector3 p)
        {
            // Distance to the zone's 64 m square, zero inside it.
            Vector3 origin = ZoneSystem.GetZonePos(id);
            float dx = Mathf.Max(0f, Mathf.Abs(p.x - origin.x) - 32f);
            float dz = Mathf.Max(0f, Mathf.Abs(p.z - origin.z) - 32f);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private string WorldModeFile()
        {
            return Path.Combine(WorldDir(), "world_mode.txt");
        }

        // Voxel terrain for the whole world (everything active around you
        // becomes diggable, not just the zones you dug in). Turning it off
        // reverts untouched zones to vanilla; edited ones stay voxel.
        private void ToggleWorldMode()
        {
            if (_remote) { Say("World mode is the host's setting."); return; }
            _worldMode = !_worldMode;
            try
            {
                Directory.CreateDirectory(WorldDir());
                File.WriteAllText(WorldModeFile(), _worldMode ? "on\n" : "off\n");
            }
            catch (Exception e) { Log.LogWarning($"Could not save world mode: {e.Message}"); }
            if (!_worldMode)
            {
                var drop = new List<Vector2s>();
                foreach (KeyValuePair<Vector2s, VoxelZone> kv in _zones)
                {
                    // Edited zones are kept as voxel terrain. Only untouched active zones are
                    // destroyed, along with all warm and replacing sets.
                    if (!_saved.Contains(kv.Key)) { drop.Add(kv.Key); }
                }
                foreach (Vector2s id in drop)
                {
                    _zones[id].Destroy();
                    _zones.Remove(id);
                }
                ClearWarm();
                ClearReplacing();
            }
            _nextScan = 0f;
            SendIndex(0);
            Say(_worldMode
                ? "Voxel terrain ON for this world: everything around you becomes diggable (your old terrain edits are kept)."
                : "Voxel terrain OFF for this world (zones you dug in stay voxel).");
        }

        // Sums of the per-zone debug counters.
        private int CulledTotal() { int n = 0; foreach (VoxelZone z in _zones.Values) { n += z.CulledCount; } return n; }
        private int MergedTotal() { int n = 0; foreach (VoxelZone z in _zones.Values) { n += z.MergedChunks; } return n; }
        private int NodesTotal() { int n = 0; foreach (VoxelZone z in _zones.Values) { n += z.MergeNodes; } return n; }
        private int FarZones() { int n = 0; foreach (VoxelZone z in _zones.Values) { if (z.Lod > 0) { n++; } } return n; }

        private static float Flat(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }
        private static bool CanBuildFrom(Vector2s id, Vector3 p)
        {
            // The OwnPath flag lets a zone build even outside the game's active area.
            return (_self != null && _self.OwnPath) || !ZNetScene.OutsideActiveArea(ZoneSystem.GetZonePos(id), ZoneSystem.GetZone(p));
        }
    }
}
