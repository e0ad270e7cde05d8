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
    // The frame (Update, the profile line, the spawn and loading holds) and the zone scan and parking.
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
            // Home voxelizes the zone you stand in, Shift+Home switches world mode; like the
            // revert key they work without developer mode.
            if (Input.GetKeyDown(KeyCode.Home))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) { ToggleWorldMode(); }
                else { Voxelize(ZoneSystem.GetZone(player.transform.position)); }
            }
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

        // ------------------------------------------------------------ profile ---

        private long _lapAllocMark;
        private int _lapFrameNo = -1;
        private int _lapFrames;
        private int _lapGcCount;
        private double _lapWorstTotal;
        private double _lapWorstNoGcTotal;
        private float _lapPeriodStart = -1f;
        private float _nextRegenSnap;
        private readonly double[] _scanPeriodMs = new double[5];
        private readonly int[] _scanPeriodN = new int[5];

        // -1 starts a stretch; k >= 0 charges the time and this thread's allocation since the
        // last mark to slot k of LapNames.
        private void Lap(int k)
        {
            long alloc = GC.GetAllocatedBytesForCurrentThread();
            // The first mark of a frame drops the last frame's slots, whether or not
            // ReportLaps took them (Update can return before it).
            if (Time.frameCount != _lapFrameNo)
            {
                _lapFrameNo = Time.frameCount;
                Array.Clear(_lapFrame, 0, _lapFrame.Length);
            }
            if (k >= 0)
            {
                _lapFrame[k] += _lapWatch.Elapsed.TotalMilliseconds;
                _lapAlloc[k] += alloc - _lapAllocMark;
            }
            _lapAllocMark = alloc;
            _lapWatch.Restart();
        }

        // End of frame. Every scan period the vanilla regeneration count is taken (the scan waits
        // one pass while vanilla is still regenerating). In developer mode the frame's laps are
        // summed, the worst frames (with and without a GC) kept, and every 10 s a profile line
        // is logged.
        private void ReportLaps()
        {
            float now = Time.unscaledTime;
            if (now >= _nextRegenSnap)
            {
                _nextRegenSnap = now + 0.5f;
                VanillaRegensLast = VanillaRegens;
                VanillaRegens = 0;
            }
            if (!_devMode.Value)
            {
                _lapPeriodStart = -1f;
                ClearStageTimes();
                return;
            }
            if (_lapPeriodStart < 0f) { StartProfilePeriod(now); }
            double total = 0.0;
            for (int k = 0; k < _lapFrame.Length; k++)
            {
                total += _lapFrame[k];
                _lapSum[k] += _lapFrame[k];
            }
            _lapFrames++;
            for (int k = 0; k < _scanMs.Length; k++)
            {
                _scanPeriodMs[k] += _scanMs[k];
                _scanPeriodN[k] += _scanN[k];
            }
            int gcs = GC.CollectionCount(0);
            bool gc = gcs != _lapGcCount;
            _lapGcCount = gcs;
            // The texts are only built for a new worst frame, not every frame.
            if (total > _lapWorstTotal)
            {
                _lapWorstTotal = total;
                Array.Copy(_lapFrame, _lapWorst, _lapFrame.Length);
                _worstMeshing = MeshingText();
                _worstScan = StageText(ScanNames, _scanMs, _scanN);
                _worstAttach = AttachText();
            }
            if (!gc && total > _lapWorstNoGcTotal)
            {
                _lapWorstNoGcTotal = total;
                Array.Copy(_lapFrame, _lapWorstNoGc, _lapFrame.Length);
                _worstNoGcMeshing = MeshingText();
                _worstNoGcScan = StageText(ScanNames, _scanMs, _scanN);
                _worstNoGcAttach = AttachText();
            }
            ClearStageTimes();
            if (now - _lapPeriodStart < 10f) { return; }
            Log.LogInfo(ProfileLine(now - _lapPeriodStart));
            StartProfilePeriod(now);
        }

        // The scan and upkeep stage timers hold one frame.
        private static void ClearStageTimes()
        {
            Array.Clear(_scanMs, 0, _scanMs.Length);
            Array.Clear(_scanN, 0, _scanN.Length);
            Array.Clear(_attachMs, 0, _attachMs.Length);
            Array.Clear(_attachN, 0, _attachN.Length);
        }

        private void StartProfilePeriod(float now)
        {
            _lapPeriodStart = now;
            _lapFrames = 0;
            _lapWorstTotal = _lapWorstNoGcTotal = 0.0;
            Array.Clear(_lapSum, 0, _lapSum.Length);
            Array.Clear(_lapAlloc, 0, _lapAlloc.Length);
            Array.Clear(_lapWorst, 0, _lapWorst.Length);
            Array.Clear(_lapWorstNoGc, 0, _lapWorstNoGc.Length);
            Array.Clear(_scanPeriodMs, 0, _scanPeriodMs.Length);
            Array.Clear(_scanPeriodN, 0, _scanPeriodN.Length);
            _worstMeshing = _worstNoGcMeshing = _worstScan = _worstNoGcScan = _worstAttach = _worstNoGcAttach = "";
            _createDeferred = 0;
            _visSkipped = 0;
            _rescues = 0;
            _meshesSkipped = 0;
            _restored = 0;
        }

        private static string MeshingText()
        {
            return $"upload {VoxelZone.ProfUpload:0.0} ms ({VoxelZone.ProfUploads}), colliders {VoxelZone.ProfCollider:0.0} ms ({VoxelZone.ProfColliders}), "
                + $"job starts {VoxelZone.ProfStart:0.0} ms, ensure {VoxelZone.ProfEnsure:0.0} ms";
        }

        private static string StageText(string[] names, double[] ms, int[] n)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < names.Length; i++)
            {
                if (n[i] > 0) { b.Append($"{n[i]} {names[i]} {ms[i]:0.0} ms, "); }
            }
            return b.Length > 0 ? b.ToString().TrimEnd(',', ' ') : "-";
        }

        private static string SlotText(double[] slots)
        {
            StringBuilder b = new StringBuilder();
            for (int k = 0; k < slots.Length; k++)
            {
                // Slots under 0.1 ms are left out of the worst-frame breakdown.
                if (slots[k] >= 0.1) { b.Append($"{LapNames[k]} {slots[k]:0.0}, "); }
            }
            return b.ToString().TrimEnd(',', ' ');
        }

        private string ProfileLine(float seconds)
        {
            const double mb = 1024.0 * 1024.0;
            int frames = Mathf.Max(1, _lapFrames);
            StringBuilder b = new StringBuilder();
            b.Append($"Profile {seconds:0} s, {_lapFrames} frames; ms per frame (KB):");
            for (int k = 0; k < LapNames.Length; k++)
            {
                if (_lapSum[k] > 0.0) { b.Append($" {LapNames[k]} {_lapSum[k] / frames:0.00} ({_lapAlloc[k] / 1024 / frames}),"); }
            }
            b.Append($" worst frame {_lapWorstTotal:0.0} ms [{SlotText(_lapWorst)}], meshing {_worstMeshing}, scan {_worstScan}, upkeep {(_worstAttach.Length > 0 ? _worstAttach : "-")}");
            b.Append($"; worst without GC {_lapWorstNoGcTotal:0.0} ms [{SlotText(_lapWorstNoGc)}], meshing {_worstNoGcMeshing}, scan {_worstNoGcScan}, upkeep {(_worstNoGcAttach.Length > 0 ? _worstNoGcAttach : "-")}");
            b.Append($"; zones {_zones.Count} ({FarZones()} far, {_warm.Count} warm), culled chunks {CulledTotal()}, merged {MergedTotal()} in {NodesTotal()} nodes");
            b.Append($"; scan stages {StageText(ScanNames, _scanPeriodMs, _scanPeriodN)}");
            b.Append($"; creates deferred {_createDeferred}, visibility frames skipped {_visSkipped}, rescues {_rescues}, game meshes skipped {_meshesSkipped}, restored {_restored}, vanilla regenerations {VanillaRegensLast}");
            b.Append($"; packed meshes {PackedMesh.Allocated / mb:0.0} MB, pool hits {PackedMesh.PoolHits} misses {PackedMesh.PoolMisses}, "
                + $"worker alloc {PackedMesh.ThreadAlloc[0] / mb:0.0}/{PackedMesh.ThreadAlloc[1] / mb:0.0}/{PackedMesh.ThreadAlloc[2] / mb:0.0} MB");
            long dropped = ArrayPool<PackedMesh.Vertex>.DroppedBytes + ArrayPool<ushort>.DroppedBytes
                           + ArrayPool<int>.DroppedBytes + ArrayPool<float>.DroppedBytes;
            b.Append($"; array pool {PoolBudget.Kept / mb:0.0} MB kept (vertices {ArrayPool<PackedMesh.Vertex>.KeptBytes / mb:0.0}), "
                + $"{dropped / mb:0.0} MB dropped, vertex misses {ArrayPool<PackedMesh.Vertex>.TopMisses(3)}");
            b.Append($"; ground contacts {GroundContacts.Count}, told {GroundContacts.Told}, checked {GroundContacts.Checked}; {TarFix.Status()}");
            b.Append($"; mesh collider errors {_physxErrors}");
            return b.ToString();
        }

        // ------------------------------------------------------ messages, parts view ---

        // A message for the player, also logged.
        private void Say(string text)
        {
            if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text); }
            Log.LogInfo(text);
        }

        private Material[] _partsMats;

        // Flat colours for the parts view: surface green, walls red, soil blue (the order of
        // SetPartsView). Made once; null when no plain shader exists.
        private Material[] PartsViewMaterials()
        {
            if (_partsMats != null) { return _partsMats; }
            Shader plain = Shader.Find("Unlit/Color");
            if (plain == null) { plain = Shader.Find("Standard"); }
            if (plain == null) { return null; }
            _partsMats = new[]
            {
                FlatMaterial(plain, "surface", new Color(0.1f, 0.8f, 0.1f, 1f)),
                FlatMaterial(plain, "walls", new Color(0.85f, 0.1f, 0.1f, 1f)),
                FlatMaterial(plain, "soil", new Color(0.1f, 0.2f, 0.9f, 1f)),
            };
            return _partsMats;
        }

        private static Material FlatMaterial(Shader shader, string part, Color color)
        {
            return new Material(shader) { name = "VoxelTerrain parts view " + part, color = color };
        }

        // ------------------------------------------------------------ self check ---

        // Every 2 s: the own-ground comparisons whose game heightmap has built by now, the water
        // diagnostic around the player, and the tar debug log, all following developer mode.
        private void SelfCheck(Vector3 playerPos)
        {
            TarFix.DebugLog = _devMode.Value;
            for (int i = _ownCheck.Count - 1; i >= 0; i--)
            {
                (Vector2s id, Heightmap hm) = _ownCheck[i];
                if (hm == null) { _ownCheck.RemoveAt(i); continue; }   // unloaded before it built
                // Built = the game has filled all (width+1)^2 heights.
                List<float> heights = _hmHeights(hm);
                if (heights == null || heights.Count != (hm.m_width + 1) * (hm.m_width + 1)) { continue; }
                _ownCheck.RemoveAt(i);
                CheckOwnGround(id, hm);
            }
            if (_devMode.Value) { WaterDiag(playerPos); }
        }

        // ------------------------------------------------------------- rescue ---

        // Items that fell through the voxel ground (below its grid, or into the rock) are put
        // back on top, like characters in UnderWorldPrefix. An item that keeps falling is given
        // up after a few tries.
        private void RescueFallen()
        {
            List<ItemDrop> items = _itemDrops();
            if (items == null || items.Count == 0 || _zones.Count == 0) { return; }
            // Instance ids of items long gone are not tracked one by one: the counts start over.
            if (_rescuedTimes.Count > 256) { _rescuedTimes.Clear(); }
            foreach (ItemDrop item in items)
            {
                if (item == null) { continue; }
                Vector3 pos = item.transform.position;
                VoxelZone z = ZoneAt(pos);
                if (z == null) { continue; }
                // Below the grid: onto the top. Buried in rock: to the free space above, else the top.
                float rescue = float.NaN;
                if (pos.y >= z.Origin.y + 0.5f)
                {
                    if (z.DensityAt(pos) <= 0.15f) { continue; }
                    rescue = z.FreeSpaceAbove(pos, 30f);
                }
                if (float.IsNaN(rescue))
                {
                    float top = z.TopAt(pos);
                    if (float.IsNaN(top)) { continue; }
                    rescue = top + 0.3f;
                }
                int id = item.GetInstanceID();
                _rescuedTimes.TryGetValue(id, out int times);
                if (times < 5)
                {
                    _rescuedTimes[id] = times + 1;
                    Vector3 fixedPos = new Vector3(pos.x, rescue, pos.z);
                    item.transform.position = fixedPos;
                    Rigidbody rb = item.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = fixedPos; rb.linearVelocity = Vector3.zero; }
                    _rescues++;
                    if (times == 4) { Log.LogInfo($"Item {item.name} keeps falling through zone {z.Zone.x},{z.Zone.y}: left where it is"); }
                }
            }
        }

        // ------------------------------------------------------- spawn and teleport holds ---

        private const float SpawnHoldLimit = 30f;
        private const float LoadingHoldLimit = 30f;
        private Player _spawnPlayer;
        private bool _spawnHolding;
        private Vector3 _spawnHoldPos;
        private float _loadingHoldStart;

        // A player that has just appeared (start or respawn) is held where it appeared while
        // the voxel ground there is not ready, so it neither falls nor is moved to the game's
        // surface.
        private void UpdateSpawnHold(Player player)
        {
            if (player != _spawnPlayer)
            {
                _spawnPlayer = player;
                _spawnHolding = true;
                _spawnHoldPos = player.transform.position;
            }
            if (!HoldSpawn(_spawnHoldPos)) { return; }
            player.transform.position = _spawnHoldPos;
            Rigidbody rb = _body(player);
            if (rb != null) { rb.position = _spawnHoldPos; rb.linearVelocity = Vector3.zero; }
        }

        // Whether the local player is still held: the zone at pos should be voxel but is not
        // ready, and the wait (shared with the spawn-point search) has not run out.
        private bool HoldSpawn(Vector3 pos)
        {
            if (!_spawnHolding) { return false; }
            if (SpawnWaits(pos))
            {
                if (_spawnWaitStart < 0f) { _spawnWaitStart = Time.unscaledTime; }
                if (Time.unscaledTime - _spawnWaitStart <= SpawnHoldLimit) { return true; }
                Log.LogWarning($"Spawn hold: the voxel ground at {pos} is not ready after {SpawnHoldLimit:0} s, letting go");
            }
            // Over: the next spawn times its own wait.
            _spawnHolding = false;
            _spawnWaitStart = -1f;
            return false;
        }

        // A teleport keeps the game's loading state (IsTeleportingPostfix) from its start until
        // the voxel zones around the arrival point are built, with a time limit.
        private void UpdateLoadingHold(Player player)
        {
            bool teleporting = _teleportingRef(player);
            if (teleporting && !_wasTeleporting)
            {
                LoadingHold = true;
                _loadingHoldStart = Time.unscaledTime;
                _nextScan = 0f;
            }
            _wasTeleporting = teleporting;
            // The game is still moving the player: nothing to wait for yet.
            if (!LoadingHold || teleporting) { return; }
            Vector3 pos = player.transform.position;
            bool timedOut = Time.unscaledTime - _loadingHoldStart > LoadingHoldLimit;
            if (!timedOut && !AreaBuilt(pos)) { return; }
            LoadingHold = false;
            if (timedOut) { Log.LogWarning($"Teleport: the voxel ground at {pos} was not built after {LoadingHoldLimit:0} s"); }
            else { Log.LogInfo($"Teleport: voxel ground around {pos} built in {Time.unscaledTime - _loadingHoldStart:0.0} s"); }
        }

        // Whether every zone of the 3 x 3 around pos that the scan would build as voxel is ready
        // (built, colliders in). A client without the host's zone list cannot tell yet.
        private bool AreaBuilt(Vector3 pos)
        {
            if (_remote && !_indexReceived) { return false; }
            Vector2s center = ZoneSystem.GetZone(pos);
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    Vector2s id = new Vector2s(center.x + dx, center.y + dy);
                    bool wanted = (_saved.Contains(id) && Flat(ZoneSystem.GetZonePos(id) - pos) <= _loadDistance.Value)
                                  || (_worldMode && EdgeDistance(id, pos) <= _activeDistance.Value);
                    if (!wanted || !CanBuildFrom(id, pos)) { continue; }
                    if (!_zones.TryGetValue(id, out VoxelZone z) || !z.Ready) { return false; }
                }
            }
            return true;
        }

        // ------------------------------------------------------------ dig notices ---

        private static readonly Action<WearNTear> _updateSupport =
            AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "UpdateSupport"));
        private readonly Dictionary<WearNTear, float> _heldSince = new Dictionary<WearNTear, float>();

        // Pieces held on dug ground (HoldWearPrefix) are let go once the ground under them is
        // whole again - their zone ready with no mesh or collider work left - or after 10 s, and
        // told once, by updating their support against the new colliders.
        private void ReleaseHeld()
        {
            if (_held.Count == 0) { if (_heldSince.Count > 0) { _heldSince.Clear(); } return; }
            float now = Time.unscaledTime;
            _release.Clear();
            foreach (WearNTear piece in _held)
            {
                if (piece == null) { _release.Add(piece); continue; }
                if (!_heldSince.TryGetValue(piece, out float since)) { _heldSince[piece] = since = now; }
                Vector2s id = ZoneSystem.GetZone(piece.transform.position);
                // Not in the pass that first sees it: the zone gets a frame to take the dig up.
                bool settled = now > since && _zones.TryGetValue(id, out VoxelZone z) && z.Ready && !z.HasMeshWork;
                if (settled || now - since > 10f) { _release.Add(piece); }
            }
            foreach (WearNTear piece in _release)
            {
                _held.Remove(piece);
                _heldSince.Remove(piece);
                if (piece != null) { _updateSupport(piece); }
            }
            _release.Clear();
        }

        // --------------------------------------------------------- margin syncs ---

        private readonly HashSet<VoxelZone> _synced = new HashSet<VoxelZone>();

        // A zone new under its id (created, or back from the warm cache) takes the edits of its
        // loaded neighbours that reach over the shared border and that it does not have yet,
        // so both sides of the border show the same digs.
        private void SyncNewZones()
        {
            foreach (VoxelZone zone in _zones.Values)
            {
                if (!_synced.Add(zone)) { continue; }
                long t0 = ScanT();
                _nb.Clear();
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if ((dx != 0 || dy != 0)
                            && _zones.TryGetValue(new Vector2s(zone.Zone.x + dx, zone.Zone.y + dy), out VoxelZone n))
                        {
                            _nb.Add(n);
                        }
                    }
                }
                HashSet<string> have = null;
                foreach (VoxelZone n in _nb)
                {
                    foreach (VoxelEdit e in n.Edits)
                    {
                        // The reach Record gives an edit.
                        if (EdgeDistance(zone.Zone, e.P) > EditReach(e)) { continue; }
                        // Edits are told apart by their saved line, which is exact.
                        if (have == null)
                        {
                            have = new HashSet<string>();
                            foreach (VoxelEdit own in zone.Edits) { have.Add(own.ToLine()); }
                        }
                        if (have.Add(e.ToLine())) { zone.QueueEdit(e); }
                    }
                }
                _nb.Clear();
                AttachAdd(0, t0);
            }
            // Zones gone from the dictionary (parked, dropped, replaced) are synced again when
            // they come back.
            if (_synced.Count > _zones.Count)
            {
                _synced.RemoveWhere(z => !_zones.TryGetValue(z.Zone, out VoxelZone now) || now != z);
            }
        }

        // ------------------------------------------------------------ status line ---

        private string _statusText;
        private VoxelZone _statusZone;
        private int _statusDigs = -1;
        private bool _statusWorldMode;

        // One small line while you stand in a ready voxel zone: the zone, its digs, world mode.
        private void OnGUI()
        {
            if (!_showStatus.Value || _zones.Count == 0) { return; }
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            Vector2s id = ZoneSystem.GetZone(player.transform.position);
            if (!_zones.TryGetValue(id, out VoxelZone zone) || !zone.Ready) { return; }
            // The text is made again only when something in it changed.
            if (zone != _statusZone || zone.Edits.Count != _statusDigs || _worldMode != _statusWorldMode)
            {
                _statusZone = zone;
                _statusDigs = zone.Edits.Count;
                _statusWorldMode = _worldMode;
                _statusText = $"Voxel zone {id.x},{id.y}: {_statusDigs} digs, world mode {(_worldMode ? "on" : "off")}";
            }
            GUI.Label(new Rect(10f, 10f, 480f, 22f), _statusText);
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
                float x = (_probeIndex % ProbeW + 0.5f) / ProbeW;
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
            Vector2s referenceZone = ZNet.instance != null ? ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())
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
                int chebyshevReference = Mathf.Max(Mathf.Abs(zone.Zone.x - referenceZone.x),
                                                   Mathf.Abs(zone.Zone.y - referenceZone.y));
                int chebyshevCam = Mathf.Max(Mathf.Abs(zone.Zone.x - camZone.x), Mathf.Abs(zone.Zone.y - camZone.y));
                int chebyshevPlayer = Mathf.Max(Mathf.Abs(zone.Zone.x - playerZone.x),
                                                Mathf.Abs(zone.Zone.y - playerZone.y));
                // Colliders only within 3 zones of the reference point, the
                // camera or the player.
                zone.NeedColliders = Mathf.Min(chebyshevReference, Mathf.Min(chebyshevCam, chebyshevPlayer)) <= 3;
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
