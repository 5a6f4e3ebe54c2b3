// The start: boots the game with SpawnWard and takes the player's input, one command a line
// (README.md lists them). Before each command one frame of 0.1 s runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SpawnWard;
using UnityEngine;

Game.Boot(typeof(SpawnWardPlugin).Assembly);
Player player = Player.m_localPlayer;
// This is the Hammer's own list, not a copy, so pieces added to the Hammer's table while booting
// are listed here too.
List<GameObject> pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<PieceTable>().m_pieces;
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Runs even for a blank line, since the empty check comes after it.
    Time.RunFrame(0.1f);
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    // Reads the x and z words, with y always 0 and '.' as the decimal mark; a missing word or a
    // bad number throws and ends in the '?' reply below.
    Vector3 At() => new Vector3(float.Parse(w[1], CultureInfo.InvariantCulture), 0f, float.Parse(w[2], CultureInfo.InvariantCulture));
    try
    {
        switch (w[0])
        {
            case "menu":
                // One line a piece: name; description; each resource as prefab name and amount,
                // e.g. Wood x5; then the crafting station's name or none.
                foreach (Piece piece in pieces.Select(p => p.GetComponent<Piece>()))
                    Console.WriteLine(string.Join("; ", Localization.instance.Localize(piece.m_name), Localization.instance.Localize(piece.m_description),
                        string.Join(", ", piece.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount)),
                        piece.m_craftingStation == null ? "none" : piece.m_craftingStation.gameObject.name));
                break;
            case "place":
                string prefab = w.Length > 3 ? w[3] : SpawnWardPlugin.PiecePrefabName;
                // First throws when no piece has that name, which prints the '?' reply.
                player.PlacePiece(pieces.First(p => p.name == prefab), At());
                break;
            case "go":
                // The camera is a child of the player, so it moves along and later look commands
                // see from here.
                player.transform.position = At();
                break;
            case "look":
                Console.WriteLine(player.LookAt(At()) ?? "nothing");
                break;
            case "use":
                player.Use(false, w.Length > 1 && w[1] == "shift");
                break;
            case "spawn":
                Console.WriteLine(SpawnSystem.instance.TrySpawn(At()) ? "spawned" : "blocked");
                break;
            case "mist":
                MistEmitter mist = new GameObject("MistEmitter").AddComponent<MistEmitter>();
                mist.transform.position = At();
                // An extra frame so the new emitter's Update can run; its count stays 0 when no
                // Update ran in that frame.
                Time.RunFrame(0.1f);
                Console.WriteLine(mist.m_emitted > 0 ? "emitting" : "still");
                // Removed so it does not keep running in later frames.
                UnityEngine.Object.Destroy(mist.gameObject);
                break;
            case "fog":
                Console.WriteLine("fog: " + RenderSettings.fogDensity.ToString(CultureInfo.InvariantCulture));
                break;
            case "ring":
                foreach (SpawnWardBehavior ward in UnityEngine.Object.FindObjectsOfType<SpawnWardBehavior>())
                {
                    LineRenderer ring = ward.transform.Find("SpawnWardRing").GetComponent<LineRenderer>();
                    // The radius is the ward-to-first-point distance on the ground, with y left
                    // out: a point 10 m east and 0.5 m up reads 10 m.
                    Vector3 edge = ring.GetPosition(0) - ward.transform.position;
                    Console.WriteLine(ring.enabled ? "ring: " + Mathf.RoundToInt(Mathf.Sqrt(edge.x * edge.x + edge.z * edge.z)) + " m" : "ring: hidden");
                }
                break;
            case "wait":
                // Ten frames of 0.1 s per second, rounded: wait 2.5 runs 25 frames, and zero or a
                // negative count runs none.
                for (int i = Mathf.RoundToInt(float.Parse(w[1], CultureInfo.InvariantCulture) * 10f); i > 0; i--)
                    Time.RunFrame(0.1f);
                break;
            default:
                // Other words go to the game console, which answers 'unknown command' for a name
                // it lacks.
                Terminal.instance.TryRunCommand(line);
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
    {
        // Only format, index and no-match errors land here; any other exception ends the loop and
        // the program.
        Console.WriteLine("? " + line);
    }
}
