// The host's part, as the loader and the engine play it: loads the plug-in, builds two levels with the
// stand-ins, walks the player onto two cushions in each and runs the frames. "--chaos MULT" and
// "--clapper" load the optional mods' stand-ins first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using WhoopeeCushions;

namespace Example
{
    public static class Level
    {
        public const float Frame = 1f / 60f;

        // Adds the plug-in as BepInEx does, then what lasts across levels: the game director, the
        // audio manager with its default source, and the local player.
        public static Transform Start()
        {
            new GameObject("BepInEx_Manager").AddComponent<WhoopeePlugin>();
            new GameObject("GameDirector").AddComponent<GameDirector>();
            AudioManager audio = new GameObject("AudioManager").AddComponent<AudioManager>();
            audio.SoundMasterGroup = new AudioMixerGroup { name = "Master" };
            audio.AudioDefault = new GameObject("AudioDefault");
            AudioSource source = audio.AudioDefault.AddComponent<AudioSource>();
            source.maxDistance = 30f;
            source.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            PlayerAvatar player = new GameObject("Player").AddComponent<PlayerAvatar>();
            player.playerTransform = player.transform;
            player.playerHealth = player.gameObject.AddComponent<PlayerHealth>();
            player.playerHealth.health = 100;
            SemiFunc.RunLevelIsLevel = true;
            return player.transform;
        }

        // Floors with their tops at y 0 and z from -5 to 25: x from -5 to 40, a gap with no floor, then
        // x from 50 to 70. The truck stands at (0, 0, 10), one point 4 m from it; the other path
        // points lie 5 m apart from x 20 to 65, those at x 45 over the gap.
        public static void Enter()
        {
            LevelGenerator level = new GameObject("Level").AddComponent<LevelGenerator>();
            Floor(level, 17.5f, 45f);
            Floor(level, 60f, 20f);
            Point(level, 0, 10).Truck = true;
            Point(level, 4, 10);
            for (int x = 20; x <= 65; x += 5)
                for (int z = 0; z <= 20; z += 5) Point(level, x, z);
            level.Generated = true;
            GameDirector.instance.currentState = GameDirector.gameState.Main;
        }

        public static void Leave()
        {
            GameDirector.instance.currentState = GameDirector.gameState.Outro;
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints) UnityEngine.Object.Destroy(point.gameObject);
            UnityEngine.Object.Destroy(LevelGenerator.Instance.gameObject);
        }

        private static void Floor(LevelGenerator level, float centerX, float width)
        {
            BoxCollider box = level.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(centerX, -0.5f, 10f);
            box.size = new Vector3(width, 1f, 30f);
        }

        private static LevelPoint Point(LevelGenerator level, float x, float z)
        {
            LevelPoint point = new GameObject("LevelPoint").AddComponent<LevelPoint>();
            point.transform.position = new Vector3(x, 0f, z);
            level.LevelPathPoints.Add(point);
            return point;
        }

        public static List<GameObject> Cushions() => GameObject.Scene.Where(g => g.name == "WhoopeeCushion").ToList();

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += Frame) Time.RunFrame(Frame);
        }

        // At 4 m/s, a frame at a time.
        public static void Walk(Transform player, Vector3 to)
        {
            Vector3 from = player.position;
            int frames = 1 + (int)(Math.Sqrt((to - from).sqrMagnitude) / (4f * Frame));
            for (int i = 1; i <= frames; i++)
            {
                player.position = from + (to - from) * ((float)i / frames);
                Time.RunFrame(Frame);
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int chaos = Array.IndexOf(args, "--chaos");
            if (chaos >= 0)
            {
                Type plugin = Assembly.Load("ChaosMod").GetType("ChaosMod.ChaosPlugin");
                plugin.GetField("Active").SetValue(null, true);
                plugin.GetField("Multiplier").SetValue(null, float.Parse(args[chaos + 1], CultureInfo.InvariantCulture));
            }
            if (args.Contains("--clapper")) Assembly.Load("Clapper");

            Transform player = Level.Start();
            for (int level = 0; level < 2; level++)
            {
                Level.Enter();
                Level.Run(0.5f);
                foreach (GameObject cushion in Level.Cushions().Take(2)) Level.Walk(player, cushion.transform.position);
                Level.Run(6f);
                Level.Leave();
                Level.Run(0.5f);
            }
        }
    }
}
