/*
 * Places flat, textured cushion quads on level floors and makes them squeak and alert enemies when
 * the local player walks over one. Tick runs each frame: it keeps the Photon event handler
 * attached, fires queued enemy alerts, shrinks popped cushions, and resets the layout when the
 * level changes or is left. The host or single player generates positions, tags the layout with a
 * random token, spawns it and sends the flat coordinate array to the other players. Those players
 * spawn from the received copy. A step is sent to everyone as a token and index pair, and
 * HandleStep accepts each cushion only once. Init must run first, since it builds the shared mesh,
 * material and clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace WhoopeeCushions
{
    /// <summary>
    /// Per-cushion state. Id is its index in Cushions, and Position is the unlifted floor point
    /// that step checks measure against.
    /// </summary>
    internal class Cushion
    {
        public int Id;
        public GameObject Object;
        public Vector3 Position;
        /// <summary>
        /// Set as soon as the local player reports this cushion, so it is not reported again while
        /// the event is in flight.
        /// </summary>
        public bool StepSent;
        public bool Popped;
        /// <summary>
        /// Seconds since the pop, which drives the shrink animation in TickPopping.
        /// </summary>
        public float PopTimer;
    }

    internal static class WhoopeeManager
    {
        /// <summary>
        /// Photon event codes: one for the host's layout, one for a step on a cushion.
        /// </summary>
        private const byte EvSpawn = 177;
        private const byte EvStep = 178;

        private static readonly List<Cushion> Cushions = new List<Cushion>();
        /// <summary>
        /// Ids already popped for the current layout, so a step reported by several players is only
        /// played once.
        /// </summary>
        private static readonly HashSet<int> Handled = new HashSet<int>();
        /// <summary>
        /// Queued enemy alerts, as pairs of the time to fire and the position.
        /// </summary>
        private static readonly List<KeyValuePair<float, Vector3>> PendingAlerts =
            new List<KeyValuePair<float, Vector3>>();

        private static LoadBalancingClient _subscribedClient;
        /// <summary>
        /// Instance ID of the LevelGenerator the layout was built for; a different ID means a new
        /// level.
        /// </summary>
        private static int _builtForLevel;
        private static bool _spawned;
        /// <summary>
        /// Whether the current layout was generated while the Chaos Mod was active.
        /// </summary>
        private static bool _builtChaos;
        private static bool _wasInLevel;
        /// <summary>
        /// Random tag of the current layout. Steps carrying any other token are ignored, so events
        /// from an earlier layout cannot pop cushions in a new one.
        /// </summary>
        private static int _token;
        /// <summary>
        /// A layout received from the host that has not been spawned yet, with its token and
        /// arrival time.
        /// </summary>
        private static float[] _pendingCoords;
        private static int _pendingToken;
        private static float _pendingTime;

        private static Texture2D _texture;
        private static Mesh _mesh;
        private static Material _material;
        private static AudioClip[] _clips;

        // Optional Clapper integration.
        private static MethodInfo _clapperLure;
        /// <summary>
        /// Set after the first search, whether or not the Clapper was found, so the assemblies are
        /// only scanned once.
        /// </summary>
        private static bool _clapperSearched;

        internal static void Init()
        {
            // The texture is built first because BuildMesh takes its aspect ratio from it.
            BuildTexture();
            BuildMesh();
            BuildClips();
        }

        internal static void Tick()
        {
            EnsureSubscribed();
            TickPendingAlerts();
            TickPopping();

            if (!IsInLevel())
            {
                if (_wasInLevel)
                {
                    // Leaving a level removes the cushions and drops any layout that was received
                    // but not spawned.
                    ClearCushions();
                    _pendingCoords = null;
                }
                _wasInLevel = false;
                _builtForLevel = 0;
                _spawned = false;
                return;
            }

            _wasInLevel = true;
            int levelId = LevelGenerator.Instance.GetInstanceID();
            // A new generator instance means a new level, so the old cushions go and placement
            // runs again.
            if (levelId != _builtForLevel)
            {
                ClearCushions();
                _builtForLevel = levelId;
                _spawned = false;
            }

            // If the Chaos Mod switched on after placement, redo the
            // positions once.
            if (_spawned && !_builtChaos && ChaosLink.Active && SemiFunc.IsMasterClientOrSingleplayer())
                _spawned = false;

            // Only the host or single player generates a layout; other players wait for one from
            // the host.
            if (!_spawned)
            {
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    _builtChaos = ChaosLink.Active;
                    float[] mine = GeneratePositions();
                    // Range(1, int.MaxValue) never returns 0, so a real token never matches the
                    // field's starting value.
                    _token = UnityEngine.Random.Range(1, int.MaxValue);
                    SpawnFromCoords(mine);
                    _spawned = true;
                    // Only the other players are sent the layout, because the host has already
                    // spawned its own copy.
                    if (SemiFunc.IsMultiplayer())
                    {
                        PhotonNetwork.RaiseEvent(EvSpawn, new object[] { _token, mine },
                            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                            SendOptions.SendReliable);
                    }
                    WhoopeePlugin.Log.LogInfo("Placed " + (mine.Length / 3) + " whoopee cushions.");
                }
                else if (_pendingCoords != null && Time.time - _pendingTime < 180f)
                {
                    _token = _pendingToken;
                    SpawnFromCoords(_pendingCoords);
                    _pendingCoords = null;
                    _spawned = true;
                }
            }

            // Runs after spawning so that a layout placed this frame can already be stepped on.
            CheckLocalStep();
        }

        private static bool IsInLevel()
        {
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return false;
            if (GameDirector.instance == null ||
                GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
            if (!SemiFunc.RunIsLevel()) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // Placement

        private static float[] GeneratePositions()
        {
            List<float> coords = new List<float>();
            List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
            if (points == null || points.Count == 0) return coords.ToArray();

            List<Vector3> exits = new List<Vector3>();
            List<LevelPoint> main = new List<LevelPoint>();
            foreach (LevelPoint point in points)
            {
                if (point == null) continue;
                if (point.Truck) exits.Add(point.transform.position);
                else main.Add(point);
            }

            // Fisher–Yates shuffle, so with a smaller target the picks spread over the whole map
            // instead of following path order.
            for (int i = main.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                LevelPoint tmp = main[i]; main[i] = main[j]; main[j] = tmp;
            }

            List<Vector3> placed = new List<Vector3>();
            float chaos = ChaosLink.Multiplier;
            // The target is the configured count times the Chaos multiplier, for example 100 × 2.5
            // = 250. With a multiplier above 1, spacing drops to 1.5 m and the points are walked
            // ceil(2.5) = 3 times, each pass drawing new random offsets.
            int target = Mathf.Max(0, Mathf.RoundToInt(WhoopeePlugin.CushionCount.Value * chaos));
            float minSpacing = chaos > 1f ? 1.5f : 3f;
            int passes = chaos > 1f ? Mathf.CeilToInt(chaos) : 1;

            for (int pass = 0; pass < passes && placed.Count < target; pass++)
            {
                foreach (LevelPoint point in main)
                {
                    if (placed.Count >= target) break;

                    Vector3 pos = point.transform.position;
                    bool nearExit = false;
                    foreach (Vector3 exit in exits)
                        if ((exit - pos).sqrMagnitude < 12f * 12f) { nearExit = true; break; }
                    if (nearExit) continue;

                    // Jitter the point up to 2.5 m sideways and snap the result to the NavMesh
                    // within 2 m; if that fails, fall back to the path point itself.
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * 2.5f;
                    Vector3 sample = pos + new Vector3(offset.x, 0f, offset.y);
                    UnityEngine.AI.NavMeshHit hit;
                    if (UnityEngine.AI.NavMesh.SamplePosition(sample, out hit, 2f, UnityEngine.AI.NavMesh.AllAreas))
                        sample = hit.position;
                    else
                        sample = pos;

                    RaycastHit rayHit;
                    // Finds the floor by casting down 3 m from 0.8 m above; with no hit there is
                    // no cushion.
                    if (!Physics.Raycast(sample + Vector3.up * 0.8f, Vector3.down, out rayHit,
                            3f, Physics.AllLayers, QueryTriggerInteraction.Ignore)) continue;
                    // A normal with y below 0.7 is a slope steeper than about 45°, which is
                    // rejected.
                    if (rayHit.normal.y < 0.7f) continue;

                    Vector3 p = rayHit.point;
                    bool tooClose = false;
                    foreach (Vector3 other in placed)
                        if ((other - p).sqrMagnitude < minSpacing * minSpacing) { tooClose = true; break; }
                    if (tooClose) continue;

                    placed.Add(p);
                    coords.Add(p.x); coords.Add(p.y); coords.Add(p.z);
                }
            }
            return coords.ToArray();
        }

        private static void SpawnFromCoords(float[] coords)
        {
            ClearCushions();
            Handled.Clear();
            // Integer division; a trailing partial triple is ignored. The loop index becomes the
            // Id, so HandleStep can look a cushion up by position in the list.
            int count = coords.Length / 3;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = new Vector3(coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2]);
                Cushions.Add(MakeCushion(i, pos));
            }
        }

        private static Cushion MakeCushion(int id, Vector3 pos)
        {
            GameObject go = new GameObject("WhoopeeCushion");
            // A hair above the floor so it doesn't z-fight with the map.
            go.transform.position = pos + Vector3.up * 0.03f;
            // The random yaw is chosen on each machine and is not sent, so orientation can differ
            // between players.
            go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            float size = Mathf.Max(0.2f, WhoopeePlugin.CushionSize.Value);
            // Only x and z are scaled, since the quad is flat; a size of 0.9 gives a cushion 0.9 m
            // wide.
            go.transform.localScale = new Vector3(size, 1f, size);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            return new Cushion { Id = id, Object = go, Position = pos };
        }

        private static void ClearCushions()
        {
            foreach (Cushion c in Cushions)
                if (c.Object != null) UnityEngine.Object.Destroy(c.Object);
            Cushions.Clear();
            // Clearing Handled here keeps stale ids from blocking cushions in the next layout.
            Handled.Clear();
        }

        // ------------------------------------------------------------------
        // Triggering

        private static void CheckLocalStep()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            // Disabled, missing or dead players do not trigger cushions.
            if (avatar == null || avatar.isDisabled || avatar.playerTransform == null) return;
            if (avatar.playerHealth != null && avatar.playerHealth.health <= 0) return;

            Vector3 p = avatar.playerTransform.position;
            // A horizontal circle test, so with the default 0.55 m radius, r2 is 0.3025.
            float r2 = WhoopeePlugin.TriggerRadius.Value * WhoopeePlugin.TriggerRadius.Value;

            foreach (Cushion c in Cushions)
            {
                if (c.StepSent || c.Popped) continue;
                float dx = p.x - c.Position.x;
                float dz = p.z - c.Position.z;
                float dy = p.y - c.Position.y;
                if (dx * dx + dz * dz > r2) continue;
                // The vertical window runs from 0.6 m below to 1.3 m above the cushion, so floors
                // above or below do not count.
                if (dy < -0.6f || dy > 1.3f) continue;

                c.StepSent = true; // raised eagerly so one step is one event

                if (SemiFunc.IsMultiplayer())
                {
                    // Sent to All, which includes this client, so the local pop also arrives
                    // through OnEvent. This keeps every player on the same HandleStep path.
                    PhotonNetwork.RaiseEvent(EvStep, new object[] { _token, c.Id },
                        new RaiseEventOptions { Receivers = ReceiverGroup.All },
                        SendOptions.SendReliable);
                }
                else
                {
                    HandleStep(_token, c.Id);
                }
            }
        }

        private static void HandleStep(int token, int id)
        {
            // Drops steps from another layout or with an out-of-range id, then lets only the first
            // report of each id through.
            if (token != _token || id < 0 || id >= Cushions.Count) return;
            if (!Handled.Add(id)) return;

            Cushion c = Cushions[id];
            c.StepSent = true;
            c.Popped = true;
            c.PopTimer = 0f;

            PlaySqueak(c.Position);

            // Only the host or single player queues enemy alerts, so a squeak starts one set of
            // alerts and not one per player.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Alert(c.Position);
        }

        /// <summary>
        /// Over 0.5 s the scale eases from 1.15 times size down to 0 along t²: at 0.25 s it is 1.15
        /// × (1 − 0.0625) ≈ 1.08 times. When done, the object is destroyed and nulled, but the
        /// entry stays so ids still match list positions.
        /// </summary>
        private static void TickPopping()
        {
            for (int i = 0; i < Cushions.Count; i++)
            {
                Cushion c = Cushions[i];
                if (!c.Popped || c.Object == null) continue;
                c.PopTimer += Time.deltaTime;
                float t = Mathf.Clamp01(c.PopTimer / 0.5f);
                float size = Mathf.Max(0.2f, WhoopeePlugin.CushionSize.Value);
                float s = size * Mathf.Lerp(1.15f, 0f, t * t);
                c.Object.transform.localScale = new Vector3(s, 1f, s);
                if (t >= 1f)
                {
                    UnityEngine.Object.Destroy(c.Object);
                    c.Object = null;
                }
            }
        }

        // ------------------------------------------------------------------
        // Alert + Clapper

        private static void Alert(Vector3 position)
        {
            WhoopeePlugin.Log.LogInfo("Whoopee! Alerting every enemy to " + position + ".");

            // Give the enemies a few pulses over several seconds rather than
            // one hit.
            PendingAlerts.Add(new KeyValuePair<float, Vector3>(Time.time, position));
            // Three pulses go to enemies at 0, 2 and 5 seconds after the squeak.
            PendingAlerts.Add(new KeyValuePair<float, Vector3>(Time.time + 2f, position));
            PendingAlerts.Add(new KeyValuePair<float, Vector3>(Time.time + 5f, position));

            LureClapper(position);
        }

        private static void TickPendingAlerts()
        {
            // The loop runs backwards so RemoveAt does not skip the next entry. Each alert fires
            // on the first Tick at or after its time.
            for (int i = PendingAlerts.Count - 1; i >= 0; i--)
            {
                if (Time.time < PendingAlerts[i].Key) continue;
                Vector3 pos = PendingAlerts[i].Value;
                PendingAlerts.RemoveAt(i);
                // A failing alert is logged and still removed, so it is not retried each frame.
                try { SemiFunc.EnemyInvestigate(pos, WhoopeePlugin.AlertRange.Value, false); }
                catch (Exception e) { WhoopeePlugin.Log.LogWarning("EnemyInvestigate failed: " + e.Message); }
            }
        }

        private static void LureClapper(Vector3 position)
        {
            if (!_clapperSearched)
            {
                _clapperSearched = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    try { t = asm.GetType("Clapper.ClapperMonster", false); } catch { }
                    if (t == null) continue;
                    _clapperLure = t.GetMethod("Lure", BindingFlags.Public | BindingFlags.Static);
                    break;
                }
                WhoopeePlugin.Log.LogInfo(_clapperLure != null
                    ? "Found the Clapper - it will answer squeaks."
                    : "Clapper not installed.");
            }
            if (_clapperLure == null) return;
            // Lure is called by reflection with the squeak position and the configured seconds;
            // any exception is logged.
            try { _clapperLure.Invoke(null, new object[] { position, WhoopeePlugin.ClapperLureSeconds.Value }); }
            catch (Exception e) { WhoopeePlugin.Log.LogWarning("Clapper lure failed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Photon

        private static void EnsureSubscribed()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            // Attaches OnEvent only when Photon's client object differs from the last one, and
            // detaches from the old one first, so the handler is never attached twice.
            if (client == null || client == _subscribedClient) return;
            if (_subscribedClient != null) _subscribedClient.EventReceived -= OnEvent;
            client.EventReceived += OnEvent;
            _subscribedClient = client;
        }

        private static void OnEvent(EventData data)
        {
            try
            {
                if (data.Code == EvSpawn)
                {
                    // Only the host places cushions.
                    Player master = PhotonNetwork.MasterClient;
                    // Layouts are accepted only from the current master client.
                    if (master == null || data.Sender != master.ActorNumber) return;
                    object[] payload = (object[])data.CustomData;
                    _pendingToken = (int)payload[0];
                    _pendingCoords = (float[])payload[1];
                    _pendingTime = Time.time;
                    // The next Tick sees _spawned false and spawns the stored layout, provided it
                    // arrives within 180 s.
                    _spawned = false;
                    // Old cushions are removed at once so they cannot be stepped on while the new
                    // layout waits to spawn.
                    ClearCushions();
                }
                else if (data.Code == EvStep)
                {
                    object[] payload = (object[])data.CustomData;
                    HandleStep((int)payload[0], (int)payload[1]);
                }
            }
            catch (Exception e) { WhoopeePlugin.Log.LogWarning("Event error: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Assets

        private static void BuildTexture()
        {
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's own size.
            // If the resource is missing, the texture stays 2×2.
            _texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("whoopee.png"))
            {
                if (s == null) { WhoopeePlugin.Log.LogError("Embedded whoopee.png not found."); }
                else
                {
                    byte[] bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    ImageConversion.LoadImage(_texture, bytes);
                }
            }
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.filterMode = FilterMode.Bilinear;
            _texture.anisoLevel = 4;

            // Sprites/Default is unlit with alpha blending. The Standard fallback is switched to
            // cutout by hand: keyword, blend factors and alpha-test queue.
            Shader shader = Shader.Find("Sprites/Default");
            bool unlit = shader != null;
            if (!unlit) shader = Shader.Find("Standard");

            _material = new Material(shader);
            _material.mainTexture = _texture;
            _material.color = new Color(0.8f, 0.8f, 0.8f, 1f);
            if (!unlit)
            {
                _material.SetFloat("_Mode", 1f); // cutout
                _material.SetInt("_SrcBlend", (int)BlendMode.One);
                _material.SetInt("_DstBlend", (int)BlendMode.Zero);
                _material.SetInt("_ZWrite", 1);
                _material.EnableKeyword("_ALPHATEST_ON");
                _material.renderQueue = (int)RenderQueue.AlphaTest;
                _material.SetFloat("_Cutoff", 0.5f);
                _material.SetFloat("_Glossiness", 0f);
            }
        }

        /// <summary>
        /// A 1m-wide quad that lies flat, sized from the image so the PNG's
        /// empty margins stay empty.
        /// </summary>
        private static void BuildMesh()
        {
            // Depth follows the image, with the half-width fixed at 0.5: an image with height
            // 1.125 times its width gives a 1 × 1.125 m quad. 1.125 is used only when the texture
            // has no width.
            float aspect = (_texture != null && _texture.width > 0)
                ? (float)_texture.height / _texture.width
                : 1.125f;
            float hw = 0.5f;
            float hh = 0.5f * aspect;

            _mesh = new Mesh { name = "WhoopeeQuad" };
            _mesh.vertices = new Vector3[]
            {
                new Vector3(-hw, 0f, -hh),
                new Vector3(-hw, 0f,  hh),
                new Vector3( hw, 0f,  hh),
                new Vector3( hw, 0f, -hh),
            };
            _mesh.uv = new Vector2[]
            {
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0),
            };
            _mesh.normals = new Vector3[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // Double-sided so it stays visible from either side.
            _mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            _mesh.RecalculateBounds();
        }

        private static void BuildClips()
        {
            _clips = new AudioClip[3];
            // Three variants differing in length, pitch and noise seed. A fixed seed makes the
            // noise the same on every call.
            _clips[0] = MakeFart("whoopee1", 0.85f, 1.0f, 11);
            _clips[1] = MakeFart("whoopee2", 1.10f, 1.25f, 23);
            _clips[2] = MakeFart("whoopee3", 0.65f, 0.80f, 37);
        }

        /// <summary>
        /// A procedural whoopee: a sputtering low-frequency "motor" signal
        /// mixed with air noise, with an amplitude envelope. Reads as a fart,
        /// needs no asset files, and is mono so the game's spatial blend works.
        /// </summary>
        private static AudioClip MakeFart(string name, float duration, float pitch, int seed)
        {
            const int rate = 44100;
            // Sample count is rate × duration: 0.85 s gives 37485 samples.
            int n = (int)(rate * duration);
            float[] data = new float[n];
            System.Random rng = new System.Random(seed);

            double phase = 0;
            float smoothNoise = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // The base pitch falls from 210 Hz × pitch at the start toward 60 Hz × pitch, then
                // a wobble of ±18% is applied.
                float freq = (60f + 150f * Mathf.Exp(-t * 2.2f)) * pitch;
                freq *= 1f + 0.18f * Mathf.Sin(Mathf.PI * 2f * (24f + 9f * Mathf.Sin(t * 6f)) * t);
                phase += Math.PI * 2.0 * freq / rate;
                // Accumulated phase is turned into a sawtooth between -1 and 1.
                float saw = (float)(phase / (Math.PI * 2.0) % 1.0) * 2f - 1f;
                float air = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Chop it into the bursts a whoopee cushion actually does.
                float burst = 0.55f + 0.45f * Mathf.Sign(
                    Mathf.Sin(Mathf.PI * 2f * (30f + 12f * Mathf.Sin(t * 5f)) * t));
                float raw = (saw * 0.7f + air * 0.3f) * burst;
                // One-pole smoothing; each sample moves 35% of the way toward the raw value.
                smoothNoise = smoothNoise + (raw - smoothNoise) * 0.35f; // low-pass

                // A 25 ms fade-in and a 300 ms fade-out keep the clip from clicking at either end.
                float env = Mathf.Clamp01(t / 0.025f) * Mathf.Clamp01((duration - t) / 0.30f);
                data[i] = smoothNoise * env * 0.9f;
            }

            // Mono and not streamed, so SetData can fill it straight from the array.
            AudioClip clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static void PlaySqueak(Vector3 position)
        {
            if (_clips == null) return;
            AudioClip clip = _clips[UnityEngine.Random.Range(0, _clips.Length)];
            // Plays 0.2 m above the floor with volume clamped to 0–1 and a 40 m range, which
            // ModAudio turns into a falloff multiple.
            ModAudio.Play(clip, null, position + Vector3.up * 0.2f,
                Mathf.Clamp01(WhoopeePlugin.SoundVolume.Value), 40f);
        }
    }
}
