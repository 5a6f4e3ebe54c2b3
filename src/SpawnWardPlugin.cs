/*
 * A BepInEx plugin that binds config, adds localisation tokens, registers the spawnward console
 * command and applies every Harmony patch in the assembly during Awake. TryBuildPiece clones the
 * first vanilla prefab it finds carrying PrivateArea. It strips that component and its marker,
 * sets a cheap cost, adds a mist trigger child and the ward behaviour, and registers the clone on
 * the Hammer table. Jotunn's vanilla-prefabs event and the ZNetScene and ObjectDB Awake patches
 * can all call it. The static _built flag limits a completed build to one per process.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SpawnWard
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class SpawnWardPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "SYVALIX.SpawnWard";
        public const string PluginName = "SpawnWard";
        public const string PluginVersion = "1.7.0";

        // постройка: клон ванильного оберега (PrivateArea);
        // радиус хранится в ZDO объекта под собственным ключом
        public const string PiecePrefabName = "SYVALIX_piece_SpawnWard";
        /// <summary>
        /// Every placed ward stores its radius int under this ZDO key; if the key changes, existing
        /// wards fall back to DefaultRadius.
        /// </summary>
        public const string RadiusZdoKey = "SYVALIX.SpawnWardRadius";
        public const string NameToken = "$piece_spawnward";

        // дочерняя сфера-триггер внутри префаба детали
        public const string MistZoneName = "SpawnWard_MistZone";

        /// <summary>
        /// Set in Awake; the Awake patches null-check it before calling TryBuildPiece.
        /// </summary>
        public static SpawnWardPlugin Instance { get; private set; }

        /// <summary>
        /// SpawnWardBehavior reads these live, for example MaxRadius on every clamp.
        /// </summary>
        internal static ConfigEntry<int> DefaultRadius;
        internal static ConfigEntry<int> MaxRadius;
        internal static ConfigEntry<float> RingSeconds;
        internal static ConfigEntry<bool> ClearFogInside;

        /// <summary>
        /// Static, so once a build succeeds, every later trigger returns immediately.
        /// </summary>
        private static bool _built;

        private void Awake()
        {
            Instance = this;

            DefaultRadius = Config.Bind("General", "DefaultRadius", 50,
                "Радиус блока спавнов у нового оберега, м / Default radius for a new ward, meters");
            MaxRadius = Config.Bind("General", "MaxRadius", 2000,
                "Максимальный радиус, м / Maximum radius, meters");
            RingSeconds = Config.Bind("General", "RingSeconds", 0f,
                "Сколько секунд показывать кольцо радиуса (0 = показывать всегда) / Seconds to show the radius ring (0 = always)");
            ClearFogInside = Config.Bind("General", "ClearFogInside", true,
                "Убирать серую дымку, пока игрок внутри радиуса (кроме Пепельных земель) / Remove grey haze while the player is inside the radius (Ashlands excluded)");

            LocalizationManager.Instance.AddToken(NameToken, "Оберег покоя", false);
            LocalizationManager.Instance.AddToken("$piece_spawnward_desc",
                "Ничего не спавнится в радиусе оберега, туман не скапливается. E / Shift+E — сменить радиус. Точное значение: консоль, spawnward <метры>", false);

            // Unsubscribed after a successful build.
            PrefabManager.OnVanillaPrefabsAvailable += TryBuildPiece;
            RegisterConsoleCommand();

            new Harmony(PluginGuid).PatchAll(typeof(SpawnWardPlugin).Assembly);
            Logger.LogInfo($"[SpawnWard] {PluginVersion} загружен");
        }

        /// <summary>Собирает деталь клоном ванильного оберега (PrivateArea).</summary>
        internal void TryBuildPiece()
        {
            try
            {
                // Stops a second clone when several triggers fire.
                if (_built) return;

                // 1) ищем ванильный оберег: сначала префабы ZNetScene
                GameObject baseGo = null;
                string source = null;
                if (ZNetScene.instance != null)
                {
                    // The first prefab with PrivateArea wins, so m_prefabs order decides the base.
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab != null && prefab.GetComponent<PrivateArea>() != null)
                        {
                            baseGo = prefab;
                            source = "ZNetScene";
                            break;
                        }
                    }
                }
                // 2) затем таблица деталей молота (Hammer) из ObjectDB
                if (baseGo == null && ObjectDB.instance != null)
                {
                    GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
                    // A missing Hammer or a missing PieceTable simply skips this source.
                    PieceTable table = hammer != null ? hammer.GetComponent<PieceTable>() : null;
                    if (table != null && table.m_pieces != null)
                    {
                        foreach (var tablePiece in table.m_pieces)
                        {
                            if (tablePiece != null && tablePiece.GetComponent<PrivateArea>() != null)
                            {
                                baseGo = tablePiece;
                                source = "HammerTable";
                                break;
                            }
                        }
                    }
                }
                // 3) фолбэк: Jotunn-кэш ванильных префабов
                if (baseGo == null)
                {
                    // Accepted only if this named prefab really carries PrivateArea.
                    GameObject cached = PrefabManager.Instance.GetPrefab("piece_guardstone");
                    if (cached != null && cached.GetComponent<PrivateArea>() != null)
                    {
                        baseGo = cached;
                        source = "JotunnCache";
                    }
                }
                if (baseGo == null)
                {
                    Logger.LogWarning($"[SpawnWard] Оберег (PrivateArea) не найден в источниках: ZNetScene={ZNetScene.instance != null}, ObjectDB={ObjectDB.instance != null} — повторю на следующем событии");
                    // _built stays false, so the next trigger retries.
                    return;
                }

                string baseName = baseGo.name;
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, baseGo);
                if (go == null)
                {
                    Logger.LogError($"[SpawnWard] Не удалось клонировать базу {baseName}");
                    return;
                }

                // PrivateArea у клона: снимаем его окружность-маркер и убираем сам компонент —
                // защиты у детали нет, только радиус спавнов и тумана
                CircleProjector circle = null;
                // The marker is read before the component is destroyed, because the reference
                // comes from it.
                PrivateArea area = go.GetComponent<PrivateArea>();
                if (area != null)
                {
                    circle = area.m_areaMarker;
                    // Removed immediately so the clone is already without PrivateArea when it is
                    // registered below.
                    Object.DestroyImmediate(area);
                }
                if (circle != null)
                {
                    Object.DestroyImmediate(circle.gameObject);
                    Logger.LogInfo("[SpawnWard] Убрана ванильная окружность зоны оберега");
                }

                Piece piece = go.GetComponent<Piece>();
                if (piece != null)
                {
                    // строится без крафт-станции
                    piece.m_craftingStation = null;
                }
                // Needs ObjectDB and Wood; without them the cloned costs stay in place.
                SetCheapCost(piece);

                // The zone must exist under MistZoneName because each ward finds it by that name
                // in Awake.
                AddMistZone(go);
                go.AddComponent<SpawnWardBehavior>();

                // The clone is registered into the Hammer's piece table.
                var custom = new CustomPiece(go, "Hammer", false);
                PieceManager.Instance.AddPiece(custom);
                // The name and description tokens are applied only when the custom piece exposes a
                // Piece.
                if (custom.Piece != null)
                {
                    custom.Piece.m_name = NameToken;
                    custom.Piece.m_description = "$piece_spawnward_desc";
                }
                Logger.LogInfo($"[SpawnWard] Деталь «Оберег покоя» создана на базе ванильного оберега '{baseName}' (источник: {source})");
                _built = true;
                // Unsubscribes so later vanilla-prefab events do no work.
                PrefabManager.OnVanillaPrefabsAvailable -= TryBuildPiece;
            }
            catch (System.Exception e)
            {
                // Failures are logged and _built stays false, so a later trigger tries again.
                Logger.LogError($"[SpawnWard] Ошибка создания детали: {e}");
            }
        }

        /// <summary>Оберег — домашняя постройка: дешевле.</summary>
        private void SetCheapCost(Piece piece)
        {
            try
            {
                ObjectDB odb = ObjectDB.instance;
                if (piece == null || odb == null) return;
                // A missing Wood prefab aborts the cost change; a missing GreyDwarfEye only drops
                // that requirement, leaving 10 wood.
                GameObject wood = odb.GetItemPrefab("Wood");
                GameObject grey = odb.GetItemPrefab("GreyDwarfEye");
                if (wood == null) return;
                var reqs = new System.Collections.Generic.List<Piece.Requirement>();
                reqs.Add(new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true });
                if (grey != null)
                    reqs.Add(new Piece.Requirement { m_resItem = grey.GetComponent<ItemDrop>(), m_amount = 5, m_recover = true });
                // Replaces the cloned requirements entirely rather than appending to them.
                piece.m_resources = reqs.ToArray();
                Logger.LogInfo("[SpawnWard] Цена установки: дерево 10 + глаза грейдворфа 5");
            }
            catch (System.Exception e)
            {
                Logger.LogWarning($"[SpawnWard] Не удалось задать цену установки: {e.Message}");
            }
        }

        /// <summary>Дочерняя сфера-триггер на слое character_trigger; её радиус подтягивает SpawnWardBehavior.</summary>
        private static void AddMistZone(GameObject root)
        {
            var child = new GameObject(MistZoneName)
            {
                layer = LayerMask.NameToLayer("character_trigger")
            };
            child.transform.SetParent(root.transform, false);
            child.transform.localPosition = Vector3.zero;
            var sphere = child.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            // Only a starting size; each ward's Update resizes the sphere to its own stored
            // radius.
            sphere.radius = DefaultRadius.Value;
            var ea = child.AddComponent<EffectArea>();
            ea.m_type = EffectArea.Type.Fire;
            ea.m_statusEffect = "";
            ea.m_playerOnly = false;
        }

        /// <summary>Точное значение радиуса: "spawnward &lt;метры&gt;" при взгляде на оберег.</summary>
        private void RegisterConsoleCommand()
        {
            new Terminal.ConsoleCommand("spawnward", "радиус оберега, на который смотришь: spawnward <метры>", args =>
            {
                // Requires an integer argument, for example "spawnward 150"; anything else prints
                // the usage text.
                if (args.Args.Length < 2 || !int.TryParse(args.Args[1], out int value))
                {
                    args.Context.AddString("использование: spawnward <метры>");
                    return;
                }
                GameCamera cam = GameCamera.instance;
                Player player = Player.m_localPlayer;
                if (cam == null || player == null) return;
                // Casts up to 50 m along the camera's view against the piece and vehicle layers
                // only.
                if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f,
                    LayerMask.GetMask("piece", "vehicle")))
                {
                    player.Message(MessageHud.MessageType.Center, "Смотрите на оберег покоя");
                    return;
                }
                // Searches up the hierarchy because the hit collider may belong to a child of the
                // ward.
                SpawnWardBehavior ward = hit.collider.GetComponentInParent<SpawnWardBehavior>();
                if (ward == null)
                {
                    player.Message(MessageHud.MessageType.Center, "Смотрите на оберег покоя");
                    return;
                }
                // The value is clamped, stored in the ZDO, shown as a centre message and pulses
                // the ring; any integer is accepted, not only presets.
                ward.SetRadius(value, true);
            });
        }
    }
}
