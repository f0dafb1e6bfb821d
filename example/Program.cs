// The host's part around the plug-in, to try it out: what the mod loader, the engine and the game
// do. Start it as host or client on a port, then give it commands on standard input (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BarberAdjusted;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

// Runs the plug-in outside the game as one side of a loopback session, with this file playing the
// game's part by hand. It builds the round with four player slots mapped to client ids 0 to 3 and
// starts the network. On the host it registers a handler that moves a client's player to the
// position that client reports. Each line from standard input is one command, and commands that
// need time to pass call Frame. Frame advances game time, delivers network messages, updates every
// Barber and keeps the can spraying. Bad numbers, missing words and unknown Barber ids are printed
// and the loop goes on; end of input shuts the network down.
const string PositionMsg = "Example.PlayerPosition";   // client -> host: where its player stands
// Any first argument other than "host" starts a client; a missing argument or a port outside
// 0..65535 throws here, before the command loop and its error handling.
bool host = args[0] == "host";
ushort port = ushort.Parse(args[1]);

// The mod loader creates the plug-in; the game creates the round, four player slots and the network.
new GameObject("BarberAdjusted").AddComponent<Plugin>();
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
round.collidersAndRoomMaskAndDefault = 1;   // the default layer; players stand on layer 3
round.allPlayerScripts = new PlayerControllerB[4];
for (int i = 0; i < 4; i++)
{
    round.allPlayerScripts[i] = Scene.Player("Player" + i);
    // Client id i owns slot i, so the host (id 0) and the first three clients each get a player.
    round.ClientPlayerList[(ulong)i] = i;
}
var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
if (host) net.StartHost(port); else net.StartClient(port);
Console.WriteLine($"Started as {args[0]} on 127.0.0.1:{port}, client id {net.LocalClientId}.");
if (host)
    net.CustomMessagingManager.RegisterNamedMessageHandler(PositionMsg, (sender, reader) =>
    {
        reader.ReadValueSafe(out float x);
        reader.ReadValueSafe(out float z);
        round.allPlayerScripts[round.ClientPlayerList[sender]].transform.position = new Vector3(x, 0f, z);
    });
// The host's client id is 0 and clients are numbered from 1, so each side drives the slot matching
// its own id.
var local = round.allPlayerScripts[net.LocalClientId];
local.ConnectClientToPlayerObject();
// One can, held by the local player, with a single paint material whose colour the "can" command
// changes.
var can = new GameObject("SprayCan").AddComponent<SprayPaintItem>();
var paint = new Material(new Shader("Particles"));
can.particleMats = new[] { paint };
can.playerHeldBy = local;

// Barbers by the id given to the "barber" command; a repeated id replaces the earlier Barber in
// this map.
var barbers = new Dictionary<ulong, ClaySurgeonAI>();
// A game time, not a duration: Frame keeps calling TrySpraying while Time.time is below it.
float sprayUntil = 0f;
string line;
while ((line = Console.ReadLine()) != null)
{
    // A null separator array splits on any whitespace, so extra spaces between words are ignored.
    string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "barber":
            {
                ulong id = ulong.Parse(w[1]);
                barbers[id] = Scene.Barber(id, new Vector3(F(w[2]), 0f, F(w[3])), net);
                break;
            }
            case "player":
            {
                float x = F(w[1]), z = F(w[2]);
                local.transform.position = new Vector3(x, 0f, z);
                // The host has moved its own player already; only a client has to tell the host.
                if (host) break;
                // Exactly two 4-byte floats fit in the 8-byte buffer; the host's handler reads
                // them back in the same order, x then z.
                using var msg = new FastBufferWriter(8, Allocator.Temp);
                msg.WriteValueSafe(in x);
                msg.WriteValueSafe(in z);
                net.CustomMessagingManager.SendNamedMessage(PositionMsg, NetworkManager.ServerClientId, msg, NetworkDelivery.Reliable);
                break;
            }
            case "beat":
                Barber(w[1]).DanceBeat();
                break;
            case "move":
                Barber(w[1]).transform.position = new Vector3(F(w[2]), 0f, F(w[3]));
                // One frame after the jump lets the Barber's Update see the whole move in 1/60 s;
                // for example 0.1 m becomes a speed of 6 m/s.
                Frame();
                break;
            case "touch":
                Barber(w[1]).OnCollideWithPlayer(local.GetComponent<Collider>());
                Console.WriteLine(local.isPlayerDead ? "The Barber killed the player." : "The player was spared.");
                break;
            case "can":
                // "can weed" turns the can into weed killer; any other word is read as the red
                // part of a colour, followed by green and blue.
                can.isWeedKillerSprayBottle = w[1] == "weed";
                if (!can.isWeedKillerSprayBottle) paint.SetColor("_BaseColor", new Color(F(w[1]), F(w[2]), F(w[3])));
                break;
            case "spray":
            {
                Transform cam = local.gameplayCamera.transform;
                // Points the camera straight at the Barber so the spray sent from Frame travels
                // toward it.
                cam.forward = (Barber(w[1]).transform.position - cam.position).normalized;
                // The spraying happens in later frames, so a "wait" is needed for it to have any
                // effect.
                sprayUntil = Time.time + F(w[2]);
                break;
            }
            case "wait":
                // Seconds become whole frames: "wait 0.5" runs round(30) = 30 frames, and a zero
                // or negative time runs none.
                for (int n = (int)Math.Round(F(w[1]) * 60f); n > 0; n--) Frame();
                break;
            case "show":
            {
                ClaySurgeonAI b = Barber(w[1]);
                Material m = b.thisMaterial;
                AudioSource warn = Scene.WarningSource(b);
                // Reads back the Barber's material and its warning source; a null source is
                // reported as a warning that never played.
                Console.WriteLine($"Barber {w[1]}: colour {m.GetColor("_BaseColor")}, " +
                    (m.GetTexture("_BaseColorMap") == Texture2D.whiteTexture ? "flat paint" : "own texture") +
                    $", alpha cut-off {m.GetFloat("_AlphaCutoff"):0.00}; warning " +
                    (warn == null ? "never played" : $"{(warn.isPlaying ? "playing" : "not playing")}, pitch {warn.pitch:0.00}, from {warn.time:0.00} s, volume {warn.volume:0.00}") +
                    $"; player {(local.isPlayerDead ? "dead" : "alive")}");
                break;
            }
            default:
                Console.WriteLine($"Unknown command: {w[0]}");
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is KeyNotFoundException)
    {
        Console.WriteLine($"Bad command '{line}': {e.Message}");
    }
}
net.Shutdown();

// One frame of the engine, 60 a second, slept in real time so that host and client keep step.
void Frame()
{
    // Integer division sleeps 16 ms, while game time still advances by exactly 1/60 s.
    Thread.Sleep(1000 / 60);
    Time.deltaTime = 1f / 60f;
    Time.time += Time.deltaTime;
    // Messages come first, so positions sent by clients are in place before the Barbers update and
    // before the can sprays.
    net.Update();
    foreach (ClaySurgeonAI b in barbers.Values) b.Update();
    if (Time.time < sprayUntil) can.TrySpraying();
}

// An unknown id throws KeyNotFoundException, which the command loop reports.
ClaySurgeonAI Barber(string id) => barbers[ulong.Parse(id)];

// The invariant culture makes "1.5" parse the same on any system locale.
static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
