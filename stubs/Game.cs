// Stand-in for the game, not the game itself: its content (a workbench, the ward guard_stone, the
// Hammer and two items), the world that SpawnWard patches and looks at, and the boot that loads
// them in the game's own order. The game's own rules (spawn checks, mist, weather) are not rebuilt.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public static class Game
{
    /// <summary>The game's content under an inactive container, BepInEx loading the plug-ins, ObjectDB,
    /// Jotunn's event, then the world: ZNetScene, EnvMan, SpawnSystem, the local Player and GameCamera.</summary>
    public static void Boot(Assembly plugins)
    {
        var content = new GameObject("GameContent");
        content.SetActive(false);
        GameObject workbench = Make("piece_workbench", content, typeof(CraftingStation));
        GameObject ward = Make("guard_stone", content, typeof(Piece), typeof(ZNetView), typeof(SphereCollider), typeof(PrivateArea));
        ward.layer = LayerMask.NameToLayer("piece");
        ward.GetComponent<PrivateArea>().m_areaMarker = Make("AreaMarker", ward, typeof(CircleProjector)).GetComponent<CircleProjector>();
        GameObject hammer = Make("Hammer", content, typeof(ItemDrop), typeof(PieceTable));
        hammer.GetComponent<PieceTable>().m_pieces.Add(ward);
        GameObject wood = Make("Wood", content, typeof(ItemDrop));
        Piece piece = ward.GetComponent<Piece>();
        piece.m_name = "$piece_guardstone";
        piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 5, m_recover = true } };

        Chainloader.Load(plugins);
        Wake<ObjectDB>(db => db.m_items.AddRange(new[] { hammer, wood, Make("GreyDwarfEye", content, typeof(ItemDrop)) }));
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        Wake<ZNetScene>(scene => scene.m_prefabs.AddRange(new[] { workbench, ward }));
        Make("EnvMan", null, typeof(EnvMan));
        Make("SpawnSystem", null, typeof(SpawnSystem));
        Make("GameCamera", Make("Player", null, typeof(Player)), typeof(GameCamera));
    }

    private static GameObject Make(string name, GameObject parent, params System.Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent?.transform, false);
        foreach (System.Type type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>A world object whose fields are filled before it wakes.</summary>
    private static void Wake<T>(System.Action<T> fill) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        fill(go.AddComponent<T>());
        go.SetActive(true);
    }
}

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class CircleProjector : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    public CircleProjector m_areaMarker;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectArea : MonoBehaviour
{
    public enum Type
    {
        Fire
    }

    public Type m_type;
    public string m_statusEffect;
    public bool m_playerOnly;
}

// The methods that SpawnWard patches are kept from inlining, so that each call reaches the patch.
public class Piece : MonoBehaviour, Hoverable
{
    public string m_name;
    public string m_description = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }
}

public class ZDO
{
    private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

    public int GetInt(string name, int defaultValue = 0) { return _ints.TryGetValue(name, out int value) ? value : defaultValue; }
    public void Set(string name, int value) { _ints[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(item => item.name == name); }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>Words by token without its '$'; the game's own and those that Jotunn adds.</summary>
    internal readonly Dictionary<string, string> m_words = new Dictionary<string, string> { ["KEY_Use"] = "E", ["piece_guardstone"] = "Ward" };

    public string Localize(string text) { return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }
}

public class Terminal
{
    public static Terminal instance { get; } = new Terminal();
    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public void AddString(string text) { System.Console.WriteLine("console: " + text); }

    /// <summary>Runs the command named by the line's first word, with the line's words as Args.</summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (Commands.TryGetValue(args[0], out ConsoleCommand command))
            command.m_action(new ConsoleEventArgs { Args = args, Context = this });
        else
            AddString("unknown command: " + args[0]);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            Commands[command] = this;
        }
    }
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake() { m_localPlayer = this; }

    public void Message(MessageHud.MessageType type, string msg) { System.Console.WriteLine(type.ToString().ToLowerInvariant() + ": " + msg); }

    public GameObject PlacePiece(GameObject prefab, Vector3 point)
    {
        GameObject placed = Object.Instantiate(prefab);
        placed.transform.position = point;
        return placed;
    }

    /// <summary>Turns the camera toward the point and returns the hovered text as the HUD shows it, or null.</summary>
    public string LookAt(Vector3 point)
    {
        Transform camera = GameCamera.instance.transform;
        camera.forward = (point - camera.position).normalized;
        Hoverable hoverable = Hovered()?.GetComponentInParent<Hoverable>();
        return hoverable == null ? null : Localization.instance.Localize(hoverable.GetHoverText());
    }

    public void Use(bool hold, bool alt) { Hovered()?.GetComponentInParent<Interactable>()?.Interact(this, hold, alt); }

    private Collider Hovered()
    {
        Transform camera = GameCamera.instance.transform;
        return Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece", "vehicle")) ? hit.collider : null;
    }
}

/// <summary>A child of the player, so it stands where the player stands.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }
}

public class MistEmitter : MonoBehaviour
{
    /// <summary>The frames in which this emitter put out mist.</summary>
    public int m_emitted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { m_emitted++; }
}

public class EnvMan : MonoBehaviour
{
    private void Update() { UpdateEnvironment(); }

    /// <summary>The environment's fog density is 0.01.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvironment() { RenderSettings.fogDensity = 0.01f; }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        Meadows,
        AshLands
    }

    public static Biome FindBiome(Vector3 point) { return point.z < -4000f ? Biome.AshLands : Biome.Meadows; }
}

public class SpawnSystem : MonoBehaviour
{
    public static SpawnSystem instance;

    private void Awake() { instance = this; }

    /// <summary>A creature spawns at the point when IsSpawnPointGood says so.</summary>
    public bool TrySpawn(Vector3 point) { return IsSpawnPointGood(ref point); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(ref Vector3 spawnPoint) { return true; }
}
