// The start: does for the plug-in what the loader, the engine and the game do, and plays a script of
// what a player does, one command a line (see Run below; '#' starts a comment). Usage: SCRIPT, or stdin.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using VoxelTerrain;
using Object = UnityEngine.Object;

const string World = "example";
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// A fresh config and data folder per run, unless VOXELTERRAIN_CONFIG names one.
bool temp = Environment.GetEnvironmentVariable("VOXELTERRAIN_CONFIG") == null;
if (temp) Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "voxelterrain-example-" + Environment.ProcessId);
string cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
Directory.CreateDirectory(Paths.ConfigPath);
// Developer mode, as a user sets it: the plug-in's info log and its developer keys.
if (!File.Exists(cfg)) File.WriteAllText(cfg, "[General]\nDeveloperMode = true\n");
Console.WriteLine("config: " + Paths.ConfigPath);

// The loader loads plug-ins before the world exists.
Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
string status = "";
// The engine's pace, 60 frames a second, so the plug-in's worker threads and a peer keep up as in the game.
var clock = System.Diagnostics.Stopwatch.StartNew();
StandInWorld.Create(World);

TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
{
    string[] a = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + string.Join(" ", a));
    // A player to play with: the game spawns one once its zone has loaded (a dedicated host has none).
    for (int i = 0; i < 600 && Player.m_localPlayer == null && a[0] != "dedicated" && !ZNet.instance.IsDedicated(); i++) Frame();
    string[] before = State();
    try
    {
        Run(a);
    }
    catch (Exception e)
    {
        Console.WriteLine("! " + e.GetType().Name + ": " + e.Message);
    }
    string[] after = State();
    Console.WriteLine("  = " + (after == null ? "no player" : string.Join(", ", after.Select((s, i) => before == null || before[i] == s ? s : before[i] + " -> " + s[(s.IndexOf(' ') + 1)..]))));
}
StandInWorld.Destroy();
Frames(2);
if (temp) Directory.Delete(Paths.ConfigPath, true);

void Run(string[] a)
{
    Player p = Player.m_localPlayer;
    switch (a[0])
    {
        case "at":   // at X Z: stand on the ground there
            p.TeleportTo(At(a, 1) + Vector3.up * 0.2f);
            Frames(1);
            break;
        case "probe":   // probe X Y Z: the ground under that point and the rock over it
            Vector3 probe = At(a, 1);
            bool down = Physics.Raycast(probe, Vector3.down, out RaycastHit d, 50f), up = Physics.Raycast(probe, Vector3.up, out RaycastHit u, 50f);
            Console.WriteLine($"  ground {(down ? d.point.y.ToString("0.00") : "none")}, rock over {(up ? u.point.y.ToString("0.00") : "none")}");
            break;
        case "frames":   // frames N
            Frames(int.Parse(a[1]));
            break;
        case "look":   // look X [Y] Z
            p.LookAt(At(a, 1));
            Frames(1);
            break;
        case "dig":   // dig X [Y] Z: look at it and swing the pickaxe
            Hold("PickaxeAntler");
            p.LookAt(At(a, 1));
            p.StartAttack();
            Frames(30);
            break;
        case "level":   // level / raise / smooth / paint X [Y] Z with the hoe, cultivate with the cultivator
        case "raise":
        case "smooth":
        case "paint":
        case "cultivate":
            Use(a[0] == "cultivate" ? "Cultivator" : "Hoe", a[0] == "level" ? "mud_road" : a[0] == "paint" ? "path" : a[0], At(a, 1));
            break;
        case "place":   // place PIECE X [Y] Z with the hammer (wood_wall, wood_floor)
            Use("Hammer", a[1], At(a, 2));
            break;
        case "key":   // key [Ctrl+|Shift+|Alt+]KEY
            string[] k = a[1].Split('+');
            KeyCode[] mods = k[..^1].Select(m => Enum.Parse<KeyCode>("Left" + (m == "Ctrl" ? "Control" : m), true)).ToArray();
            foreach (KeyCode m in mods) Input.SetKey(m, true);
            Input.Press(Enum.Parse<KeyCode>(k[^1], true));
            Frames(1);
            foreach (KeyCode m in mods) Input.SetKey(m, false);
            break;
        case "click":   // click [X Y]: the left button, at a screen point (pixels)
            if (a.Length > 2) Input.SetMouse(new Vector3(float.Parse(a[1]), float.Parse(a[2]), 0f));
            Input.ClickMouse(0);
            Frames(1);
            break;
        case "overload":   // overload SECONDS: walk where you look, carrying too much
            p.m_carried = p.GetMaxCarryWeight() + 100f;
            p.m_moveDir = new Vector3(p.m_lookDir.x, 0f, p.m_lookDir.z).normalized;
            Frames((int)(float.Parse(a[1]) * 60f));
            p.m_carried = 0f;
            p.m_moveDir = Vector3.zero;
            break;
        case "fall":   // fall METRES
            p.transform.position += Vector3.up * float.Parse(a[1]);
            p.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            Frames((int)((Mathf.Sqrt(2f * float.Parse(a[1]) / 9.81f) + 0.5f) * 60f));
            break;
        case "tarpit":   // tarpit X Z: a dip with tar in it
            StandInWorld.MakeTarPit(At(a, 1));
            Frames(60);
            break;
        case "restart":   // save, unload, load again
            Load(ZNet.instance.IsServer(), ZNet.instance.IsDedicated());
            break;
        case "host":   // host PORT / join PORT: play with another example process
        case "join":
        case "dedicated":   // dedicated PORT: a host with no player; `frames N` serves its clients
            ZNet.m_port = int.Parse(a[1]);
            Load(a[0] != "join", a[0] == "dedicated");
            break;
        default:
            Console.WriteLine("? unknown command");
            break;
    }
}

// X Z: on the ground; X Y Z: there.
Vector3 At(string[] a, int i)
{
    float x = float.Parse(a[i]), z = float.Parse(a[^1]);
    return new Vector3(x, a.Length - i > 2 ? float.Parse(a[i + 1]) : ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
}

void Hold(string item)
{
    ItemDrop.ItemData d = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData;
    if (Player.m_localPlayer.GetRightItem() != d) Player.m_localPlayer.EquipItem(d);
}

// A build tool: pick the piece, look at the spot, click.
void Use(string tool, string piece, Vector3 point)
{
    Hold(tool);
    if (!Player.m_localPlayer.SelectPiece(piece)) throw new ArgumentException("no piece " + piece);
    Player.m_localPlayer.LookAt(point);
    Frames(1);
    Console.WriteLine("  placed: " + Player.m_localPlayer.UseItem());
    Frames(30);
}

// Log out to the menu, where the plug-in unloads, and load the world again.
void Load(bool server, bool dedicated = false)
{
    StandInWorld.Destroy();
    Frames(10);
    StandInWorld.Create(World, server);
    ZNet.instance.m_dedicated = dedicated;
}

void Frames(int n)
{
    for (int i = 0; i < n; i++) Frame();
}

void Frame()
{
    EngineLoop.RunFrame(1f / 60f);
    Thread.Sleep(Math.Max(0, (int)(Time.frameCount * 1000L / 60 - clock.ElapsedMilliseconds)));
    foreach (Exception e in EngineLoop.Exceptions) Console.WriteLine("  " + e.StackTrace?.Split('\n')[0].Trim());
    EngineLoop.Exceptions.Clear();
    string s = string.Join(" | ", GUI.Drawn);
    if (s != status && s.Length > 0) Console.WriteLine("[status] " + s);
    status = s;
}

// The zone you stand in: its digs (the plug-in's edits) and its chunk meshes' vertices; the items lying
// about; your health and carry weight.
string[] State()
{
    Player p = Player.m_localPlayer;
    if (p == null) return null;
    Vector2s id = ZoneSystem.GetZone(p.transform.position);
    var zones = (IDictionary)typeof(Plugin).GetField("_zones", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(plugin);
    object z = zones.Contains(id) ? zones[id] : null;
    GameObject root = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == $"VoxelZone {id.x},{id.y}");
    int verts = root == null ? 0 : root.GetComponentsInChildren<MeshFilter>(false).Sum(f => f.sharedMesh != null ? f.sharedMesh.vertexCount : 0);
    bool ready = z != null && (bool)z.GetType().GetProperty("Ready").GetValue(z);
    ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
    return new[]
    {
        $"zone {id.x},{id.y}",
        "voxel " + (z == null ? "no" : ready ? "ready" : "building"),
        "digs " + (z == null ? 0 : ((ICollection)z.GetType().GetProperty("Edits").GetValue(z)).Count),
        "verts " + verts,
        "drops " + drops.Length + string.Concat(drops.Select(d => $" at {d.transform.position.y:0.0} m")),
        $"hp {p.m_health:0}",
        $"carry {p.GetMaxCarryWeight():0.0}",
    };
}
