/*
 * Adjusts the Barber enemy (ClaySurgeonAI) through Harmony patches in three ways. A touch is
 * handed to the game only during or just after a dash. A nearby player hears a scissor warning
 * timed to end at the next expected dash. Spray paint tints a Barber and, once it is fully
 * painted, keeps it visible for a while. Per-Barber data lives in a weak table that the Update and
 * DanceBeat postfixes fill and the collision, visibility and warning code read. Gameplay settings
 * come from the host: each client asks for them when a new connection appears, using local config
 * until they arrive, and only the host adds up paint and sends the result to the other clients.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BarberAdjusted
{
    [BepInPlugin("BarberAdjusted", "BarberAdjusted", "0.2.1")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// The six entries described as host settings are sent to clients by OnSettingsRequest; the
        /// four warning entries are only ever read locally.
        /// </summary>
        internal static ConfigEntry<bool> SafeWhenStill;
        internal static ConfigEntry<float> DangerGrace;
        internal static ConfigEntry<float> MoveThreshold;
        internal static ConfigEntry<bool> PaintEnabled;
        internal static ConfigEntry<float> PaintSecondsToFull;
        internal static ConfigEntry<float> PaintVisibleSeconds;
        internal static ConfigEntry<bool> WarningSound;
        internal static ConfigEntry<float> WarningDistance;
        internal static ConfigEntry<float> WarningVolume;
        internal static ConfigEntry<float> MinPauseForWarning;

        private const string SettingsRequestMsg = "BarberAdjusted.SettingsRequest";       // client -> host, "send me the settings"
        private const string SettingsMsg = "BarberAdjusted.Settings";                     // host -> clients
        private const string SprayMsg = "BarberAdjusted.Spray";                           // spraying client -> host (one tick)
        private const string PaintStateMsg = "BarberAdjusted.Paint";                      // host -> clients
        private static CustomMessagingManager registeredFor;   // messages are per network connection, so watch for new ones
        private static bool hasHost;                            // true once the host's settings arrive
        // Host's settings (synced over the network). Only the host's copy is used for gameplay.
        private static bool hSafe, hPaint;
        /// <summary>
        /// Filled by OnSettings in the same order OnSettingsRequest writes them.
        /// </summary>
        private static float hGrace, hMove, hToFull, hVisible;
        /// <summary>
        /// On the host itself hasHost stays false, because only clients send the settings request,
        /// so the host reads its own config entries through these properties.
        /// </summary>
        private static bool Safe => hasHost ? hSafe : SafeWhenStill.Value;
        private static float Grace => hasHost ? hGrace : DangerGrace.Value;
        private static float Move => hasHost ? hMove : MoveThreshold.Value;
        private static bool Paint => hasHost ? hPaint : PaintEnabled.Value;
        /// <summary>
        /// The SprayTick floor keeps the division in HostAddSpray finite. At that floor, a single
        /// spray tick paints fully.
        /// </summary>
        private static float ToFull => Mathf.Max(SprayTick, hasHost ? hToFull : PaintSecondsToFull.Value);
        /// <summary>
        /// Floored at one second so the visible time and the partial-paint wear-off period are
        /// never zero or negative.
        /// </summary>
        private static float VisibleTime => Mathf.Max(1f, hasHost ? hVisible : PaintVisibleSeconds.Value);

        // Vanilla private fields.
        private static readonly FieldInfo JumpTimeField = AccessTools.Field(typeof(ClaySurgeonAI), "jumpTime");
        private static readonly FieldInfo MaterialField = AccessTools.Field(typeof(ClaySurgeonAI), "thisMaterial");
        // For reading the sprayed colour off the can.
        private static readonly FieldInfo WeedKillerField = AccessTools.Field(typeof(SprayPaintItem), "isWeedKillerSprayBottle");
        private static readonly FieldInfo MatsIndexField = AccessTools.Field(typeof(SprayPaintItem), "sprayCanMatsIndex");
        private static readonly FieldInfo ParticleMatsField = AccessTools.Field(typeof(SprayPaintItem), "particleMats");
        private static readonly FieldInfo CanMatsField = AccessTools.Field(typeof(SprayPaintItem), "sprayCanMats");
        /// <summary>
        /// One instance per Barber, created with the defaults below on first use. Beat, movement
        /// and warning fields are local to each machine. Amount, PaintColor, VisibleUntil and
        /// LastSprayed are decided on the host and overwritten on clients by OnPaintState.
        /// </summary>
        private class BarberState
        {
            public float LastBeat, PrevBeat;          // when the last two dash pulses happened (per Barber, shared by all players)
            /// <summary>
            /// Starting at -10 keeps a new Barber from falling inside IsDashing's 0.1 s just-moved
            /// window.
            /// </summary>
            public float LastMoved = -10f;      // when it last moved quickly
            public Vector3 LastPos;
            public bool HasPos;
            public AudioSource Warn;
            /// <summary>
            /// -1 differs from any recorded beat time, so the first real beat can be warned for.
            /// </summary>
            public float WarnedBeat = -1f;      // last dash a warning was played for
            public float Amount;                // 0 = unpainted, 1 = fully covered
            public Color PaintColor;
            public float VisibleUntil;          // time until the fade is complete (0 = not painted)
            public float LastSprayed;
            public float LastBroadcast;
            /// <summary>
            /// SavedLook means the original colour and texture have been captured; LookChanged
            /// means the material is currently altered and must be restored when paint reaches
            /// zero.
            /// </summary>
            public bool SavedLook, LookChanged;
            public Color OrigColor;
            public string ColorProp;
            public Texture OrigTex;
            public string TexProp;
        }
        /// <summary>
        /// Weak keys let a destroyed Barber's state be collected along with it; entries are never
        /// removed explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<ClaySurgeonAI, BarberState> States = new ConditionalWeakTable<ClaySurgeonAI, BarberState>();
        /// <summary>
        /// Each spray message or direct host call counts as this many seconds of spraying in
        /// HostAddSpray.
        /// </summary>
        private const float SprayTick = 0.1f;        // one network message per this while spraying
        private const float FadeSeconds = 15f;       // seconds over which the painted visibility fades out

        void Awake()
        {
            Log = Logger;
            // Hides the plugin's object from the hierarchy and keeps it out of scene saving.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Settings are bound before any patch is applied, so every patched method finds its
            // config entries already in place.
            SafeWhenStill = Config.Bind("Safe when still", "SafeWhenStill", true,
                "If true, the Barber only kills while it is dashing. When it stands still you can walk into and through it. (Host setting)");
            DangerGrace = Config.Bind("Safe when still", "DangerGrace", 0.15f,
                "Extra seconds after each dash during which the Barber can still kill (covers network lag). (Host setting)");
            MoveThreshold = Config.Bind("Safe when still", "MoveThreshold", 0.5f,
                "If the Barber moves faster than this (meters per second) on your screen, it counts as dashing. (Host setting)");
            WarningSound = Config.Bind("Snip warning", "WarningSound", true,
                "If true, you hear speeding-up scissors when you are close to a still Barber, ending right when it dashes. (Your own setting)");
            WarningDistance = Config.Bind("Snip warning", "WarningDistance", 6f,
                new ConfigDescription("How close (in meters) you must be to a still Barber to hear the warning. (Your own setting)",
                    new AcceptableValueRange<float>(3f, 10f)));
            WarningVolume = Config.Bind("Snip warning", "WarningVolume", 0.9f,
                new ConfigDescription("How loud the warning is (0 to 1). (Your own setting)",
                    new AcceptableValueRange<float>(0f, 1f)));
            MinPauseForWarning = Config.Bind("Snip warning", "MinPauseForWarning", 1f,
                "The warning only plays when the Barber's dashes are at least this many seconds apart. Late in the day it barely stops, so a warning would be useless. (Your own setting)");
            PaintEnabled = Config.Bind("Spray paint", "PaintEnabled", true,
                "If true, spraying a Barber changes its colour, and a fully painted Barber stays visible from any distance for a while. (Host setting)");
            PaintSecondsToFull = Config.Bind("Spray paint", "PaintSecondsToFull", 5f,
                "Seconds of spraying (in total, by anyone) needed to paint a Barber completely. (Host setting)");
            PaintVisibleSeconds = Config.Bind("Spray paint", "PaintVisibleSeconds", 120f,
                "How many seconds a fully painted Barber stays visible. Spraying it again restarts the time. Partial paint wears off after the same time without spraying. (Host setting)");
            // Each patch goes through PatchMethod on its own, so a game method that cannot be
            // found disables only the feature that depends on it.
            var harmony = new Harmony("BarberAdjusted");
            PatchMethod(harmony, typeof(ClaySurgeonAI), "Update", null, "UpdatePostfix");
            PatchMethod(harmony, typeof(ClaySurgeonAI), "DanceBeat", null, "DanceBeatPostfix");
            PatchMethod(harmony, typeof(ClaySurgeonAI), "OnCollideWithPlayer", "CollidePrefix", null);
            PatchMethod(harmony, typeof(ClaySurgeonAI), "SetVisibility", null, "SetVisibilityPostfix");
            PatchMethod(harmony, typeof(SprayPaintItem), "TrySpraying", null, "TrySprayingPostfix");
            PatchMethod(harmony, typeof(PlayerControllerB), "ConnectClientToPlayerObject", null, "ConnectPostfix");
            // Runs as a coroutine on this plugin object; until it finishes, warningClip is null
            // and WarningTick does nothing.
            StartCoroutine(LoadWarningClip());
            Log.LogInfo("BarberAdjusted loaded.");
        }

        /// <summary>
        /// Prefix and postfix are names of static methods on Plugin; a null name leaves that side
        /// of the method unpatched.
        /// </summary>
        private static void PatchMethod(Harmony harmony, System.Type type, string methodName, string prefix, string postfix)
        {
            var method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                Log.LogError($"Could not find {type.Name}.{methodName} - this part of the mod will not work.");
                return;
            }
            harmony.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
            Log.LogInfo($"Patched {type.Name}.{methodName}");
        }

        // === The Barber's dash pulse ===
        // DanceBeat is the method that plays the Barber's "vwomp" pulse.
        internal static void DanceBeatPostfix(ClaySurgeonAI __instance)
        {
            // Pulses from a stunned Barber are not recorded, so they neither open a danger window
            // nor count toward warning timing.
            if (__instance.stunNormalizedTimer > 0f) return;
            var s = States.GetOrCreateValue(__instance);
            if (Time.time - s.LastBeat < 0.05f) return;   // ignore duplicate calls for the same pulse
            // Shifting the previous beat keeps the last two pulse times; their difference is the
            // pause WarningTick predicts with.
            s.PrevBeat = s.LastBeat;
            s.LastBeat = Time.time;
        }

        /// <summary>
        /// Reads the game's dash duration for this Barber, using 0.25 s when the field is missing
        /// or cannot be read.
        /// </summary>
        private static float JumpTime(ClaySurgeonAI b)
        {
            try { return JumpTimeField != null ? (float)JumpTimeField.GetValue(b) : 0.25f; }
            catch { return 0.25f; }
        }

        // Is the Barber dashing at this moment (for the local player's screen)?
        private static bool IsDashing(ClaySurgeonAI b, BarberState s)
        {
            float t = Time.time;
            // With the 0.25 s fallback dash time and the default 0.15 s grace, a touch counts as a
            // dash for 0.4 s after each pulse.
            if (s.LastBeat > 0f && t - s.LastBeat < JumpTime(b) + Grace) return true;
            if (t - s.LastMoved < 0.1f) return true;   // it also counts as a dash if it just visibly moved
            return false;
        }

        // === Touch rule ===
        // Return true to let the game handle the touch (a dash), false to ignore it.
        internal static bool CollidePrefix(ClaySurgeonAI __instance)
        {
            // Harmony skips the original collision handler when a prefix returns false, so the
            // game's touch handling runs only while IsDashing holds or the rule is switched off;
            // any exception falls back to vanilla behaviour.
            try
            {
                if (!Safe) return true;
                return IsDashing(__instance, States.GetOrCreateValue(__instance));
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Touch check failed, using normal game behaviour: " + e.Message);
                return true;
            }
        }

        internal static void UpdatePostfix(ClaySurgeonAI __instance)
        {
            if (__instance == null) return;

            // Runs every frame for every Barber but returns at once unless the
            // CustomMessagingManager has changed, so handlers are registered once per connection.
            EnsureHandlers();

            var s = States.GetOrCreateValue(__instance);

            // Detect visible movement.
            Vector3 p = __instance.transform.position;
            // Speed is distance over frame time: 0.02 m in a 0.016 s frame is 1.25 m/s, above the
            // 0.5 m/s default, so LastMoved is stamped. The first frame only records a position,
            // and a zero deltaTime is skipped to avoid dividing by zero.
            if (s.HasPos && Time.deltaTime > 0f && Vector3.Distance(p, s.LastPos) / Time.deltaTime > Move)
                s.LastMoved = Time.time;
            s.LastPos = p;
            s.HasPos = true;

            // The look is applied every frame while painted, and once more to restore it.
            if (s.Amount > 0f || s.LookChanged) PaintTick(__instance, s);

            // Dead Barbers get no warning, but the paint step above still runs so their original
            // look can be restored.
            if (!__instance.isEnemyDead) WarningTick(__instance, s);
        }

        // === Snip warning ===
        private IEnumerator LoadWarningClip()
        {
            // The embedded clip is written to a temporary file because UnityWebRequestMultimedia
            // loads audio from a URI. A failure at either the write or the load leaves warningClip
            // null.
            string dir = Path.Combine(Application.temporaryCachePath, "BarberAdjusted");
            string path = Path.Combine(dir, "SnipWarning.ogg");
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, System.Convert.FromBase64String(EmbeddedSounds.Base64["SnipWarning.ogg"]));
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Could not prepare the warning sound: " + e.Message);
                yield break;
            }
            // The local path is turned into a file URI for the request.
            using (var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("Could not load the warning sound: " + request.error);
                    yield break;
                }
                warningClip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                warningClip.name = "SnipWarning";
                Log.LogInfo($"Warning sound loaded ({warningClip.length:0.00} s).");
            }
        }

        /// <summary>
        /// One clip shared by every Barber, loaded by the coroutine started in Awake.
        /// </summary>
        private static AudioClip warningClip;
        /// <summary>
        /// Global rather than per Barber, so across all Barbers at most one warning starts every
        /// 0.5 s.
        /// </summary>
        private static float lastWarningTime = -10f;

        private static void WarningTick(ClaySurgeonAI b, BarberState s)
        {
            if (!WarningSound.Value || warningClip == null) return;
            // Each beat is warned for at most once: WarnedBeat is set to LastBeat after a play and
            // also after a failed play.
            if (s.LastBeat <= 0f || s.PrevBeat <= 0f || s.WarnedBeat == s.LastBeat) return;

            float pause = s.LastBeat - s.PrevBeat;         // seconds between the last two dashes
            // Pauses longer than 10 s are not used to predict the next dash.
            if (pause < MinPauseForWarning.Value || pause > 10f) return;

            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead) return;
            if (Vector3.Distance(local.transform.position, b.transform.position) > WarningDistance.Value) return;
            // No warning while the Barber is still inside its dash window or has just visibly
            // moved.
            if (IsDashing(b, s)) return;

            // Time left until the next dash is expected, assuming the same pause as last time.
            float remain = s.LastBeat + pause - Time.time;
            // The clip may be slowed to at most 0.6 of normal pitch, so with a 2 s clip a warning
            // can start only once at most about 3.33 s remain.
            if (remain <= 0.25f || remain > warningClip.length / 0.6f) return;   // too little time left, or too much to stretch the clip over
            if (Time.time - lastWarningTime < 0.5f) return;

            try
            {
                AudioSource src = GetWarnSource(b, s);
                // Stops any earlier warning on this Barber's source before restarting it.
                src.Stop();
                src.clip = warningClip;
                src.volume = WarningVolume.Value;
                // If more time is left than the clip lasts, slow it down to fit; otherwise start
                // in mid-clip so it still finishes exactly when the dash lands.
                if (remain >= warningClip.length)
                {
                    // A 2 s clip with 3 s remaining plays at pitch 2/3 from the start; with 1.5 s
                    // remaining it plays at normal pitch from 0.5 s in.
                    src.pitch = warningClip.length / remain;
                    src.time = 0f;
                }
                else
                {
                    src.pitch = 1f;
                    // The clamp keeps the start position at least 0.05 s before the end of the
                    // clip.
                    src.time = Mathf.Clamp(warningClip.length - remain, 0f, warningClip.length - 0.05f);
                }
                src.Play();
                s.WarnedBeat = s.LastBeat;
                lastWarningTime = Time.time;
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Could not play the warning: " + e.Message);
                s.WarnedBeat = s.LastBeat;   // do not retry every tick
            }
        }

        private static AudioSource GetWarnSource(ClaySurgeonAI b, BarberState s)
        {
            // One source per Barber, created on the first warning and reused after that; parenting
            // it to the Barber makes it follow the Barber.
            if (s.Warn != null) return s.Warn;
            var go = new GameObject("BarberAdjustedWarning");
            go.transform.SetParent(b.transform, false);
            go.transform.localPosition = Vector3.up * 1.2f;   // roughly where the scissors are
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            // Fully 3D sound whose volume falls linearly from full at 4 m to silent at 15 m, with
            // no pitch shift from motion.
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            src.maxDistance = 15f;
            // Use the Barber's own mixer group when there is one, so it honours in-game sound sliders.
            var group = b.creatureSFX != null ? b.creatureSFX.outputAudioMixerGroup :
                        (b.creatureVoice != null ? b.creatureVoice.outputAudioMixerGroup : null);
            if (group != null) src.outputAudioMixerGroup = group;
            s.Warn = src;
            return src;
        }

        // === Spray paint ===
        // Colour of the can that was just sprayed.
        private static Color SprayColor(SprayPaintItem can)
        {
            try
            {
                // Uses the can's selected material index, trying the particle materials before the
                // can materials and clamping the index to each array. The first colour property
                // whose channel sum is over 0.05 wins, which skips near-black values, and its
                // alpha is forced to 1.
                int i = MatsIndexField != null ? (int)MatsIndexField.GetValue(can) : 0;
                foreach (FieldInfo f in new[] { ParticleMatsField, CanMatsField })
                {
                    if (f == null) continue;
                    var mats = f.GetValue(can) as Material[];
                    if (mats == null || mats.Length == 0) continue;
                    var m = mats[Mathf.Clamp(i, 0, mats.Length - 1)];
                    if (m == null) continue;
                    foreach (string prop in new[] { "_BaseColor", "_UnlitColor", "_Color", "_TintColor", "_EmissiveColor" })
                    {
                        if (m.HasProperty(prop))
                        {
                            Color c = m.GetColor(prop);
                            if (c.r + c.g + c.b > 0.05f) { c.a = 1f; return c; }
                        }
                    }
                }
            }
            catch (System.Exception e) { Log.LogWarning("Could not read the spray can colour: " + e.Message); }
            // Reached when no field, material or property gives a usable colour, or when reading
            // one throws.
            return new Color(1f, 0.1f, 0.6f);   // neon pink fallback
        }

        // === Paint application (host) ===
        private static void HostAddSpray(ClaySurgeonAI b, Color color)
        {
            // Only the host reaches this, from TrySprayingPostfix when it is the server and from
            // OnSpray, so paint adds up in one place.
            if (!Paint || b == null || b.isEnemyDead) return;
            var s = States.GetOrCreateValue(b);
            float t = Time.time;
            bool wasVisible = s.VisibleUntil > t;
            // A clean Barber takes the first colour outright. After that, each tick moves the
            // colour SprayTick/ToFull of the way toward the new can's colour, so mixing cans
            // shifts it gradually.
            if (s.Amount <= 0f) s.PaintColor = color;
            s.PaintColor = Color.Lerp(s.PaintColor, color, SprayTick / ToFull);
            // With the default 5 s to full, each tick adds 0.1 / 5 = 0.02, so 50 ticks (five
            // seconds at one tick per SprayTick) paint a Barber fully.
            s.Amount = Mathf.Min(1f, s.Amount + SprayTick / ToFull);
            s.LastSprayed = t;
            // Every tick while fully painted restarts the visible timer.
            if (s.Amount >= 1f) s.VisibleUntil = t + VisibleTime;
            if (!wasVisible && s.VisibleUntil > t) Log.LogInfo($"A Barber is fully painted and visible for {VisibleTime} s.");
            // The clients need the new state too: sent at once when the Barber becomes visible,
            // otherwise throttled while spraying.
            if ((!wasVisible && s.VisibleUntil > t) || t - s.LastBroadcast >= 0.2f)
            {
                // Apart from the moment it becomes visible, the state goes out at most every 0.2
                // s, about every second spray tick.
                s.LastBroadcast = t;
                BroadcastPaint(b, s);
            }
        }

        private static void BroadcastPaint(ClaySurgeonAI b, BarberState s)
        {
            // Only the server sends. Its own client id is skipped because the host already holds
            // the state.
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) return;
            float t = Time.time;
            ulong id = b.NetworkObject.NetworkObjectId;
            // Times go out as durations relative to now, because Time.time counts from each
            // machine's own start; OnPaintState turns them back into local times.
            float visLeft = Mathf.Max(0f, s.VisibleUntil - t);
            float sprayedAgo = t - s.LastSprayed;
            foreach (ulong client in net.ConnectedClientsIds)
            {
                if (client == net.LocalClientId) continue;
                // 32 bytes fits the payload, an 8-byte id plus six 4-byte floats. The write order
                // must match the read order in OnPaintState.
                using var w = new FastBufferWriter(32, Allocator.Temp);
                w.WriteValueSafe(in id);
                w.WriteValueSafe(in s.Amount);
                w.WriteValueSafe(s.PaintColor.r);
                w.WriteValueSafe(s.PaintColor.g);
                w.WriteValueSafe(s.PaintColor.b);
                w.WriteValueSafe(in visLeft);
                w.WriteValueSafe(in sprayedAgo);
                net.CustomMessagingManager.SendNamedMessage(PaintStateMsg, client, w, NetworkDelivery.Reliable);
            }
        }

        // === Painting: the look, the fade, and host-side timing ===
        private static void PaintTick(ClaySurgeonAI b, BarberState s)
        {
            // Called from UpdatePostfix on every machine, so clients also clear paint by their own
            // clock between host updates.
            float t = Time.time;
            bool visible = s.VisibleUntil > t;
            if (s.Amount > 0f && !visible)
            {
                // Fully painted time ran out (or partial paint wore off): clean Barber again.
                if (s.Amount >= 1f || t - s.LastSprayed > VisibleTime)
                {
                    // Full paint clears once VisibleUntil passes. Partial paint has no visible
                    // time, so it clears only after VisibleTime without spraying, 120 s by
                    // default.
                    s.Amount = 0f;
                    s.VisibleUntil = 0f;
                }
            }
            // Runs even right after the reset, so the original look is restored in this same call.
            ApplyLook(b, s);
        }

        // The Barber's own material instance.
        private static Material BarberMaterial(ClaySurgeonAI b)
        {
            // Returns null when the field is missing or cannot be read, which turns off every look
            // and fade change for that Barber.
            try { return MaterialField != null ? MaterialField.GetValue(b) as Material : null; }
            catch { return null; }
        }

        /// <summary>
        /// Captures the first colour property and the first texture property the shader has, once
        /// per Barber and before anything is overwritten. A shader with neither leaves ColorProp or
        /// TexProp null, and that part is then never touched.
        /// </summary>
        private static void SaveLook(Material m, BarberState s)
        {
            if (s.SavedLook) return;
            s.SavedLook = true;
            foreach (string prop in new[] { "_BaseColor", "_Color", "_MainColor" })
                if (m.HasProperty(prop)) { s.ColorProp = prop; s.OrigColor = m.GetColor(prop); break; }
            foreach (string prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap", "_MainTexture" })
                if (m.HasProperty(prop)) { s.TexProp = prop; s.OrigTex = m.GetTexture(prop); break; }
        }

        /// <summary>
        /// Static, so the material details are logged once per game run, for the first Barber whose
        /// look is applied.
        /// </summary>
        private static bool loggedMaterial;

        private static void ApplyLook(ClaySurgeonAI b, BarberState s)
        {
            Material m = BarberMaterial(b);
            if (m == null) return;
            SaveLook(m, s);
            if (!loggedMaterial)
            {
                loggedMaterial = true;
                string texes = "";
                try { texes = string.Join(", ", m.GetTexturePropertyNames()); } catch { }
                Log.LogInfo($"Barber material: shader {(m.shader != null ? m.shader.name : "?")}, " +
                    $"colour property {s.ColorProp ?? "NONE"}, texture property {s.TexProp ?? "NONE"}, " +
                    $"fade property {(m.HasProperty("_AlphaCutoff") ? "found" : "NONE")}. All textures: {texes}");
            }

            // Restores the material only if this Barber's material was changed, then leaves it
            // alone until it is painted again.
            if (s.Amount <= 0f)
            {
                if (s.LookChanged)
                {
                    if (s.ColorProp != null) m.SetColor(s.ColorProp, s.OrigColor);
                    if (s.TexProp != null) m.SetTexture(s.TexProp, s.OrigTex);
                    s.LookChanged = false;
                }
                return;
            }

            s.LookChanged = true;
            if (s.Amount >= 1f)
            {
                // Pure paint: texture off, flat colour.
                if (s.TexProp != null) m.SetTexture(s.TexProp, Texture2D.whiteTexture);
                if (s.ColorProp != null) m.SetColor(s.ColorProp, s.PaintColor);
            }
            else
            {
                // Partially painted: the Barber's own texture, tinted part of the way toward the paint
                // colour, so the texture stays readable.
                if (s.TexProp != null) m.SetTexture(s.TexProp, s.OrigTex);
                // The tint stops at 60% of the way to the paint colour; for example, Amount 0.5
                // gives a 30% blend.
                if (s.ColorProp != null) m.SetColor(s.ColorProp, Color.Lerp(s.OrigColor, s.PaintColor, s.Amount * 0.6f));
            }
        }

        // === Fully painted: visible everywhere for a while ===
        internal static void SetVisibilityPostfix(ClaySurgeonAI __instance)
        {
            // Runs after the game's own visibility update and changes only a Barber that has state
            // and visible time left.
            BarberState s;
            if (!States.TryGetValue(__instance, out s)) return;
            float left = s.VisibleUntil - Time.time;
            if (left <= 0f) return;
            Material m = BarberMaterial(__instance);
            if (m == null || !m.HasProperty("_AlphaCutoff")) return;
            // Over the last FadeSeconds the Barber fades out instead of snapping out of existence
            // (the alpha cut-off drops pixels that are more transparent than the cut-off).
            float f = Mathf.Clamp01(left / FadeSeconds);
            // Scales the cut-off the material currently holds by 1 - f. With 15 s or more left, f
            // is 1 and the cut-off becomes 0, so every pixel is drawn; with 7.5 s left it is half
            // the held value.
            float baseCutoff = m.GetFloat("_AlphaCutoff");
            // A cut-off already at 0 is left unchanged.
            if (baseCutoff > 0f) m.SetFloat("_AlphaCutoff", baseCutoff * (1f - f));
        }

        // === The host's settings, and spray messages ===

        // Messages are per network connection: when a save or lobby restarts, handlers registered on the
        // old connection are gone and settings from the old host are stale.
        internal static void ConnectPostfix() { EnsureHandlers(); }

        /// <summary>
        /// Reached from ConnectPostfix and from every Barber Update, whichever comes first once a
        /// manager exists.
        /// </summary>
        private static void EnsureHandlers()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.CustomMessagingManager == null) return;
            CustomMessagingManager cmm = net.CustomMessagingManager;
            // The same manager instance returns here. A new one gets all handlers registered again
            // and drops any cached host settings.
            if (cmm == registeredFor) return;
            registeredFor = cmm;
            hasHost = false;
            cmm.RegisterNamedMessageHandler(SettingsMsg, OnSettings);
            cmm.RegisterNamedMessageHandler(PaintStateMsg, OnPaintState);
            // Every machine, host included, registers the settings and paint-state handlers; only
            // the server also handles settings requests and spray reports.
            if (net.IsServer)
            {
                cmm.RegisterNamedMessageHandler(SettingsRequestMsg, OnSettingsRequest);
                cmm.RegisterNamedMessageHandler(SprayMsg, OnSpray);
            }
            Log.LogInfo("Messages registered (" + (net.IsServer ? "host" : "client") + ").");

            // Clients ask for the host's settings instead of the host broadcasting blindly: a message
            // that is accepted for sending is not necessarily delivered, and only the client knows
            // whether it arrived.
            if (!net.IsServer)
            {
                using var w = new FastBufferWriter(4, Allocator.Temp);
                // The request carries a placeholder int; OnSettingsRequest reads nothing from it.
                w.WriteValueSafe(0);
                cmm.SendNamedMessage(SettingsRequestMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// Replies only to the sender, with the six host settings in the order OnSettings reads
        /// them.
        /// </summary>
        private static void OnSettingsRequest(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            using var w = new FastBufferWriter(64, Allocator.Temp);
            w.WriteValueSafe(SafeWhenStill.Value);
            w.WriteValueSafe(DangerGrace.Value);
            w.WriteValueSafe(MoveThreshold.Value);
            w.WriteValueSafe(PaintEnabled.Value);
            w.WriteValueSafe(PaintSecondsToFull.Value);
            w.WriteValueSafe(PaintVisibleSeconds.Value);
            net.CustomMessagingManager.SendNamedMessage(SettingsMsg, sender, w, NetworkDelivery.Reliable);
        }

        /// <summary>
        /// Only the host sends this message, in reply to this client's own request; the values are
        /// adopted as they arrive.
        /// </summary>
        private static void OnSettings(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out hSafe);
            reader.ReadValueSafe(out hGrace);
            reader.ReadValueSafe(out hMove);
            reader.ReadValueSafe(out hPaint);
            reader.ReadValueSafe(out hToFull);
            reader.ReadValueSafe(out hVisible);
            hasHost = true;
            Log.LogInfo($"Using the host's settings (safe when still: {hSafe}, paint: {hPaint}).");
        }

        /// <summary>
        /// Maps a network object id to the Barber on this machine; returns null if nothing with
        /// that id is spawned or it has no ClaySurgeonAI.
        /// </summary>
        private static ClaySurgeonAI FindBarber(ulong id)
        {
            NetworkManager net = NetworkManager.Singleton;
            NetworkObject no;
            if (net == null || !net.SpawnManager.SpawnedObjects.TryGetValue(id, out no)) return null;
            return no.GetComponent<ClaySurgeonAI>();
        }

        // Host: another player painted this Barber.
        private static void OnSpray(ulong sender, FastBufferReader reader)
        {
            // Reads the id and colour in the order TrySprayingPostfix writes them.
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out float r);
            reader.ReadValueSafe(out float g);
            reader.ReadValueSafe(out float bl);
            ClaySurgeonAI b = FindBarber(id);
            if (b == null) return;
            StartOfRound sor = StartOfRound.Instance;
            // Maps the sender's client id to its player slot so the host can check that player's
            // own position.
            if (sor == null || !sor.ClientPlayerList.TryGetValue(sender, out int idx)) return;
            PlayerControllerB sp = sor.allPlayerScripts[idx];
            if (sp == null || sp.isPlayerDead) return;
            if (Vector3.Distance(sp.transform.position, b.transform.position) > 12f) return;   // generous: client distance already checked
            // This Color constructor sets alpha to 1.
            HostAddSpray(b, new Color(r, g, bl));
        }

        // Client: the Barber's paint state from the host.
        private static void OnPaintState(ulong sender, FastBufferReader reader)
        {
            // Field order matches BroadcastPaint.
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out float amount);
            reader.ReadValueSafe(out float r);
            reader.ReadValueSafe(out float g);
            reader.ReadValueSafe(out float bl);
            reader.ReadValueSafe(out float visLeft);
            reader.ReadValueSafe(out float sprayedAgo);
            ClaySurgeonAI b = FindBarber(id);
            if (b == null) return;
            var s = States.GetOrCreateValue(b);
            float t = Time.time;
            // The host's values replace the local ones outright.
            s.Amount = amount;
            s.PaintColor = new Color(r, g, bl, 1f);
            // Zero means no visible time, matching the VisibleUntil > t checks elsewhere.
            s.VisibleUntil = visLeft > 0f ? t + visLeft : 0f;
            s.LastSprayed = t - sprayedAgo;
        }

        // Client: a spray hit a Barber. Check where you were aiming (camera ray while spraying)
        // and throttle, so spraying does not flood the host with messages.
        internal static void TrySprayingPostfix(SprayPaintItem __instance)
        {
            try
            {
                // Only the local player's own can counts, and at most once per SprayTick.
                if (!Paint || Time.time < nextSprayTime) return;
                if (WeedKillerField != null && (bool)WeedKillerField.GetValue(__instance)) return;   // weed killer does not paint
                PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (local == null || local.gameplayCamera == null || __instance.playerHeldBy != local) return;

                // What you are aiming the can at: the nearest Barber hit by a ray from the gameplay camera,
                // with nothing solid in between.
                Transform cam = local.gameplayCamera.transform;
                Ray ray = new Ray(cam.position, cam.forward);
                ClaySurgeonAI barber = null;
                float barberDist = float.MaxValue;
                // First pass: every layer, triggers included, up to 7 m. It keeps the nearest hit
                // that belongs to a living Barber, found through the collider's collision detector
                // or a parent component.
                foreach (RaycastHit h in Physics.RaycastAll(ray, 7f, ~0, QueryTriggerInteraction.Collide))
                {
                    if (h.distance >= barberDist) continue;   // RaycastAll order is not guaranteed
                    var det = h.collider.GetComponent<EnemyAICollisionDetect>();
                    ClaySurgeonAI hb = det != null ? det.mainScript as ClaySurgeonAI : h.collider.GetComponentInParent<ClaySurgeonAI>();
                    if (hb == null || hb.isEnemyDead) continue;
                    barber = hb;
                    barberDist = h.distance;
                }
                if (barber == null) return;
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null)
                {
                    // Second pass: stops just short of the Barber and ignores triggers. Hits on
                    // the local player's own colliders or on any Barber do not block, but anything
                    // else does.
                    foreach (RaycastHit h in Physics.RaycastAll(ray, barberDist - 0.05f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    {
                        if (h.collider.GetComponentInParent<PlayerControllerB>() == local) continue;
                        if (h.collider.GetComponentInParent<ClaySurgeonAI>() != null) continue;
                        return;   // a wall between the can and the Barber
                    }
                }

                // The throttle is set only after a valid, unblocked aim, so frames that miss do
                // not delay the next hit.
                nextSprayTime = Time.time + SprayTick;
                Color nowColor = SprayColor(__instance);
                ulong id = barber.NetworkObject.NetworkObjectId;
                NetworkManager net = NetworkManager.Singleton;
                if (net == null) return;
                // A host applies the spray directly. A client sends 20 bytes (an 8-byte id and
                // three floats) for OnSpray to check and apply.
                if (net.IsServer)
                {
                    HostAddSpray(barber, nowColor);
                }
                else
                {
                    using var w = new FastBufferWriter(20, Allocator.Temp);
                    w.WriteValueSafe(in id);
                    w.WriteValueSafe(nowColor.r); w.WriteValueSafe(nowColor.g); w.WriteValueSafe(nowColor.b);
                    net.CustomMessagingManager.SendNamedMessage(SprayMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
                }
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Painting the Barber failed: " + e.Message);
            }
        }

        /// <summary>
        /// Static, so one throttle covers every can the local player sprays.
        /// </summary>
        private static float nextSprayTime;
    }
}
