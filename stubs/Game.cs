// Stand-in for the game: a plain stand-in holding only the types and members that the plug-in
// resolves by reflection and that the example calls.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isInsideFactory;
    }
}

public class StartOfRound
{
    public static StartOfRound Instance { get; set; }

    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}

public class GrabbableObject
{
    public bool isBeingUsed;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;

    // Harmony patches method bodies, so the game's methods that it patches must not be inlined
    // into their callers here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInteractLeftRightOnClient(bool right)
    {
        isBeingUsed = !isBeingUsed;
    }

    // A plain item has no use of its own here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UseItemOnClient(bool buttonDown)
    {
    }
}

public class WalkieTalkie : GrabbableObject
{
    public bool isTransmitting;

    // Push-to-talk: transmits while the button is down and the walkie is on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseItemOnClient(bool buttonDown)
    {
        isTransmitting = buttonDown && isBeingUsed;
    }
}
