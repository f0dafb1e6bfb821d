// The game's objects around the plug-in, made as the game makes them; the tests make theirs here too.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class Scene
{
    // A player's body on layer 3, with a collider and a camera at eye height.
    public static PlayerControllerB Player(string name)
    {
        var body = new GameObject(name) { layer = 3 };
        var player = body.AddComponent<PlayerControllerB>();
        body.AddComponent<Collider>();
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(body.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        return player;
    }

    // A Barber with its network id and a trigger collider that leads to it; spawned when a network is given.
    public static ClaySurgeonAI Barber(ulong id, Vector3 at, NetworkManager net)
    {
        var body = new GameObject("Barber" + id);
        body.transform.position = at;
        var no = body.AddComponent<NetworkObject>();
        no.NetworkObjectId = id;
        var b = body.AddComponent<ClaySurgeonAI>();
        body.AddComponent<Collider>().isTrigger = true;
        body.AddComponent<EnemyAICollisionDetect>().mainScript = b;
        if (net != null) net.SpawnManager.SpawnedObjects[id] = no;
        return b;
    }

    // The audio source the plug-in adds to a Barber for its warning, or null before the first one.
    public static AudioSource WarningSource(ClaySurgeonAI b) =>
        Array.Find(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.transform.parent == b.transform);
}
