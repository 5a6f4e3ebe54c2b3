/*
 * Integration tests that drive the plug-in inside one booted game shared through the "game"
 * collection. Each test places wards at its own distant x coordinate, advances time through
 * simulated 0.1 s frames and checks one job: spawn blocking, mist and haze, hover text, the use
 * keys, the console command, the radius ring and radius sync through the ZDO. Console output is
 * read through the shared fixture, so the constructor first drains what earlier tests printed. One
 * test runs the separate Example.dll in a temporary folder to check the written config file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SpawnWard.Tests
{
    /// <summary>The jobs, through the plug-in as the game joins it; each test places its wards apart and removes them.</summary>
    [Collection("game")]
    public class JobTests
    {
        private const string Hint = "[<color=yellow><b>E</b></color>] радиус больше   [<color=yellow><b>Shift+E</b></color>] радиус меньше";
        private readonly Boot _boot;
        /// <summary>
        /// Read when each test class is built, after the fixture has booted the game.
        /// </summary>
        private readonly Player _player = Player.m_localPlayer;

        public JobTests(Boot boot)
        {
            _boot = boot;
            // Discards earlier output so each test's assertions on printed text see only its own
            // lines.
            _boot.Said();
        }

        private static List<GameObject> HammerPieces => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<PieceTable>().m_pieces;

        private GameObject Place(float x, float z, string prefab = SpawnWardPlugin.PiecePrefabName)
        {
            // Single throws unless exactly one hammer piece has that prefab name.
            return _player.PlacePiece(HammerPieces.Single(p => p.name == prefab), new Vector3(x, 0f, z));
        }

        private static void Frames(float seconds)
        {
            // Rounds the time to a count of 0.1 s frames, so 0.5 s runs 5 frames and 15 s runs
            // 150; zero or less runs none.
            for (int i = Mathf.RoundToInt(seconds * 10f); i > 0; i--) Time.RunFrame(0.1f);
        }

        private string LookFrom(float x, float z, float atX, float atZ)
        {
            _player.transform.position = new Vector3(x, 0f, z);
            // Returns the hover text of what is looked at, or null when nothing is hovered.
            return _player.LookAt(new Vector3(atX, 0f, atZ));
        }

        private static bool Spawns(float x, float z) { return SpawnSystem.instance.TrySpawn(new Vector3(x, 0f, z)); }

        private static int Stored(GameObject ward) { return ward.GetComponent<ZNetView>().GetZDO().GetInt(SpawnWardPlugin.RadiusZdoKey); }

        /// <summary>
        /// Formats each requirement as "name xN" joined by commas, e.g. "Wood x10, GreyDwarfEye
        /// x5".
        /// </summary>
        private static string Cost(Piece piece) { return string.Join(", ", piece.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount)); }

        /// <summary>The ring's radius while it is drawn, else null.</summary>
        private static int? Ring(GameObject ward)
        {
            LineRenderer ring = ward.transform.Find("SpawnWardRing").GetComponent<LineRenderer>();
            Vector3 edge = ring.GetPosition(0) - ward.transform.position;
            // Only the horizontal distance from the ward to the first ring point is measured, so
            // height is ignored; a point 50 m east gives 50.
            return ring.enabled ? Mathf.RoundToInt(Mathf.Sqrt(edge.x * edge.x + edge.z * edge.z)) : (int?)null;
        }

        private static string RunExample(string folder, string input)
        {
            // The working folder is the temporary folder, so the example's config file is written
            // there.
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using Process example = Process.Start(start);
            example.StandardInput.Write(input);
            // Closing input lets the example see the end of its commands.
            example.StandardInput.Close();
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // example.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        [Fact]
        public void LoadWritesTheConfigAndTakesAnEditedValueAtTheNextStart()
        {
            // A fresh folder has no config, so the first run must write every default.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Assert.Contains("[SpawnWard] 1.7.0 загружен", RunExample(folder, ""));
            string config = Path.Combine(folder, "BepInEx", "config", "SYVALIX.SpawnWard.cfg");
            string text = File.ReadAllText(config);
            foreach (string entry in new[] { "DefaultRadius = 50", "MaxRadius = 2000", "RingSeconds = 0", "ClearFogInside = true" })
                Assert.Matches(@"\[General\][\s\S]*## .+\n" + Regex.Escape(entry), text);
            File.WriteAllText(config, text.Replace("DefaultRadius = 50", "DefaultRadius = 75"));
            // The second run reads the edited file and places a ward at the origin, whose ring
            // then reports 75.
            Assert.Contains("ring: 75 m", RunExample(folder, "place 0 0\nring\n"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PieceIsTheGameWardInTheHammerWithoutItsAreaAndWithItsOwnParts()
        {
            Assert.Contains("создана на базе ванильного оберега 'guard_stone'", _boot.Log);
            GameObject clone = HammerPieces.Single(p => p.name == SpawnWardPlugin.PiecePrefabName);
            Piece piece = clone.GetComponent<Piece>();
            Assert.Equal("Оберег покоя", Localization.instance.Localize(piece.m_name));
            Assert.StartsWith("Ничего не спавнится в радиусе оберега", Localization.instance.Localize(piece.m_description));
            Assert.Equal("Wood x10, GreyDwarfEye x5", Cost(piece));
            Assert.Null(piece.m_craftingStation);
            // The clone drops the game ward's area and marker but keeps its other parts.
            Assert.Null(clone.GetComponent<PrivateArea>());
            Assert.Null(clone.transform.Find("AreaMarker"));
            Assert.NotNull(clone.GetComponent<SpawnWardBehavior>());
            Transform zone = clone.transform.Find(SpawnWardPlugin.MistZoneName);
            Assert.True(zone.GetComponent<SphereCollider>().isTrigger);
            Assert.Equal(LayerMask.NameToLayer("character_trigger"), zone.gameObject.layer);
            Assert.Equal(EffectArea.Type.Fire, zone.GetComponent<EffectArea>().m_type);

            // The vanilla ward must be left as it was: its cost, its crafting station and its
            // marker link.
            GameObject ward = HammerPieces.Single(p => p.name == "guard_stone");
            Assert.Equal("Wood x5", Cost(ward.GetComponent<Piece>()));
            Assert.NotNull(ward.GetComponent<Piece>().m_craftingStation);
            Assert.Same(ward.transform.Find("AreaMarker").GetComponent<CircleProjector>(), ward.GetComponent<PrivateArea>().m_areaMarker);
        }

        [Fact]
        public void PlacedWardGetsAZdoAndShowsItsRingFor15Seconds()
        {
            GameObject ward = Place(3000f, 0f);
            Assert.True(ward.GetComponent<ZNetView>().IsValid());
            // One frame is enough for the ring to show the default radius; after 15 more seconds
            // it is hidden.
            Frames(0.1f);
            Assert.Equal(50, Ring(ward));
            Frames(15f);
            Assert.Null(Ring(ward));
            Object.Destroy(ward);
        }

        [Fact]
        public void SpawnsAreBlockedWithinTheRadiusOnceItIsRead()
        {
            GameObject ward = Place(4000f, 0f);
            // Before any frame the ward has not read its radius, so a point at exactly 50 m,
            // sqrt(30² + 40²), may still spawn.
            Assert.True(Spawns(4030f, 40f));
            Frames(0.1f);
            Assert.False(Spawns(4030f, 40f));
            // sqrt(40² + 40²) is about 56.6 m, outside the 50 m radius, so spawning is allowed
            // there.
            Assert.True(Spawns(4040f, 40f));
            Object.Destroy(ward);
            Assert.True(Spawns(4000f, 0f));
        }

        [Fact]
        public void MistStopsAndHazeClearsInsideTheRadius()
        {
            GameObject ward = Place(5000f, 0f);
            GameObject ashlands = Place(5000f, -5000f);
            Frames(0.1f);
            var emitter = new GameObject("mist").AddComponent<MistEmitter>();
            // The test shows mist is held back at 79 m from the ward and emitted again at 81 m.
            emitter.transform.position = new Vector3(5000f, 0f, 79f);
            Frames(0.1f);
            Assert.Equal(0, emitter.m_emitted);
            emitter.transform.position = new Vector3(5000f, 0f, 81f);
            Frames(0.1f);
            Assert.Equal(1, emitter.m_emitted);
            Object.Destroy(emitter.gameObject);

            _player.transform.position = new Vector3(5010f, 0f, 0f);
            Frames(0.1f);
            // Standing 10 m from the ward lowers the haze from 0.01 to 0.003.
            Assert.Equal(0.003f, RenderSettings.fogDensity);
            SpawnWardPlugin.ClearFogInside.Value = false;
            Frames(0.1f);
            // Turning the setting on again has no effect until a frame runs, so the restored 0.01
            // is still read.
            SpawnWardPlugin.ClearFogInside.Value = true;
            Assert.Equal(0.01f, RenderSettings.fogDensity);
            _player.transform.position = new Vector3(5100f, 0f, 0f);
            Frames(0.1f);
            Assert.Equal(0.01f, RenderSettings.fogDensity);
            // 10 m from the second ward the haze stays at 0.01, so being near a ward does not by
            // itself clear it here.
            _player.transform.position = new Vector3(5000f, 0f, -4990f);
            Frames(0.1f);
            Assert.Equal(0.01f, RenderSettings.fogDensity);

            ward.GetComponent<SpawnWardBehavior>().SetRadius(120, false);
            // Half a second gives the ward time to resize its mist sphere to the new radius.
            Frames(0.5f);
            Assert.Equal(120f, ward.transform.Find(SpawnWardPlugin.MistZoneName).GetComponent<SphereCollider>().radius);
            Object.Destroy(ward);
            Object.Destroy(ashlands);
        }

        [Fact]
        public void HoverShowsTheWardsTextOnlyOnTheWard()
        {
            GameObject ward = Place(6000f, 0f);
            GameObject stone = Place(6000f, 20f, "guard_stone");
            Assert.Equal("Оберег покоя (50 м)\n" + Hint, LookFrom(6010f, 0f, 6000f, 0f));
            Assert.Equal("Ward", LookFrom(6010f, 0f, 6000f, 20f));
            // Looking at an empty point returns no hover text.
            Assert.Null(LookFrom(6010f, 0f, 6200f, 200f));
            Object.Destroy(ward);
            Object.Destroy(stone);
        }

        [Fact]
        public void UseStepsThroughThePresetsAndWraps()
        {
            GameObject ward = Place(7000f, 0f);
            LookFrom(7010f, 0f, 7000f, 0f);
            // Each step moves to the next preset: 50 goes to 100, and a spawn at 90 m is then
            // blocked.
            _player.Use(false, false);
            Assert.Equal("center: Оберег покоя: 100 м\n", _boot.Said());
            Assert.Equal(100, Stored(ward));
            Assert.False(Spawns(7090f, 0f));
            _player.Use(false, true);
            // Two backward steps go from 100 to 50 and then to 25.
            _player.Use(false, true);
            Assert.Equal("center: Оберег покоя: 50 м\ncenter: Оберег покоя: 25 м\n", _boot.Said());
            // This call leaves the radius at 25.
            _player.Use(true, false);
            Assert.Equal(25, Stored(ward));

            ward.GetComponent<SpawnWardBehavior>().SetRadius(1000, false);
            _player.Use(false, false);
            // From 1000 a forward step wraps to the smallest preset, 10, and a backward step from
            // 10 wraps to 1000.
            Assert.Equal(10, Stored(ward));
            _player.Use(false, true);
            Assert.Equal(1000, Stored(ward));
            Object.Destroy(ward);
        }

        [Fact]
        public void ConsoleSetsTheRadiusOfTheWardLookedAt()
        {
            GameObject ward = Place(8000f, 0f);
            LookFrom(8010f, 0f, 8000f, 0f);
            Terminal.instance.TryRunCommand("spawnward 120");
            Assert.Equal("center: Оберег покоя: 120 м\n", _boot.Said());
            Assert.False(Spawns(8000f, 110f));
            Terminal.instance.TryRunCommand("spawnward 5000");
            // 5000 is clamped to the configured maximum of 2000, and 0 falls back to the default
            // 50.
            Assert.Equal(2000, Stored(ward));
            Terminal.instance.TryRunCommand("spawnward 0");
            Assert.Equal(50, Stored(ward));
            _boot.Said();

            Terminal.instance.TryRunCommand("spawnward");
            Terminal.instance.TryRunCommand("spawnward abc");
            // A missing or non-numeric argument prints the usage text and changes nothing.
            Assert.Equal("console: использование: spawnward <метры>\nconsole: использование: spawnward <метры>\n", _boot.Said());
            LookFrom(8010f, 0f, 8200f, 200f);
            Terminal.instance.TryRunCommand("spawnward 100");
            // Looking from 70 m away does not pick the ward, so the command is refused just as it
            // is when nothing is hovered.
            LookFrom(8070f, 0f, 8000f, 0f);
            Terminal.instance.TryRunCommand("spawnward 100");
            Assert.Equal("center: Смотрите на оберег покоя\ncenter: Смотрите на оберег покоя\n", _boot.Said());
            Assert.Equal(50, Stored(ward));
            Object.Destroy(ward);
        }

        [Fact]
        public void RingShowsTheRadiusAfterAHoverForRingSeconds()
        {
            GameObject ward = Place(9000f, 0f);
            LookFrom(9010f, 0f, 9000f, 0f);
            Frames(30f);
            // With RingSeconds at 0, the ring shown after a hover is still drawn 30 s later.
            Assert.Equal(50, Ring(ward));
            Assert.Equal(72, ward.transform.Find("SpawnWardRing").GetComponent<LineRenderer>().positionCount);
            Terminal.instance.TryRunCommand("spawnward 120");
            Frames(0.1f);
            // A radius change redraws the ring after one frame.
            Assert.Equal(120, Ring(ward));

            SpawnWardPlugin.RingSeconds.Value = 5f;
            LookFrom(9010f, 0f, 9000f, 0f);
            Frames(4f);
            Assert.Equal(120, Ring(ward));
            Frames(2f);
            SpawnWardPlugin.RingSeconds.Value = 0f;
            // The 5 s limit hid the ring between 4 and 6 s, and setting the value back to 0 does
            // not redraw it without a frame.
            Assert.Null(Ring(ward));
            Object.Destroy(ward);
        }

        [Fact]
        public void RadiusWrittenElsewhereIsTakenWithinHalfASecond()
        {
            GameObject ward = Place(10000f, 0f);
            Frames(0.1f);
            ZDO zdo = ward.GetComponent<ZNetView>().GetZDO();
            // Writing the ZDO directly acts as a change made on another machine.
            zdo.Set(SpawnWardPlugin.RadiusZdoKey, 300);
            Frames(0.5f);
            Assert.Equal(300f, ward.GetComponent<SpawnWardBehavior>().GetRadius());
            zdo.Set(SpawnWardPlugin.RadiusZdoKey, 5000);
            Frames(0.5f);
            // A stored value above the maximum is clamped to 2000 when it is read.
            Assert.Equal(2000f, ward.GetComponent<SpawnWardBehavior>().GetRadius());
            Object.Destroy(ward);
        }
    }
}
