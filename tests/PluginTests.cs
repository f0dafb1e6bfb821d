using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BarberAdjusted.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Reaches the plug-in's private static and instance members by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        [Fact]
        public void Loading_binds_the_settings_applies_the_patches_and_loads_the_warning()
        {
            Assert.Equal(10f, Plugin.WarningDistance.Value);   // 50 in the file, clamped to 3..10
            Assert.True(Plugin.SafeWhenStill.Value);
            // Six patched methods; the failed patch below must leave this count unchanged.
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());
            Assert.Contains("Warning sound loaded (2.00 s).", Game.LoadLog);
            // With the default settings, a Barber that has not dashed spares the player.
            Assert.False(Game.Touch(Game.Barber(1f)));

            // A missing patch target is logged and skipped.
            string log = Game.Capture(() => typeof(Plugin).GetMethod("PatchMethod", Private)
                .Invoke(null, new object[] { new Harmony("test"), typeof(ClaySurgeonAI), "Missing", null, "UpdatePostfix" }));
            Assert.Contains("Could not find ClaySurgeonAI.Missing", log);
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());

            // A broken sound file is reported, and the loaded clip is kept.
            string sound = EmbeddedSounds.Base64["SnipWarning.ogg"];
            // 64 zero bytes are no valid Ogg stream, so reloading must fail; the finally block
            // puts the real sound back for the other tests.
            EmbeddedSounds.Base64["SnipWarning.ogg"] = Convert.ToBase64String(new byte[64]);
            try
            {
                log = Game.Capture(() => Game.Plugin.StartCoroutine((IEnumerator)typeof(Plugin).GetMethod("LoadWarningClip", Private).Invoke(Game.Plugin, null)));
                Assert.Contains("Could not load the warning sound: ", log);
            }
            finally { EmbeddedSounds.Base64["SnipWarning.ogg"] = sound; }
            // The failed reload leaves the 2 s clip from the first load in place.
            Assert.Equal(2f, ((AudioClip)typeof(Plugin).GetField("warningClip", Private).GetValue(null)).length, 2);
        }

        [Fact]
        public void A_still_Barber_spares_the_player_and_a_dashing_one_kills()
        {
            var b = Game.Barber(1f);
            Assert.False(Game.Touch(b));
            b.DanceBeat();
            Game.Step(0.4f);   // within jump time 0.3 s + grace 0.15 s
            Assert.True(Game.Touch(b));
            // Now 0.5 s after the pulse, which is past the 0.45 s of jump time and grace, so the
            // touch spares the player again.
            Game.Step(0.1f);
            Assert.False(Game.Touch(b));

            b.transform.position += new Vector3(0f, 0f, 0.1f);   // 6 m/s over one frame
            // One frame sees the whole 0.1 m move, so the Barber counts as dashing without any
            // pulse.
            Game.Update(b);
            Assert.True(Game.Touch(b));
            Game.Step(0.1f);
            Assert.False(Game.Touch(b));

            // A pulse while stunned, and a second call within 0.05 s, are not counted.
            b.stunNormalizedTimer = 1f;
            b.DanceBeat();
            b.stunNormalizedTimer = 0f;
            Assert.False(Game.Touch(b));
            Game.Step(1f);
            b.DanceBeat();
            Game.Step(0.04f);
            b.DanceBeat();
            // Timed from the first pulse this is 0.04 + 0.42 = 0.46 s, past the 0.45 s window, so
            // the player is spared; had the second pulse counted, 0.42 s would still kill.
            Game.Step(0.42f);
            Assert.False(Game.Touch(b));

            // With SafeWhenStill off, even a Barber that has not dashed kills on touch.
            Plugin.SafeWhenStill.Value = false;
            try { Assert.True(Game.Touch(b)); }
            finally { Plugin.SafeWhenStill.Value = true; }
        }

        // Two pulses a pause apart, then a frame some seconds after the second: the warning source, if one played.
        private static AudioSource Warned(ClaySurgeonAI b, float pause, float after)
        {
            b.DanceBeat();
            Game.Step(pause);
            b.DanceBeat();
            Game.Step(after);
            Game.Update(b);
            return Scene.WarningSource(b);
        }

        [Fact]
        public void The_warning_ends_when_the_next_dash_is_due()
        {
            var b = Game.Barber(3f);
            AudioSource src = Warned(b, 2f, 0.5f);   // 1.5 s left of the 2 s clip: starts at 0.5 s
            Assert.True(src.isPlaying);
            Assert.Equal(1f, src.pitch);
            Assert.Equal(0.5f, src.time, 3);
            Assert.Equal(0.9f, src.volume);
            // Stopped by hand, the warning must not start again on a later frame of the same
            // pulse.
            src.Stop();
            Game.Step(0.5f);
            Game.Update(b);
            Assert.False(src.isPlaying);   // once a pulse

            src = Warned(Game.Barber(3f), 3f, 0.5f);   // 2.5 s left: stretched
            Assert.True(src.isPlaying);
            // A 2 s clip over 2.5 s plays at pitch 2 / 2.5 = 0.8, from its start.
            Assert.Equal(0.8f, src.pitch, 3);
            Assert.Equal(0f, src.time);

            Assert.Null(Warned(Game.Barber(3f), 0.5f, 0.46f));   // pause too short
            Assert.Null(Warned(Game.Barber(3f), 11f, 8f));       // pause too long
            // 1 s pause and 0.8 s later leaves only 0.2 s before the next dash.
            Assert.Null(Warned(Game.Barber(3f), 1f, 0.8f));      // too little time left
            Assert.Null(Warned(Game.Barber(11f), 2f, 0.5f));     // too far
            b = Game.Barber(3f);
            // A dead local player gets no warning, even at a distance and timing that would
            // otherwise play one.
            Game.Local.isPlayerDead = true;
            Assert.Null(Warned(b, 2f, 0.5f));
        }

        [Fact]
        public void Spray_paint_colours_the_Barber_keeps_it_visible_and_wears_off()
        {
            NetworkManager host = Game.Start(47811, true, true);
            try
            {
                var b = Game.Barber(6f, host);   // 6 m away: the Barber's own cut-off is 0.25
                Material m = b.thisMaterial;
                Color own = m.GetColor("_BaseColor");
                Texture skin = m.GetTexture("_BaseColorMap");
                var green = new Color(0f, 1f, 0f);
                Game.Spray(b, green);
                Game.Update(b);
                // One tick moves the colour 0.02 × 0.6 = 0.012 of the way to green, while the skin
                // texture and the distance-based cut-off stay as they were.
                Game.AssertColor(Color.Lerp(own, green, 0.02f * 0.6f), m.GetColor("_BaseColor"));
                Assert.Same(skin, m.GetTexture("_BaseColorMap"));
                Assert.Equal(0.25f, m.GetFloat("_AlphaCutoff"), 3);

                // 60 ticks 0.1 s apart make 6 s of spraying, more than the 5 s the settings give
                // for full paint.
                for (int i = 0; i < 60; i++) { Game.Step(0.1f); Game.Can.TrySpraying(); }
                Game.Update(b);
                Game.AssertColor(green, m.GetColor("_BaseColor"));
                // Fully painted, the Barber shows flat paint on a white texture and its cut-off
                // drops to 0, so it stays visible.
                Assert.Same(Texture2D.whiteTexture, m.GetTexture("_BaseColorMap"));
                Assert.Equal(0f, m.GetFloat("_AlphaCutoff"));
                // Paint lasts 120 s and fades over its last 15 s, so 7.5 s before the end the
                // cut-off is half of 0.25, which is 0.125.
                Game.Step(120f - 7.5f);   // halfway through the last 15 s
                Game.Update(b);
                Assert.Equal(0.125f, m.GetFloat("_AlphaCutoff"), 3);
                // 8 s more passes the end, so the Barber's own colour, texture and cut-off return.
                Game.Step(8f);
                Game.Update(b);
                Game.AssertColor(own, m.GetColor("_BaseColor"));
                Assert.Same(skin, m.GetTexture("_BaseColorMap"));
                Assert.Equal(0.25f, m.GetFloat("_AlphaCutoff"), 3);

                // Nothing paints: weed killer, a wall in between, a dead Barber, paint turned off.
                Game.Can.isWeedKillerSprayBottle = true;
                Game.Spray(b, green);
                Game.Can.isWeedKillerSprayBottle = false;
                // The wall stands 3 m in front of the Barber, on the line from the player.
                var wall = new GameObject("Wall").AddComponent<Collider>();
                wall.transform.position = b.transform.position - new Vector3(0f, 0f, 3f);
                Game.Spray(b, green);
                wall.transform.position = new Vector3(0f, -1000f, 0f);
                b.isEnemyDead = true;
                Game.Spray(b, green);
                b.isEnemyDead = false;
                Plugin.PaintEnabled.Value = false;
                try { Game.Spray(b, green); }
                finally { Plugin.PaintEnabled.Value = true; }
                // After all four sprays, the colour must still be the Barber's own.
                Game.Update(b);
                Game.AssertColor(own, m.GetColor("_BaseColor"));
            }
            finally { host.Shutdown(); }
        }

        [Fact]
        public void A_client_uses_the_host_settings_until_a_new_connection()
        {
            // The plug-in as host answers a request with its own settings.
            NetworkManager host = Game.Start(47821, true, true), client = Game.Start(47821, false, false);
            string got = null;
            client.CustomMessagingManager.RegisterNamedMessageHandler("BarberAdjusted.Settings", (sender, r) =>
            {
                r.ReadValueSafe(out bool safe); r.ReadValueSafe(out float grace); r.ReadValueSafe(out float move);
                r.ReadValueSafe(out bool paint); r.ReadValueSafe(out float toFull); r.ReadValueSafe(out float visible);
                got = $"{safe} {grace} {move} {paint} {toFull} {visible}";
            });
            // The request carries one int; the host answers the sender with its settings.
            Game.Send(client, "BarberAdjusted.SettingsRequest", 0, w => w.WriteValueSafe(0));
            Game.Pump(host, client);
            // The order is safe when still, grace, move, paint enabled, time to full paint,
            // visible time.
            Assert.Equal("True 0.15 0.5 True 5 120", got);
            client.Shutdown();
            host.Shutdown();

            // The plug-in as client asks on connecting, then uses the host's values, not its own.
            host = Game.Start(47822, true, false);
            host.CustomMessagingManager.RegisterNamedMessageHandler("BarberAdjusted.SettingsRequest", (sender, r) =>
                Game.Send(host, "BarberAdjusted.Settings", sender, w =>
                {
                    // The host sends "safe when still" as false, so on the client a Barber that
                    // has not dashed must kill.
                    w.WriteValueSafe(false); w.WriteValueSafe(0.15f); w.WriteValueSafe(0.5f);
                    w.WriteValueSafe(true); w.WriteValueSafe(5f); w.WriteValueSafe(120f);
                }));
            client = Game.Start(47822, false, true);
            Game.Pump(host, client);
            var b = Game.Barber(1f);
            // The Barber is still, and the plug-in's own setting would spare the player, so the
            // kill proves the host's values are in use.
            Assert.True(Game.Touch(b));
            client.Shutdown();
            host.Shutdown();

            // A new connection drops them: until its host answers, the client's own apply.
            host = Game.Start(47823, true, false);
            client = Game.Start(47823, false, true);
            Game.Pump(host, client);
            // The same still Barber spares the player: this host does not answer, so the client's
            // own settings apply again.
            Assert.False(Game.Touch(b));
            client.Shutdown();
            host.Shutdown();
        }

        /// <summary>
        /// Sends the host, as the client, one spray tick in pure red on b, after letting 1 s of
        /// game time pass.
        /// </summary>
        private static void SendSpray(NetworkManager client, ClaySurgeonAI b)
        {
            Game.Step(1f);
            Game.Send(client, "BarberAdjusted.Spray", 0, w =>
            {
                w.WriteValueSafe(b.NetworkObject.NetworkObjectId); w.WriteValueSafe(1f); w.WriteValueSafe(0f); w.WriteValueSafe(0f);
            });
        }

        [Fact]
        public void Paint_goes_from_a_client_to_the_host_and_back()
        {
            // The plug-in as host: a client's tick paints the Barber, and its state goes to the clients.
            NetworkManager host = Game.Start(47831, true, true), client = Game.Start(47831, false, false);
            var b = Game.Barber(4f, host);
            // Both players now stand at the same spot, 4 m from the Barber, so the tick from the
            // client comes from close enough.
            Game.Other.transform.position = Game.Local.transform.position;
            int states = 0;
            string state = null;
            client.CustomMessagingManager.RegisterNamedMessageHandler("BarberAdjusted.Paint", (sender, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out float amount);
                r.ReadValueSafe(out float red); r.ReadValueSafe(out float green); r.ReadValueSafe(out float blue);
                state = $"{id} {amount} {red} {green} {blue}";
                states++;
            });
            SendSpray(client, b);
            Game.Pump(host, client);
            Assert.Equal(1, states);
            // The answer carries the Barber's id, an amount of 0.02 from one tick, and the red
            // paint.
            Assert.Equal($"{b.NetworkObject.NetworkObjectId} 0.02 1 0 0", state);

            // Ticks from a dead player, or from one more than 12 m away, are ignored.
            Game.Other.isPlayerDead = true;
            SendSpray(client, b);
            Game.Pump(host, client);
            Game.Other.isPlayerDead = false;
            // 12.5 m from the Barber, past the 12 m limit.
            Game.Other.transform.position = b.transform.position + new Vector3(0f, 0f, 12.5f);
            SendSpray(client, b);
            Game.Pump(host, client);
            // Neither ignored tick produced a state, so the count is still 1.
            Assert.Equal(1, states);
            client.Shutdown();
            host.Shutdown();

            // The plug-in as client: its tick goes to the host, and it shows the state that comes back.
            host = Game.Start(47832, true, false);
            client = Game.Start(47832, false, true);
            b = Game.Barber(4f, client);
            string tick = null;
            host.CustomMessagingManager.RegisterNamedMessageHandler("BarberAdjusted.Spray", (sender, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out float red); r.ReadValueSafe(out float green); r.ReadValueSafe(out float blue);
                tick = $"{sender} {id} {red} {green} {blue}";
            });
            Game.Spray(b, new Color(0f, 0f, 1f));
            Game.Pump(host, client);
            // Sender 1 is the first client's id, and the colour sent is the can's blue.
            Assert.Equal($"1 {b.NetworkObject.NetworkObjectId} 0 0 1", tick);

            Game.Send(host, "BarberAdjusted.Paint", 1, w =>
            {
                w.WriteValueSafe(b.NetworkObject.NetworkObjectId); w.WriteValueSafe(1f);
                // The state sets the full amount in green, followed by two further values.
                w.WriteValueSafe(0f); w.WriteValueSafe(1f); w.WriteValueSafe(0f); w.WriteValueSafe(60f); w.WriteValueSafe(0f);
            });
            Game.Pump(host, client);
            // The host's state takes effect on the client's next frame: full green on the white
            // texture.
            Game.Update(b);
            Game.AssertColor(new Color(0f, 1f, 0f), b.thisMaterial.GetColor("_BaseColor"));
            Assert.Same(Texture2D.whiteTexture, b.thisMaterial.GetTexture("_BaseColorMap"));
            client.Shutdown();
            host.Shutdown();
        }
    }
}
