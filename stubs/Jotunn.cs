// Stand-in for Jotunn, not Jotunn itself: its managers for cloned prefabs, pieces and tokens, and
// the event that tells when the game's prefabs exist.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    /// <summary>The inactive container that keeps cloned prefabs from waking.</summary>
    internal static class PrefabContainer
    {
        private static GameObject _container;

        internal static Transform Transform
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("PrefabContainer");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }
    }
}

namespace Jotunn.Configs
{
    internal static class PieceTables
    {
        /// <summary>A piece table by the name of the tool item that holds it, e.g. "Hammer".</summary>
        internal static PieceTable Find(string name) { return ObjectDB.instance.GetItemPrefab(name).GetComponent<PieceTable>(); }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored in this stub; in Jotunn, true swaps mock references in the
        /// prefab for the game's real objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceTable;
            Piece = piecePrefab.GetComponent<Piece>();
        }

        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }
        public Piece Piece { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event System.Action OnVanillaPrefabsAvailable;

        internal static void InvokeOnVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = Object.Instantiate(baseObject, PrefabContainer.Transform);
            clone.name = name;
            return clone;
        }

        public GameObject GetPrefab(string name) { return GameObject.Live.FirstOrDefault(g => g.name == name); }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// The piece goes into the table at once here; Jotunn keeps it and adds it to the table
        /// only once ObjectDB is loaded.
        /// </summary>
        public void AddPiece(CustomPiece customPiece) { PieceTables.Find(customPiece.PieceTable).m_pieces.Add(customPiece.PiecePrefab); }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public void AddToken(string token, string value, bool forceReplace)
        {
            string key = token.TrimStart('$');
            if (forceReplace || !Localization.instance.m_words.ContainsKey(key))
                Localization.instance.m_words[key] = value;
        }
    }
}
