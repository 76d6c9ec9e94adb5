using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace WhoopeeCushions
{
    /// <summary>
    /// Hidden whoopee cushions that squeak when a player steps onto one,
    /// alerting every enemy on the map to the noise.
    ///
    /// The host places the cushions and sends their positions to the other
    /// players over Photon; which cushions get triggered is shared the same way.
    /// </summary>
    [BepInPlugin(Guid, "Whoopee Cushions", "1.0.0")]
    public class WhoopeePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.owner.whoopeecushions";

        internal static ManualLogSource Log;
        internal static ConfigEntry<int> CushionCount;
        internal static ConfigEntry<float> TriggerRadius;
        internal static ConfigEntry<float> CushionSize;
        internal static ConfigEntry<float> AlertRange;
        internal static ConfigEntry<float> ClapperLureSeconds;
        internal static ConfigEntry<float> SoundVolume;

        private void Awake()
        {
            // Set first because WhoopeeManager.Init and every Tick log through it.
            Log = Logger;
            // Entries are read where they are used, so an edited value applies from the next
            // placement or step. A count of 0 or below places no cushions.
            CushionCount = Config.Bind("Cushions", "Count", 100,
                "How many whoopee cushions are hidden in each level.");
            TriggerRadius = Config.Bind("Cushions", "TriggerRadius", 0.55f,
                "How close (metres, horizontally) a player must step to set one off.");
            CushionSize = Config.Bind("Cushions", "Size", 0.9f,
                "Width of the cushion on the floor, in metres.");
            AlertRange = Config.Bind("Alert", "Range", 10000f,
                "Enemy alert range. The default is effectively the whole map.");
            ClapperLureSeconds = Config.Bind("Alert", "ClapperLureSeconds", 60f,
                "How long the Clapper (if installed) keeps walking toward a squeak.");
            SoundVolume = Config.Bind("Sound", "Volume", 1f, "Whoopee cushion volume.");

            // Builds the texture, mesh and clips once. Cushions made later share them.
            WhoopeeManager.Init();
            Log.LogInfo("Whoopee Cushions loaded.");
        }

        private void Update()
        {
            // Any exception from a frame is logged, and the next frame runs Tick again.
            try { WhoopeeManager.Tick(); }
            catch (System.Exception e) { Log.LogError(e); }
        }
    }
}
