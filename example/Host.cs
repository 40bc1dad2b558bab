// The host's part, as the mod loader and the game do it: a level, the local character, items, a keyboard, a room and frames.
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace PoopMod.Example;

public sealed class Host
{
    public Host()
    {
        Shader.available.Clear();
        Shader.available.Add("Universal Render Pipeline/Lit");
        Resources.folders.Clear();
        AddBox(new GameObject("Ground"), new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        var body = new GameObject("Player");
        Character = body.AddComponent<Character>();
        Character.data.isGrounded = true;
        Character.data.groundedForward = Vector3.forward;
        Character.localCharacter = Character;
        Movement = body.AddComponent<CharacterMovement>();
        Movement.character = Character;
        AddBox(body, new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.5f));
        SingletonAsset<ItemDatabase>.Instance = Database;
        AddItem(3, "Rope", false);
        AddItem(7, "Apple", true);
        AddItem(9, "Bandage", true).mustUseOnFriend = true;
        Keyboard.current = new Keyboard();
        PhotonNetwork.PrefabPool = new DefaultPool();
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("offline");
        Time.frameCount = 0;
        Time.time = Time.unscaledTime = 0f;
    }

    public Character Character { get; }
    public CharacterMovement Movement { get; }
    public ItemDatabase Database { get; } = new ItemDatabase();
    public GameObject Manager { get; private set; } = null!;

    public Item? Spawned => Object.FindObjectsOfType<Item>().FirstOrDefault();

    public static BoxCollider AddBox(GameObject owner, Vector3 center, Vector3 size)
    {
        var box = owner.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    // The game's items are inactive prefabs with a body, a model with a skinned part, and an action.
    public Item AddItem(ushort id, string name, bool throwable)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var item = prefab.AddComponent<Item>();
        item.itemID = id;
        item.UIData.itemName = name;
        item.UIData.canThrow = item.UIData.canPocket = throwable;
        item.rig = prefab.AddComponent<Rigidbody>();
        var mesh = new Mesh { name = name };
        prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
        item.mainRenderer = prefab.AddComponent<MeshRenderer>();
        var skin = new GameObject(name + " Skin");
        skin.transform.SetParent(prefab.transform, false);
        var skinned = skin.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = mesh;
        item.addtlRenderers = new Renderer[] { skinned };
        prefab.AddComponent<Action_Consume>();
        Database.itemLookup[id] = item;
        return item;
    }

    // As the loader: a manager object, with the plugin added to it.
    public PoopPlugin Load()
    {
        Manager = new GameObject("BepInEx_Manager");
        return Manager.AddComponent<PoopPlugin>();
    }

    // A frame at 60 a second: time moves on, the game sets the crouch from the player's input (none), then the plugin updates.
    public void Frame(Key press = Key.None)
    {
        Time.frameCount++;
        Time.time = Time.unscaledTime = Time.frameCount / 60f;
        if (press != Key.None)
        {
            Keyboard.current.Press(press);
        }
        Movement.SetCrouch(false);
        Manager.SendMessage("Update");
    }

    public void Run(float seconds, Key press = Key.None)
    {
        for (var frame = 0; frame < (int)(seconds * 60f + 0.5f); frame++)
        {
            Frame(frame == 0 ? press : Key.None);
        }
    }

    // Unloads the plugin with the level, so the next host starts from nothing.
    public void Dispose()
    {
        foreach (var gameObject in Object.FindObjectsOfType<GameObject>())
        {
            Object.Destroy(gameObject);
        }
    }
}
