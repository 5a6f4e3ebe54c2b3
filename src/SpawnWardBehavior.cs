/*
 * Each ward keeps its radius in its ZDO and registers itself in a shared static list, which the
 * spawn, mist and fog checks scan using horizontal distance only. Update redraws the ring every
 * frame. It rereads the ZDO radius twice a second, clamps it, and resizes the child mist trigger
 * sphere to match. Interacting steps through preset radii and writes the new value straight into
 * the ZDO. A world-space LineRenderer ring shows the radius for a timed window that building,
 * hovering and radius changes re-arm.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpawnWard
{
    /// <summary>Оберег детали: радиус хранится в ZDO оберега, E / Shift+E переключают пресеты радиуса,
    /// кольцо показывает выбранный радиус.</summary>
    public class SpawnWardBehavior : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Registry behind the static queries: Awake adds a ward only when it has a valid ZNetView,
        /// and OnDestroy removes it.
        /// </summary>
        private static readonly List<SpawnWardBehavior> Active = new List<SpawnWardBehavior>();
        /// <summary>
        /// Ascending radii in metres; CycleRadius depends on this order to find the next larger or
        /// smaller preset.
        /// </summary>
        private static readonly int[] Presets = { 10, 25, 50, 100, 200, 300, 500, 1000 };

        /// <summary>
        /// While the radius is -1, BlocksPoint and IsPlayerInsideAny skip this ward, SuppressEmitter
        /// counts it as 29 m, and GetRadius reports DefaultRadius instead.
        /// </summary>
        private float _radius = -1f;            // -1 = ZDO еще не читался
        private ZNetView _znv;
        /// <summary>
        /// Time.time of the next ZDO read, so the read runs at most every 0.5 s.
        /// </summary>
        private float _nextSync;
        private LineRenderer _ring;
        /// <summary>
        /// Time.time until which the ring stays visible.
        /// </summary>
        private float _ringUntil;
        /// <summary>
        /// Cache of the last drawn radius and centre; the initial -1 forces the first draw.
        /// </summary>
        private float _lastRingRadius = -1f;
        private Vector3 _lastRingCenter;
        private SphereCollider _mistZone;

        private void Awake()
        {
            _znv = GetComponent<ZNetView>();
            // The ZNetView may sit on a parent object rather than on this one.
            if (_znv == null) _znv = GetComponentInParent<ZNetView>();
            // A ward without a valid view never enters Active, so it neither blocks spawns nor
            // clears fog.
            if (_znv != null && _znv.IsValid()) Active.Add(this);
            Transform zoneTr = transform.Find(SpawnWardPlugin.MistZoneName);
            if (zoneTr != null) _mistZone = zoneTr.GetComponent<SphereCollider>();
            EnsureRing();
            // A fixed 15 s that ignores RingSeconds; any later PulseRing call overwrites it.
            _ringUntil = Time.time + 15f;   // кольцо показывается при постройке
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            // The material was created at runtime in EnsureRing, so it is destroyed explicitly
            // along with the ring object.
            if (_ring != null) { Destroy(_ring.material); Destroy(_ring.gameObject); }
        }

        private void Update()
        {
            // The ring is handled every frame; everything below is throttled to the sync interval.
            UpdateRing();
            if (Time.time < _nextSync) return;
            _nextSync = Time.time + 0.5f;
            if (_znv == null || !_znv.IsValid() || _znv.GetZDO() == null) return;
            // A missing key yields DefaultRadius. Stored 0 becomes DefaultRadius (50) and 5000
            // becomes MaxRadius (2000) through ClampRadius.
            int stored = _znv.GetZDO().GetInt(SpawnWardPlugin.RadiusZdoKey, SpawnWardPlugin.DefaultRadius.Value);
            _radius = ClampRadius(stored);
            // Only a change above 0.01 is assigned, so the collider is not rewritten on every
            // sync.
            if (_mistZone != null && Mathf.Abs(_mistZone.radius - _radius) > 0.01f)
                _mistZone.radius = _radius;
        }

        /// <summary>Стоит ли точка (игрок) внутри радиуса какого-нибудь оберега (горизонтальная дистанция).</summary>
        public static bool IsPlayerInsideAny(Vector3 playerPos)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                SpawnWardBehavior w = Active[i];
                float r = w._radius;
                if (r <= 0f) continue;
                float dx = playerPos.x - w.transform.position.x;
                float dz = playerPos.z - w.transform.position.z;
                // Squared distances avoid a square root. Example: a ward at (0,0,0) with radius 50
                // and a player at (30,100,40) gives 900+1600 = 2500 ≤ 2500, so the player is
                // inside despite being 100 m up.
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        /// <summary>Глушить ли эмиттер тумана: он внутри радиуса оберега с запасом 30 м.</summary>
        public static bool SuppressEmitter(Vector3 emitterPos)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                SpawnWardBehavior w = Active[i];
                // A 30 m margin: a 50 m ward silences emitters within 80 m.
                float protectR = w._radius + 30f;
                if (protectR <= 0f) continue;
                float dx = emitterPos.x - w.transform.position.x;
                float dz = emitterPos.z - w.transform.position.z;
                if (dx * dx + dz * dz <= protectR * protectR) return true;
            }
            return false;
        }

        /// <summary>Есть ли радиус хоть одного активного оберега над этой точкой (горизонтальная дистанция).</summary>
        public static bool BlocksPoint(Vector3 point)
        {
            for (int i = 0; i < Active.Count; i++)
            {
                SpawnWardBehavior w = Active[i];
                float r = w._radius;
                if (r <= 0f) continue;
                float dx = point.x - w.transform.position.x;
                float dz = point.z - w.transform.position.z;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            // Returning false for a held key stops the radius from cycling repeatedly while the
            // key is held.
            if (hold) return false;     // удержание не переключает
            // Alt (Shift+E) steps down, plain use steps up.
            CycleRadius(alt ? -1 : 1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            // Each hover call re-arms the ring timer, so the ring stays visible while the ward is
            // looked at.
            PulseRing();
            return Localization.instance.Localize(SpawnWardPlugin.NameToken) + " (" + Mathf.RoundToInt(GetRadius()) + " м)\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] радиус больше   [<color=yellow><b>Shift+$KEY_Use</b></color>] радиус меньше";
        }

        public string GetHoverName() { return Localization.instance.Localize(SpawnWardPlugin.NameToken); }

        public float GetRadius() { return _radius < 0f ? SpawnWardPlugin.DefaultRadius.Value : _radius; }

        public void SetRadius(int radius, bool feedback)
        {
            // The radius is set locally first so the change shows before the next ZDO sync.
            _radius = ClampRadius(radius);
            if (_znv != null && _znv.IsValid() && _znv.GetZDO() != null)
                _znv.GetZDO().Set(SpawnWardPlugin.RadiusZdoKey, Mathf.RoundToInt(_radius));
            if (feedback)
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                    p.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize(SpawnWardPlugin.NameToken) + ": " + Mathf.RoundToInt(_radius) + " м");
            }
            PulseRing();
        }

        /// <summary>
        /// Example with defaults: -5 becomes 50 and 2500 becomes 2000. If DefaultRadius exceeds
        /// MaxRadius, a low input still ends at MaxRadius.
        /// </summary>
        private int ClampRadius(int r)
        {
            int max = SpawnWardPlugin.MaxRadius.Value;
            if (r < 1) r = SpawnWardPlugin.DefaultRadius.Value;
            if (r > max) r = max;
            return r;
        }

        private void CycleRadius(int dir)
        {
            // Works from the rounded current radius. Up from 50 gives 100, up from 1000 or from a
            // console value of 1500 wraps to 10, and down from 10 wraps to 1000. A preset above
            // MaxRadius is then clamped by SetRadius.
            int cur = Mathf.RoundToInt(GetRadius());
            if (dir > 0)
            {
                for (int i = 0; i < Presets.Length; i++)
                    if (Presets[i] > cur) { SetRadius(Presets[i], true); return; }
                SetRadius(Presets[0], true);
            }
            else
            {
                for (int i = Presets.Length - 1; i >= 0; i--)
                    if (Presets[i] < cur) { SetRadius(Presets[i], true); return; }
                SetRadius(Presets[Presets.Length - 1], true);
            }
        }

        /// <summary>Показать кольцо радиуса внутренним таймером (RingSeconds).</summary>
        public void PulseRing()
        {
            float secs = SpawnWardPlugin.RingSeconds.Value;
            // Zero or negative keeps the ring shown indefinitely.
            _ringUntil = secs <= 0f ? float.MaxValue : Time.time + secs;
            EnsureRing();
        }

        private void EnsureRing()
        {
            // The ring is created lazily, once per ward.
            if (_ring != null) return;
            var go = new GameObject("SpawnWardRing");
            go.transform.SetParent(transform, false);
            _ring = go.AddComponent<LineRenderer>();
            // The ring uses world space, so its points stay put in the world; UpdateRing redraws
            // them when the radius changes or the ward moves.
            _ring.useWorldSpace = true;
            _ring.loop = true;
            _ring.startWidth = 0.5f;
            _ring.endWidth = 0.5f;
            // 72 points put one vertex every 5 degrees.
            _ring.positionCount = 72;
            _ring.startColor = new Color(0.5f, 1f, 0.4f, 0.85f);
            _ring.endColor = new Color(0.5f, 1f, 0.4f, 0.85f);
            // Tries the shaders in turn; if none is found, no material is assigned.
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Particles/Standard Unlit");
            if (sh == null) sh = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (sh != null) _ring.material = new Material(sh);
            // Starts hidden; UpdateRing enables it while the timer runs.
            _ring.enabled = false;
        }

        private void UpdateRing()
        {
            if (_ring == null)
            {
                // A missing ring is recreated only while it should be visible.
                if (Time.time >= _ringUntil) return;
                EnsureRing();
            }
            bool show = Time.time < _ringUntil;
            if (_ring.enabled != show) _ring.enabled = show;
            if (!show) return;
            float r = GetRadius();
            // The centre is lifted 0.35 m above the ward's origin.
            Vector3 c = transform.position + Vector3.up * 0.35f;
            // Points are rebuilt only when the radius changes by 0.01 or more or the ward moves, not every frame.
            if (Mathf.Abs(r - _lastRingRadius) < 0.01f && c == _lastRingCenter) return;
            _lastRingRadius = r;
            _lastRingCenter = c;
            int n = _ring.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = Mathf.PI * 2f * i / n;
                // Sine drives x and cosine drives z. For i=18 of 72 the angle is π/2, so the point
                // lands at centre.x + r.
                _ring.SetPosition(i, c + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r));
            }
        }
    }
}
