// Stand-in for the game's own classes that the plug-in reads or patches. Each patched method is
// declared once on its class and kept from inlining, so that Harmony finds and patches it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public bool isPlayerDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() { GameNetworkManager.Instance.localPlayerController = this; }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() { Instance = this; }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault;
    private void Awake() { Instance = this; }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public AudioSource creatureSFX, creatureVoice;
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

// The Barber.
public class ClaySurgeonAI : EnemyAI
{
    public float jumpTime = 0.3f;   // how long a dash lasts
    public Material thisMaterial;

    private void Awake()
    {
        thisMaterial = new Material(new Shader("HDRP/Lit")) { name = "ClaySurgeon" };
        thisMaterial.SetColor("_BaseColor", new Color(0.8f, 0.75f, 0.7f));
        thisMaterial.SetTexture("_BaseColorMap", new Texture { name = "ClaySurgeonSkin" });
        thisMaterial.SetFloat("_AlphaCutoff", 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { SetVisibility(); }

    // The "vwomp" pulse that starts a dash.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DanceBeat() { if (creatureSFX != null) creatureSFX.Play(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
        if (player != null && !isEnemyDead) player.isPlayerDead = true;
    }

    // Seen from afar the Barber fades away: the farther the local player, the higher the cut-off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisibility()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null) return;
        thisMaterial.SetFloat("_AlphaCutoff", Mathf.Clamp01((Vector3.Distance(local.transform.position, transform.position) - 4f) / 8f));
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
}

public class SprayPaintItem : GrabbableObject
{
    public bool isWeedKillerSprayBottle;
    public int sprayCanMatsIndex;
    public Material[] particleMats, sprayCanMats;

    // Whether a spray came out: only a can in a hand sprays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TrySpraying() { return playerHeldBy != null; }
}
