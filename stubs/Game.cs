// Stands in for the game's own types that the plugin uses: items, their database and actions, and the local character.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class ItemUIData
{
    public string itemName = "";
    public bool canThrow;
    public bool canPocket;
    public bool hasMainInteract;
    public bool canDrop;
    public bool canBackpack;
    public bool hasSecondInteract;
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public Rigidbody rig;
    public bool mustUseOnFriend;
    public bool canUseOnFriend;
    public int totalUses;
    public float usingTimePrimary;
    public bool showUseProgress;
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = new Renderer[0];

    // Patched by the plugin, so no caller may inline it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => UIData.itemName;
}

public class ItemDatabase
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

public class ItemActionBase : MonoBehaviour
{
}

public class ItemComponent : MonoBehaviour
{
}

public class Action_Consume : ItemActionBase
{
    public bool OnCastFinished;
}

public class CharacterData
{
    public bool isGrounded;
    public bool dead;
    public bool passedOut;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isCrouching;
    public Vector3 groundedForward;
    public Vector3 groundPos;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterData data = new CharacterData();
}

public class CharacterMovement : MonoBehaviour
{
    public Character character;

    // The game calls this every frame with the player's crouch input; the plugin patches it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCrouch(bool crouch) => character.data.isCrouching = crouch;
}
