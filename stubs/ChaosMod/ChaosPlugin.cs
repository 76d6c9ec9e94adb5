// Stand-in for the optional Chaos Mod: only the two static fields that the plug-in reads at run time.
namespace ChaosMod
{
    public static class ChaosPlugin
    {
        public static bool Active;
        public static float Multiplier = 1f;
    }
}
