// Stand-in for MoreCompany: its "sync other players' cosmetics" setting, and the cosmetics that a
// player wears (CosmeticApplication, CosmeticInstance). Only the members that are called.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MoreCompany
{
    [BepInPlugin("MoreCompany", "MoreCompany", "1.0.0")]
    public class MainClass : BaseUnityPlugin
    {
        public static ConfigEntry<bool> cosmeticsSyncOther;

        private void Awake() =>
            cosmeticsSyncOther = Config.Bind("Cosmetics", "Cosmetics Sync Other", true, "Show the cosmetics of other players.");
    }
}

namespace MoreCompany.Cosmetics
{
    public enum CosmeticType { HAT, WRIST, CHEST, R_LOWER_ARM, HIP, L_SHIN, R_SHIN }

    public class CosmeticApplication : MonoBehaviour
    {
        public List<CosmeticInstance> spawnedCosmetics = new();

        // Spawns a cosmetic (with a renderer below it) under the player part that holds this application, as MoreCompany does.
        public CosmeticInstance Spawn(string id, CosmeticType type)
        {
            var cosmetic = new GameObject(id).AddComponent<CosmeticInstance>();
            (cosmetic.cosmeticId, cosmetic.cosmeticType) = (id, type);
            cosmetic.transform.SetParent(transform, false);
            new GameObject("mesh").AddComponent<Renderer>().transform.SetParent(cosmetic.transform, false);
            spawnedCosmetics.Add(cosmetic);
            return cosmetic;
        }
    }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
        public CosmeticType cosmeticType;
    }
}
