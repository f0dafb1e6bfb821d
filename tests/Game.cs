using System;
using System.IO;
using System.Threading;
using BarberAdjusted;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BarberAdjusted.Tests
{
    // The game around the plug-in, set up as the example does it; the plug-in is loaded once a run.
    internal static class Game
    {
        internal static readonly Plugin Plugin;
        internal static readonly string LoadLog;
        internal static readonly StartOfRound Round;
        internal static readonly PlayerControllerB Local, Other;   // client 0 (this machine) and client 1
        internal static readonly SprayPaintItem Can;
        private static float lane;
        private static ulong nextId;

        static Game()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", "BarberAdjusted.cfg"), "[Snip warning]\n# outside its range\nWarningDistance = 50\n");
            Plugin plugin = null;
            LoadLog = Capture(() => plugin = new GameObject("BarberAdjusted").AddComponent<Plugin>());
            Plugin = plugin;
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Round.collidersAndRoomMaskAndDefault = 1;
            Round.allPlayerScripts = new[] { Local = Scene.Player("Player0"), Other = Scene.Player("Player1") };
            Round.ClientPlayerList[0] = 0;
            Round.ClientPlayerList[1] = 1;
            Local.ConnectClientToPlayerObject();
            Can = new GameObject("SprayCan").AddComponent<SprayPaintItem>();
            Can.particleMats = new[] { new Material(new Shader("Particles")) };
            Can.playerHeldBy = Local;
        }

        internal static string Capture(Action action)
        {
            TextWriter was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        // A Barber z metres in front of the local player, in a lane of its own, some time after the last one.
        internal static ClaySurgeonAI Barber(float z, NetworkManager net = null)
        {
            lane += 100f;
            Time.time += 10f;
            Local.transform.position = new Vector3(lane, 0f, 0f);
            Local.isPlayerDead = false;
            var b = Scene.Barber(++nextId, new Vector3(lane, 0f, z), net);
            Update(b);
            return b;
        }

        internal static void Step(float seconds) { Time.time += seconds; }

        // One frame of the Barber, at the current time.
        internal static void Update(ClaySurgeonAI b)
        {
            Time.deltaTime = 1f / 60f;
            b.Update();
        }

        // Whether the Barber's touch kills the local player; the player stands up again after.
        internal static bool Touch(ClaySurgeonAI b)
        {
            b.OnCollideWithPlayer(Local.GetComponent<Collider>());
            bool killed = Local.isPlayerDead;
            Local.isPlayerDead = false;
            return killed;
        }

        // Aims the local player's camera at the Barber and pulls the trigger of a can of that colour.
        internal static void Spray(ClaySurgeonAI b, Color color)
        {
            Can.particleMats[0].SetColor("_BaseColor", color);
            Transform cam = Local.gameplayCamera.transform;
            cam.forward = (b.transform.position - cam.position).normalized;
            Can.TrySpraying();
        }

        // The plug-in's side is made the singleton, and its player connects.
        internal static NetworkManager Start(ushort port, bool host, bool plugin)
        {
            var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (host) net.StartHost(port); else net.StartClient(port);
            if (!plugin) return net;
            net.SetSingleton();
            Local.ConnectClientToPlayerObject();
            return net;
        }

        internal static void Send(NetworkManager from, string name, ulong to, Action<FastBufferWriter> write)
        {
            using var w = new FastBufferWriter(64, Allocator.Temp);
            write(w);
            from.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.Reliable);
        }

        // Lets the messages in flight arrive.
        internal static void Pump(params NetworkManager[] nets)
        {
            for (int i = 0; i < 20; i++)
            {
                foreach (NetworkManager net in nets) net.Update();
                Thread.Sleep(5);
            }
        }

        internal static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }
    }
}
