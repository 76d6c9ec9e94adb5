// Stand-in for the optional Clapper mod: Lure logs and keeps where the monster is sent and for how long.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Clapper
{
    public static class ClapperMonster
    {
        public static readonly List<(Vector3 position, float seconds)> Lures = new List<(Vector3, float)>();

        public static void Lure(Vector3 position, float seconds)
        {
            Lures.Add((position, seconds));
            Console.WriteLine("[Clapper] Walks toward {0} for {1} s", position, seconds);
        }
    }
}
