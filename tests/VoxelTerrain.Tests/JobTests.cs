using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VoxelTerrain;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The plug-in's jobs as a player meets them: keys pressed, tools used, the world restarted.</summary>
public class JobTests
{
    static Dictionary<Vector2s, VoxelZone> Zones => (Dictionary<Vector2s, VoxelZone>)AccessTools.Field(typeof(Plugin), "_zones").GetValue(Host.Plugin);
    static VoxelZone ZoneOf(Vector3 p) => Zones.TryGetValue(ZoneSystem.GetZone(p), out VoxelZone z) ? z : null;
    static bool Settled(VoxelZone z) => z != null && z.Ready && !z.HasMeshWork;
    static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
    static Vector3 OnGround(float x, float z) => new Vector3(x, Ground(x, z), z);
    static string ZoneFile(string world, int x, int z) => Path.Combine(Paths.ConfigPath, "VoxelTerrain", world, $"zone_{x}_{z}.txt");
    static readonly AccessTools.FieldRef<Heightmap, List<float>> GameHeights = AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
    static readonly Hud _hud = Hud.Install();
    static string Said => _hud.Last;

    // The plug-in's setting (Bind hands back the entry it made), as a user changes it.
    static ConfigEntry<T> Setting<T>(string section, string key, T value)
    {
        Host.Ensure();
        return Host.Plugin.Config.Bind(section, key, value, "");
    }

    // A key pressed for one frame, with modifiers held.
    static void Key(KeyCode key, params KeyCode[] held)
    {
        _hud.Last = "";
        foreach (KeyCode k in held) Input.SetKey(k, true);
        Input.Press(key);
        Host.Frames(1);
        foreach (KeyCode k in held) Input.SetKey(k, false);
    }

    // Home where the player stands (again while the ground is being computed), until the zone is built.
    static VoxelZone Voxelize(Player p)
    {
        Vector3 at = p.transform.position;
        for (int i = 0; i < 20 && ZoneOf(at) == null; i++)
        {
            Key(KeyCode.Home);
            Host.Frames(10);
        }
        Assert.True(Host.Until(() => Settled(ZoneOf(at)), 10f));
        return ZoneOf(at);
    }

    static void Hold(Player p, string item) => p.EquipItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);

    // A pickaxe swing at a point, then frames until its zone has taken it up.
    static void Dig(Player p, Vector3 at)
    {
        Hold(p, "PickaxeAntler");
        p.LookAt(at);
        p.StartAttack();
        Assert.True(Host.Until(() => Settled(ZoneOf(at)), 10f));
    }

    // A build tool: pick the piece, look at the spot, click.
    static bool Use(Player p, string tool, string piece, Vector3 at)
    {
        Hold(p, tool);
        Assert.True(p.SelectPiece(piece));
        p.LookAt(at);
        Host.Frames(1);
        return p.UseItem();
    }

    static int Verts(VoxelZone z) => Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)
        .First(g => g.name == $"VoxelZone {z.Zone.x},{z.Zone.y}").GetComponentsInChildren<MeshFilter>(false)
        .Sum(f => f.sharedMesh != null ? f.sharedMesh.vertexCount : 0);

    [Fact]
    public void PickaxeDigsTheVoxelZoneAndSavesTheDig()
    {
        Player p = Host.World(10f, 10f);
        VoxelZone z = Voxelize(p);
        Assert.Empty(z.Edits);
        int verts = Verts(z);
        Vector3 at = OnGround(11.5f, 10f);
        Dig(p, at);
        VoxelEdit dig = Assert.Single(z.Edits);
        Assert.Equal('S', dig.Kind);
        Assert.NotEqual(verts, Verts(z));
        Assert.Equal(dig.ToLine(), File.ReadAllLines(ZoneFile(ZNet.instance.GetWorld().m_name, 0, 0)).Single());
        Assert.True(Ground(at.x, at.z) < at.y - 0.8f);
    }

    [Fact]
    public void DigAtAZoneEdgeCarriesIntoTheNeighbour()
    {
        Player p = Host.World(30f, 10f);
        Voxelize(p);
        Vector3 at = OnGround(31.5f, 10f), next = OnGround(32.3f, 10f);
        Dig(p, at);
        string world = ZNet.instance.GetWorld().m_name;
        Assert.Equal(File.ReadAllLines(ZoneFile(world, 0, 0)), File.ReadAllLines(ZoneFile(world, 1, 0)));
        // The neighbour turns voxel with the dig, and both sides of the border show it.
        Assert.True(Host.Until(() => Settled(ZoneOf(next)), 10f));
        Assert.Single(ZoneOf(next).Edits);
        Assert.True(Host.Until(() => Ground(next.x, next.z) < next.y - 0.3f, 5f));
    }

    [Fact]
    public void HoeRaiseInAVoxelZoneIsAVoxelEditNotTheGamesOwn()
    {
        Player p = Host.World(10f, 10f);
        VoxelZone z = Voxelize(p);
        Vector3 at = OnGround(10f, 12.5f);
        Heightmap hm = Heightmap.FindHeightmap(at);
        float[] game = GameHeights(hm).ToArray();
        Assert.True(Use(p, "Hoe", "raise", at));
        Assert.True(Host.Until(() => Settled(z), 10f));
        VoxelEdit raise = Assert.Single(z.Edits);
        Assert.Equal('R', raise.Kind);
        Assert.Equal(raise.ToLine(), File.ReadAllLines(ZoneFile(ZNet.instance.GetWorld().m_name, 0, 0)).Single());
        Assert.InRange(Ground(at.x, at.z) - at.y, 0.3f, 0.7f);
        // The cultivator only paints: no voxel edit.
        Assert.True(Use(p, "Cultivator", "cultivate", OnGround(12f, 10f)));
        Host.Frames(5);
        Assert.Single(z.Edits);
        Assert.Equal(game, GameHeights(hm));
    }

    [Fact]
    public void ToolStaminaComesFromTheConfig()
    {
        ConfigEntry<float> hoe = Setting("Gameplay", "HoeStamina", 1f);
        try
        {
            hoe.Value = 3f;
            Host.World(0f, 0f);
            ItemDrop.ItemData.SharedData Tool(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(3f, Tool("Hoe").m_useStamina);
            Assert.Equal(1f, Tool("Hammer").m_useStamina);
            Assert.Equal(1f, Tool("Cultivator").m_useStamina);
            Assert.Equal(5f, Tool("PickaxeAntler").m_useStamina);
            // -1 leaves the game's own.
            hoe.Value = -1f;
            Host.World(0f, 0f);
            Assert.Equal(5f, Tool("Hoe").m_useStamina);
        }
        finally { hoe.Value = 1f; }
    }

    [Fact]
    public void DugZoneLoadsAgainWithItsDigsAfterARestart()
    {
        Player p = Host.World(10f, 10f, "restart");
        // An old hoe dip of the game's, kept by the world across the restart.
        TerrainOp.Spawn(OnGround(16f, 6f), new TerrainOp.Settings { m_raise = true, m_raiseRadius = 4f, m_raiseDelta = -1.5f });
        Voxelize(p);
        Vector3 at = OnGround(11.5f, 10f);
        Dig(p, at);
        float pit = Ground(at.x, at.z);
        StandInWorld.Destroy();
        Host.Frames(10);
        Assert.Empty(Zones);
        StandInWorld.Create("restart", true, new Vector3(10f, 0f, 10f));
        // The player appears only once the voxel ground there is ready.
        Assert.True(Host.Until(() => Player.m_localPlayer != null, 10f));
        Assert.True(ZoneOf(at).Ready);
        Assert.True(Host.Until(() => Settled(ZoneOf(at)), 10f));
        Assert.Equal('S', Assert.Single(ZoneOf(at).Edits).Kind);
        Assert.Equal(pit, Ground(at.x, at.z), 2);
        Assert.True(Ground(16f, 6f) < WorldGenerator.instance.GetHeight(16f, 6f) - 1.4f);
    }

    [Fact]
    public void OwnGroundMatchesTheGamesGroundWithItsOldEdits()
    {
        Player p = Host.World(10f, 10f);
        // An old vanilla hoe dip, made before the zone is voxel.
        TerrainOp.Spawn(OnGround(16f, 6f), new TerrainOp.Settings { m_raise = true, m_raiseRadius = 4f, m_raiseDelta = -1.5f });
        Host.Frames(1);
        Vector3[] probes = { OnGround(16f, 6f), OnGround(17.5f, 6f), OnGround(-20f, 25f), OnGround(3f, -17f) };
        Assert.True(probes[0].y < WorldGenerator.instance.GetHeight(16f, 6f) - 1.4f);
        VoxelZone z = Voxelize(p);
        foreach (Vector3 g in probes)
        {
            Assert.Equal(g.y, z.TopAt(g), 1);
            Assert.Equal(g.y, Ground(g.x, g.z), 1);
        }
    }

    [Fact]
    public void WorldModeBuildsTheZonesAroundAndIsRememberedAfterARestart()
    {
        // Near a corner: the four around it, and farther zones before the game loads them (provisional).
        Vector2s[] four = { new(0, 0), new(1, 0), new(0, 1), new(1, 1) };
        Vector2s location = new(2, 0);
        Player p = Host.World(28f, 28f, "worldmode");
        Key(KeyCode.Home, KeyCode.LeftShift);
        Assert.StartsWith("Voxel terrain ON", Said);
        Assert.True(Host.Until(() => four.All(id => Settled(Zones.GetValueOrDefault(id))) && Zones.ContainsKey(location), 20f));
        Assert.False(ZoneSystem.instance.IsZoneLoaded(location));
        // Once the game loads it, the location's levelling changes its ground: rebuilt.
        VoxelZone provisional = Zones[location];
        p.TeleportTo(OnGround(60f, 28f));
        Assert.True(Host.Until(() => Zones.GetValueOrDefault(location) is VoxelZone z && z != provisional && Settled(z), 20f));
        p.TeleportTo(OnGround(28f, 28f));
        StandInWorld.Destroy();
        Host.Frames(10);
        StandInWorld.Create("worldmode", true, new Vector3(28f, 0f, 28f));
        Assert.True(Host.Until(() => four.All(id => Settled(Zones.GetValueOrDefault(id))), 20f));
        Assert.Equal("Voxel zone 0,0: 0 digs, world mode on", Assert.Single(GUI.Drawn));
        // Off again: the zones dug in stay voxel, the rest go back to the game's terrain.
        Dig(Player.m_localPlayer, OnGround(29f, 26.5f));
        VoxelZone dug = Zones[four[0]];
        Key(KeyCode.Home, KeyCode.LeftShift);
        Assert.StartsWith("Voxel terrain OFF", Said);
        Assert.Same(dug, Assert.Single(Zones.Values));
    }

    [Fact]
    public void RevertRemovesTheDigsAndTheFile()
    {
        Player p = Host.World(10f, 10f);
        Vector3 at = OnGround(11.5f, 10f);
        Voxelize(p);
        Dig(p, at);
        string file = ZoneFile(ZNet.instance.GetWorld().m_name, 0, 0);
        Assert.True(File.Exists(file));
        Key(KeyCode.Delete, KeyCode.LeftControl);
        Assert.Equal("Zone 0,0: digs removed, back to normal terrain.", Said);
        Assert.False(File.Exists(file));
        Host.Frames(60);
        Assert.Empty(Zones);
        Assert.Equal(at.y, Ground(at.x, at.z), 2);
    }

    [Fact]
    public void ClientBuildsTheHostsZoneAndTakesItsNewDigs()
    {
        int port = ZNet.m_port;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        ZNet.m_port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        try
        {
            // The host digs, a peer joins and asks for what a joining client asks for, the host digs again.
            Player p = Host.World(10f, 10f, "mp");
            Voxelize(p);
            Dig(p, OnGround(11.5f, 10f));
            using var peerSocket = new TcpClient();
            peerSocket.Connect(IPAddress.Loopback, ZNet.m_port);
            var peer = new Wire(peerSocket);
            peer.Hello(42L, "mp");
            Host.Frames(2);
            peer.Call(42L, "VoxelTerrain_IndexRequest", 1);
            peer.Call(42L, "VoxelTerrain_ZoneRequest", 1, 0, 0);
            peer.Call(42L, "VoxelTerrain_TerrainRequest", 1, 0, 0);
            string[] join = { "VoxelTerrain_Index", "VoxelTerrain_ZoneData", "VoxelTerrain_TerrainData" };
            Assert.True(Host.Until(() => join.All(m => peer.Last(m) != null), 5f));
            Vector3 at = OnGround(10f, 11.5f);
            Dig(p, at);
            Assert.True(Host.Until(() => peer.Last("VoxelTerrain_Apply") != null, 5f));
            string[] dug = ZoneOf(at).Edits.Select(e => e.ToLine()).ToArray();
            byte[] request = null;
            Assert.Equal(2, dug.Length);

            // The client: what its host sent builds the zone with the first dig, then the second reaches it.
            StandInWorld.Destroy();
            Host.Frames(10);
            var listener = new TcpListener(IPAddress.Loopback, ZNet.m_port);
            listener.Start();
            try
            {
                StandInWorld.Create("mp", false, new Vector3(10f, 0f, 10f));
                Host.Frames(2);
                Assert.True(listener.Pending());
                using TcpClient clientSocket = listener.AcceptTcpClient();
                var host = new Wire(clientSocket);
                host.Hello(7L, "mp");
                foreach (string m in join) host.Relay(peer.Last(m));
                Assert.True(Host.Until(() => Settled(ZoneOf(at)) && Player.m_localPlayer != null, 10f));
                VoxelZone z = ZoneOf(at);
                Assert.Equal(dug[0], z.Edits.Single().ToLine());
                host.Relay(peer.Last("VoxelTerrain_Apply"));
                Assert.True(Host.Until(() => z.Edits.Count == 2 && Settled(z), 5f));
                Assert.Equal(dug, z.Edits.Select(e => e.ToLine()));
                Assert.True(Ground(at.x, at.z) < at.y - 0.8f);
                // The client's own dig goes to its host, which applies it for all; zones are the host's to change.
                Dig(Player.m_localPlayer, OnGround(8.5f, 10f));
                Assert.True(Host.Until(() => (request = host.Last("VoxelTerrain_DigRequest")) != null, 5f));
                Key(KeyCode.Delete, KeyCode.LeftControl);
                Assert.Equal("Only the host can revert zones.", Said);
                Assert.Equal(2, z.Edits.Count);
            }
            finally { listener.Stop(); }

            // The host again: the client's request is dug and saved there.
            StandInWorld.Destroy();
            Host.Frames(10);
            StandInWorld.Create("mp", true, new Vector3(10f, 0f, 10f));
            Assert.True(Host.Until(() => Settled(ZoneOf(at)), 10f));
            using var again = new TcpClient();
            again.Connect(IPAddress.Loopback, ZNet.m_port);
            var client = new Wire(again);
            client.Hello(42L, "mp");
            client.Relay(request);
            Assert.True(Host.Until(() => ZoneOf(at).Edits.Count == 3, 5f));
            Assert.Equal(3, File.ReadAllLines(ZoneFile("mp", 0, 0)).Length);
        }
        finally { ZNet.m_port = port; }
    }

    [Fact]
    public void BelowTheWaterLevelAVoxelZoneIsDry()
    {
        Player p = Host.World(10f, 10f);
        VoxelZone z = Voxelize(p);
        var under = new Vector3(10f, 29f, 10f);
        var outside = new Vector3(-40f, 29f, 10f);
        Assert.Null(ZoneOf(outside));
        Assert.Equal(30f, Floating.GetLiquidLevel(outside, 1f, LiquidType.Water));
        Assert.Equal(-10000f, Floating.GetLiquidLevel(under, 1f, LiquidType.Water));
        // A stone down there is handed no water either.
        Floating stone = ItemDrop.Drop(ObjectDB.instance.GetItemPrefab("Stone"), under, 1).GetComponent<Floating>();
        stone.SetLiquidLevel(30f, LiquidType.Water, null);
        Assert.Equal(-10000f, AccessTools.FieldRefAccess<Floating, float>("m_waterLevel")(stone));
        // The sea's surface over ground that stands above it all shows only in digs: hidden.
        Assert.All(WaterVolume.Instances, w => Assert.Equal(ZoneSystem.GetZone(w.transform.position) != z.Zone, w.m_waterSurface.enabled));
    }

    [Fact]
    public void TarPitIsTakenOverAndItsTarFillsADigInIt()
    {
        Player p = Host.World(10f, 10f);
        StandInWorld.MakeTarPit(OnGround(12f, 10f));
        Voxelize(p);
        Host.Frames(30);
        Assert.Contains("taken over from the game's 1", TarFix.Status());
        Vector3 at = OnGround(11.5f, 10f);
        float Depth()
        {
            float g = Ground(at.x, at.z);
            return Floating.GetLiquidLevel(new Vector3(at.x, g + 0.05f, at.z), 1f, LiquidType.Tar) - g;
        }
        float before = Depth();
        Assert.InRange(before, 0.1f, 2f);
        Dig(p, at);
        Host.Frames(30);
        Assert.True(Depth() > before + 0.5f);
        // Saved on the pit's ZDO, which the world keeps: its levels are read back after a restart.
        float dug = Depth();
        string world = ZNet.instance.GetWorld().m_name;
        StandInWorld.Destroy();
        Host.Frames(10);
        StandInWorld.Create(world, true, new Vector3(10f, 0f, 10f));
        Assert.True(Host.Until(() => TarFix.Status().Contains("loaded from their own save 1") && Settled(ZoneOf(at)), 10f));
        Host.Frames(30);
        Assert.InRange(Depth(), dug - 0.2f, dug + 0.2f);
        // The game flows its pits on a worker thread while the main thread reads their columns again:
        // a second dig is read while the tar flows into it, and no tar is lost or made.
        var levels = (System.Collections.IDictionary)AccessTools.Field(typeof(TarFix), "_levels").GetValue(null);
        LiquidVolume pit = levels.Keys.Cast<LiquidVolume>().Single();
        float Total() => Traverse.Create(levels[pit]).Field<float[]>("D").Value.Sum();
        float total = Total();
        var flow = AccessTools.MethodDelegate<Action<LiquidVolume>>(AccessTools.Method(typeof(LiquidVolume), "UpdateLiquid"));
        bool done = false;
        var worker = new Thread(() => { while (!Volatile.Read(ref done)) flow(pit); });
        worker.Start();
        Dig(Player.m_localPlayer, OnGround(12.5f, 10f));
        Host.Frames(30);
        Volatile.Write(ref done, true);
        worker.Join();
        Assert.InRange(Total(), total - 0.01f, total + 0.01f);
    }

    [Fact]
    public void ItemBuriedInVoxelRockIsPutBackOnTop()
    {
        Player p = Host.World(10f, 10f);
        Voxelize(p);
        Vector3 at = OnGround(14f, 10f);
        ItemDrop stone = ItemDrop.Drop(ObjectDB.instance.GetItemPrefab("Stone"), at + Vector3.down * 3f, 1);
        Host.Frames(90);
        Assert.InRange(stone.transform.position.y, at.y - 0.3f, at.y + 0.6f);
    }

    [Fact]
    public void GroundQueriesAnswerTheDugVoxelGround()
    {
        Player p = Host.World(10f, 10f);
        VoxelZone z = Voxelize(p);
        Vector3 at = OnGround(11.5f, 10f);
        Dig(p, at);
        float floor = z.TopAt(at);
        Assert.True(floor < at.y - 0.8f);
        Assert.Equal(floor, Ground(at.x, at.z), 0.2f);
        Assert.True(ZoneSystem.instance.GetGroundHeight(at, out float h));
        Assert.Equal(floor, h, 0.2f);
        Vector3 q = at;
        ZoneSystem.instance.GetGroundData(ref q, out Vector3 normal, out Heightmap.Biome biome, out Heightmap hmap);
        Assert.Equal(floor, q.y, 0.2f);
        Assert.Same(z.Heightmap, hmap);
        Assert.True(normal.y > 0.9f);
        Assert.Equal(WorldGenerator.instance.GetBiome(at.x, at.z), biome);
        // What grass asks: the voxel floor, with the zone's heightmap.
        var info = new object[] { at, null, null, null, null };
        Assert.True((bool)AccessTools.Method(typeof(ClutterSystem), "GetGroundInfo").Invoke(ClutterSystem.instance, info));
        Assert.Equal(floor, ((Vector3)info[1]).y, 0.2f);
        Assert.Same(z.Heightmap, info[3]);
    }

    [Fact]
    public void PieceOnDugGroundIsToldOnceTheNewGroundIsIn()
    {
        Player p = Host.World(10f, 10f);
        VoxelZone z = Voxelize(p);
        Assert.True(Use(p, "Hammer", "wood_wall", OnGround(10f, 12f)));
        Host.Frames(2);
        WearNTear wall = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Single();
        long told = GroundContacts.Told;
        // Dug from under it: noticed at the swing, it stands (held) while the ground is rebuilt, then is
        // told against the new ground and falls.
        Hold(p, "PickaxeAntler");
        p.LookAt(OnGround(10f, 11.7f));
        p.StartAttack();
        Assert.Equal(told + 1, GroundContacts.Told);
        Assert.True(Host.Until(() => Settled(z), 10f));
        Assert.True(wall != null);
        Host.Frames(60);
        Assert.True(wall == null);
    }

    [Fact]
    public void StonesLyingTogetherMergeIntoOnePile()
    {
        Host.World(10f, 10f);
        GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
        ItemDrop a = ItemDrop.Drop(stone, OnGround(13f, 10f), 2), b = ItemDrop.Drop(stone, OnGround(13.8f, 10.5f), 3);
        ItemDrop far = ItemDrop.Drop(stone, OnGround(18f, 10f), 1);
        Host.Frames(150);
        Assert.True(b == null);
        Assert.Equal(5, a.m_itemData.m_stack);
        Assert.Equal(1, far.m_itemData.m_stack);
    }

    [Fact]
    public void DistantTerrainIsCutUnderAReadyZone()
    {
        Player p = Host.World(10f, 10f);
        Mesh lod = Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Single(h => h.IsDistantLod).GetComponent<MeshFilter>().sharedMesh;
        int whole = lod.triangles.Length;
        Voxelize(p);
        Host.Frames(1);
        Assert.True(lod.triangles.Length < whole);
        Key(KeyCode.Delete, KeyCode.LeftControl);
        Host.Frames(1);
        Assert.Equal(whole, lod.triangles.Length);
    }

    [Fact]
    public void StatusLineShowsTheZoneWhileInIt()
    {
        Player p = Host.World(10f, 10f);
        Host.Frames(2);
        Assert.Empty(GUI.Drawn);
        Voxelize(p);
        Host.Frames(1);
        Assert.Equal("Voxel zone 0,0: 0 digs, world mode off", Assert.Single(GUI.Drawn));
    }

    [Fact]
    public void DeveloperKeyWorksOnlyInDeveloperMode()
    {
        Host.World(10f, 10f);
        ConfigEntry<bool> dev = Setting("General", "DeveloperMode", false);
        Key(KeyCode.F3, KeyCode.LeftAlt);
        Assert.DoesNotContain("Parts view", Said);
        try
        {
            dev.Value = true;
            Key(KeyCode.F3, KeyCode.LeftAlt);
            Assert.StartsWith("Parts view: green = surface", Said);
            Key(KeyCode.F3, KeyCode.LeftAlt);
            Assert.Equal("Parts view off", Said);
        }
        finally { dev.Value = false; }
    }

    static float Down(float x, float y, float z) => Physics.Raycast(new Vector3(x, y, z), Vector3.down, out RaycastHit h, 30f) ? h.point.y : float.NaN;
    static float Up(float x, float y, float z) => Physics.Raycast(new Vector3(x, y, z), Vector3.up, out RaycastHit h, 30f) ? h.point.y : float.NaN;

    // A pit under the player at (10, 10), four swings deep, and a tunnel off its bottom towards +x.
    static Player PitAndTunnel()
    {
        Player p = Host.World(10f, 10f);
        Voxelize(p);
        foreach (Vector3 at in new[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, new Vector3(11.2f, 58.9f, 10f), new Vector3(12.3f, 58.9f, 10f) })
        {
            Dig(p, at == Vector3.zero ? OnGround(10f, 10f) : at);
            Host.Frames(40);   // the swing ends, the player drops onto the new floor
        }
        return p;
    }

    [Fact]
    public void StrokesAndDigsLeaveTheGroundTheyAimAt()
    {
        // The bedrock 1 m under the zone's lowest ground, far below the tunnel.
        ConfigEntry<float> depth = Setting("Voxels", "DepthBelowSurface", 100f);
        depth.Value = 1f;
        try
        {
            Player p = PitAndTunnel();
            VoxelZone zone = ZoneOf(p.transform.position);
            float floor = Down(12f, 59f, 10f), ceiling = Up(12f, 59f, 10f);
            Assert.InRange(ceiling - floor, 1.5f, 2.5f);
            float wide() => (Physics.Raycast(new Vector3(12f, 59f, 10f), Vector3.forward, out RaycastHit a, 5f) ? a.point.z : float.NaN)
                - (Physics.Raycast(new Vector3(12f, 59f, 10f), -Vector3.forward, out RaycastHit b, 5f) ? b.point.z : float.NaN);
            float width = wide();
            // A smooth on the tunnel floor moves that floor only, not the walls, the ceiling or the ground over it.
            Assert.True(Use(p, "Hoe", "smooth", new Vector3(12f, floor, 10f)));
            Assert.True(Host.Until(() => Settled(zone), 10f));
            Assert.InRange(Up(12f, 59f, 10f), ceiling - 0.05f, ceiling + 0.05f);
            Assert.InRange(Down(12f, 80f, 10f), 61.9f, 62.1f);
            Assert.InRange(wide(), width - 0.05f, width + 0.05f);
            // A smooth at the ceiling flattens it and leaves the floor across the tunnel.
            floor = Down(12.3f, 59f, 10f);
            Assert.True(Use(p, "Hoe", "smooth", new Vector3(12.3f, Up(12.3f, 59f, 10f), 10f)));
            Assert.True(Host.Until(() => Settled(zone), 10f));
            Assert.InRange(Down(12.3f, 59f, 10f), floor - 0.05f, floor + 0.05f);
            // On the ground 2 m over the tunnel, a smooth leaves the tunnel open. The pit floor 1 m off
            // goes its share of the way up in its own column: (1 - 1 / r) ^ power, r 2 and power 3.
            floor = Down(12f, 59f, 10f);
            float pit = zone.TopAt(new Vector3(11f, 0f, 10f)), aim = Ground(12f, 10f);
            p.TeleportTo(OnGround(14f, 10f));
            Host.Frames(60);
            Assert.True(Use(p, "Hoe", "smooth", OnGround(12f, 10f)));
            Assert.True(Host.Until(() => Settled(zone), 10f));
            Assert.InRange(Down(12f, 59f, 10f), floor - 0.05f, floor + 0.05f);
            Assert.InRange(zone.TopAt(new Vector3(11f, 0f, 10f)) - pit, 0.125f * (aim - pit) - 0.1f, 0.125f * (aim - pit) + 0.1f);
            // A level lands flat on its height: one lifted by its offset, one square.
            foreach (TerrainOp.Settings s in new[] { new TerrainOp.Settings { m_level = true, m_levelOffset = 1f }, new TerrainOp.Settings { m_level = true, m_square = true, m_levelOffset = 0.6f } })
            {
                Vector3 at = OnGround(20f, 20f);
                TerrainOp.Spawn(at, s);
                Assert.True(Host.Until(() => Settled(zone), 10f));
                Assert.InRange(Ground(20f, 20f), at.y + s.m_levelOffset - 0.04f, at.y + s.m_levelOffset + 0.04f);
                Assert.InRange(Ground(21.2f, 20f), at.y + s.m_levelOffset - 0.04f, at.y + s.m_levelOffset + 0.04f);
            }
            // A swing at the bedrock that takes nothing away drops no stone.
            float stone() => (float)AccessTools.Field(typeof(Plugin), "_stoneCarry").GetValue(Host.Plugin)
                + Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Sum(d => d.m_itemData.m_stack);
            Vector3 low = Enumerable.Range(0, 1024).Select(i => OnGround(i % 32 * 2f - 31f, i / 32 * 2f - 31f)).OrderBy(v => v.y).First();
            p.TeleportTo(low);
            Host.Frames(30);
            for (int i = 0; ; i++)
            {
                Assert.True(i < 6);
                float was = Ground(low.x, low.z), had = stone();
                Dig(p, OnGround(low.x, low.z));
                Host.Frames(40);
                if (Ground(low.x, low.z) < was - 0.01f) continue;
                Assert.Equal(had, stone());
                break;
            }
            // The player just over the zone border keeps standing room under a raise from this side.
            p.TeleportTo(OnGround(32.4f, 10f));
            Voxelize(p);
            float under = Ground(32.4f, 10f);
            for (int i = 0; i < 2; i++)
            {
                Assert.True(Use(p, "Hoe", "raise", OnGround(31.7f, 10f)));
                Assert.True(Host.Until(() => Settled(ZoneOf(p.transform.position)) && Settled(zone), 10f));
                Host.Frames(30);
            }
            Assert.InRange(Ground(32.4f, 10f) - under, 0f, 0.4f);
        }
        finally { depth.Value = 100f; }
    }

    [Fact]
    public void HoeIsPlacedOnVoxelGroundAndMarksTheWallASmoothFlattens()
    {
        Player p = PitAndTunnel();
        Assert.True(Use(p, "Hoe", "raise", new Vector3(12f, Down(12f, 59f, 10f), 10f)));
        GameObject marker() => Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == "VoxelTerrain wall marker" && g.activeSelf);
        Assert.True(p.SelectPiece("smooth"));
        p.LookAt(new Vector3(10f, 59f, 8f));
        Host.Frames(2);
        Assert.NotNull(marker());
        p.LookAt(OnGround(10.5f, 10f));
        Host.Frames(2);
        Assert.Null(marker());
    }

    /// <summary>The game's message display writes "[hud] text" to the console: the last is what the
    /// player was told.</summary>
    sealed class Hud : TextWriter
    {
        readonly TextWriter _out;
        public volatile string Last = "";

        Hud(TextWriter console) => _out = console;

        public static Hud Install()
        {
            var hud = new Hud(Console.Out);
            Console.SetOut(TextWriter.Synchronized(hud));
            return hud;
        }

        public override Encoding Encoding => _out.Encoding;
        public override void Write(char value) => _out.Write(value);

        public override void WriteLine(string value)
        {
            if (value != null && value.StartsWith("[hud] ")) Last = value.Substring(6);
            _out.WriteLine(value);
        }
    }

    /// <summary>A machine at the other end of the stand-in's loopback link: length-prefixed frames of
    /// (sender, target, method, data).</summary>
    sealed class Wire
    {
        readonly NetworkStream _stream;
        readonly List<(string Method, byte[] Frame)> _got = new List<(string, byte[])>();

        public Wire(TcpClient socket)
        {
            _stream = socket.GetStream();
            new Thread(() =>
            {
                try
                {
                    var r = new BinaryReader(_stream);
                    while (true)
                    {
                        byte[] f = r.ReadBytes(r.ReadInt32());
                        var p = new ZPackage(f);
                        p.ReadLong();
                        p.ReadLong();
                        string method = p.ReadString();
                        lock (_got) _got.Add((method, f));
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public byte[] Last(string method) { lock (_got) return _got.LastOrDefault(g => g.Method == method).Frame; }

        void Send(long sender, long target, string method, byte[] data)
        {
            var p = new ZPackage();
            p.Write(sender);
            p.Write(target);
            p.Write(method);
            p.Write(data);
            Send(p.GetArray());
        }

        void Send(byte[] frame)
        {
            _stream.Write(BitConverter.GetBytes(frame.Length));
            _stream.Write(frame);
        }

        public void Hello(long uid, string world)
        {
            var p = new ZPackage();
            p.Write(world);
            Send(uid, 0L, "\u0001hello", p.GetArray());
        }

        // A routed call to this process with one package of ints.
        public void Call(long sender, string method, params int[] ints)
        {
            var a = new ZPackage();
            foreach (int i in ints) a.Write(i);
            var d = new ZPackage();
            d.Write(a);
            Send(sender, ZNet.GetUID(), method, d.GetArray());
        }

        // A frame seen here, passed on to everybody at the other end.
        public void Relay(byte[] frame)
        {
            byte[] f = (byte[])frame.Clone();
            BitConverter.GetBytes(ZRoutedRpc.Everybody).CopyTo(f, 8);
            Send(f);
        }
    }
}
