/*
 * Adds a single-use, throwable item to the game and lets the local player squat to drop one behind
 * their character. PoopItem clones an existing item into a hidden prefab that shows an embedded
 * mesh, and registers it under a fixed ID in the item database and the Photon prefab pool's
 * resource cache. NamePatch supplies the item's display name. PoopPlugin loads the mesh and
 * material, applies both Harmony patches, and each frame runs a timed squat; CrouchPatch reads the
 * shared static squatting character to force that character to crouch. In online rooms a spawn
 * waits until every active player publishes the same readiness string and the room is closed.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace PoopMod;

/// <summary>
/// Owns the cloned item prefab and its registration, so Register, Spawn and Dispose all act on the
/// same prefab and pool entries.
/// </summary>
internal sealed class PoopItem
{
    private const string PrefabName = "PoopMod_Poop";
    private const string ResourcePath = "0_Items/PoopMod_Poop";
    /// <summary>
    /// Key used both in the item database and in NamePatch; Register refuses to proceed if a
    /// different item already holds it.
    /// </summary>
    private const ushort ItemId = 64001;

    private readonly Mesh mesh;
    private readonly Material material;
    private readonly BepInEx.Logging.ManualLogSource logger;
    /// <summary>
    /// The prefab lives under this inactive root, and registeredPool is kept so Dispose removes the
    /// entry from the same pool it was added to.
    /// </summary>
    private GameObject? prefabRoot;
    private Item? prefab;
    private DefaultPool? registeredPool;

    internal PoopItem(Mesh mesh, Material material, BepInEx.Logging.ManualLogSource logger)
    {
        this.mesh = mesh;
        this.material = material;
        this.logger = logger;
    }

    /// <summary>
    /// Stays null until a template is chosen; it is part of the readiness string, so peers that
    /// picked different templates never match.
    /// </summary>
    internal string? TemplateName { get; private set; }

    /// <summary>
    /// Can be called repeatedly: the first successful call builds the prefab, and later calls only
    /// re-insert the same prefab. Returns false if the pool is not a DefaultPool, if either key is
    /// held by another object, or if no template qualifies.
    /// </summary>
    internal bool Register()
    {
        if (PhotonNetwork.PrefabPool is not DefaultPool pool)
        {
            logger.LogWarning("PoopMod requires PEAK's default item prefab pool.");
            return false;
        }

        var database = SingletonAsset<ItemDatabase>.Instance.itemLookup;
        // An existing entry is acceptable only when it is this prefab; before the prefab exists,
        // any cached object at the resource path counts as a conflict.
        if ((database.TryGetValue(ItemId, out var existing) && existing != prefab) ||
            (pool.ResourceCache.TryGetValue(ResourcePath, out var cachedPrefab) && (prefab == null || cachedPrefab != prefab.gameObject)))
        {
            logger.LogWarning("PoopMod item registration conflicts with another item.");
            return false;
        }

        if (prefab == null)
        {
            var resources = Resources.LoadAll<GameObject>("0_Items");
            // Joins database items with Item components found under "0_Items", keeps those with UI
            // data and a rigidbody (via rig or a component), and Distinct drops items that appear
            // in both sources.
            var candidates = database.Values
                .Concat(resources.Select(asset => asset.GetComponent<Item>()))
                .Where(item => item != null && item.UIData != null && (item.rig != null || item.GetComponent<Rigidbody>() != null))
                .Distinct()
                .ToArray();
            // Items that can be both thrown and pocketed sort first because true ranks above false
            // when descending, then items not restricted to use on friends, then fewer actions and
            // components; the lowest itemID breaks any remaining ties.
            var template = candidates
                .OrderByDescending(item => item.UIData.canThrow && item.UIData.canPocket)
                .ThenBy(item => item.mustUseOnFriend)
                .ThenBy(item => item.GetComponentsInChildren<ItemActionBase>(true).Length)
                .ThenBy(item => item.GetComponentsInChildren<ItemComponent>(true).Length)
                .ThenBy(item => item.itemID)
                .FirstOrDefault();
            if (template == null)
            {
                logger.LogWarning($"PoopMod found no usable item template. Database: {database.Count}, resources: {resources.Length}, candidates: {candidates.Length}.");
                return false;
            }
            logger.LogInfo($"PoopMod item template: {template.name}; FBX mesh: {mesh.vertexCount} vertices.");

            BuildPrefab(template);

            TemplateName = template.name;
        }

        // prefab is non-null here because BuildPrefab assigned it on this call or on an earlier
        // successful one.
        database[ItemId] = prefab!;
        pool.ResourceCache[ResourcePath] = prefab!.gameObject;
        registeredPool = pool;
        return true;
    }

    internal void Spawn(Vector3 position)
    {
        // Registering again restores the database and cache entries in case they were removed
        // since the last call.
        if (!Register())
        {
            return;
        }
        var instance = PhotonNetwork.InstantiateItemRoom(PrefabName, position, Quaternion.identity);
        if (instance != null)
        {
            logger.LogInfo($"Spawned PoopMod item at {position}.");
        }
        else
        {
            logger.LogWarning("PEAK did not instantiate the PoopMod item.");
        }
    }

    /// <summary>
    /// The clone is parented to an inactive root that persists across scene loads, so it stays
    /// inactive in the hierarchy while acting as a prefab.
    /// </summary>
    private void BuildPrefab(Item template)
    {
        prefabRoot = new GameObject("PoopMod Item Templates");
        prefabRoot.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefabRoot);

        prefab = UnityEngine.Object.Instantiate(template, prefabRoot.transform, false);
        prefab.gameObject.SetActive(false);
        prefab.gameObject.name = PrefabName;
        prefab.itemID = ItemId;
        // One use, consumed when the one-second primary use finishes, with a progress display; the
        // item can be dropped, pocketed, backpacked and thrown.
        prefab.totalUses = 1;
        prefab.UIData.hasMainInteract = true;
        prefab.UIData.canDrop = true;
        prefab.UIData.canPocket = true;
        prefab.UIData.canBackpack = true;
        prefab.UIData.canThrow = true;
        prefab.UIData.hasSecondInteract = false;
        prefab.canUseOnFriend = false;
        prefab.mustUseOnFriend = false;
        prefab.usingTimePrimary = 1f;
        prefab.showUseProgress = true;
        // Falls back to a Rigidbody on the root when the template's rig field is empty, since
        // template selection accepts either.
        if (prefab.rig == null)
        {
            prefab.rig = prefab.GetComponent<Rigidbody>();
        }
        // The template's own actions are removed immediately, not at frame end, so the
        // Action_Consume added next is the only ItemActionBase left.
        foreach (var action in prefab.GetComponentsInChildren<ItemActionBase>(true))
        {
            UnityEngine.Object.DestroyImmediate(action);
        }
        prefab.gameObject.AddComponent<Action_Consume>().OnCastFinished = true;
        // Blanks the template's visuals by clearing meshes and turning every renderer off, leaving
        // the rest of the object, such as its physics, as cloned.
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            filter.sharedMesh = null;
        }
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is SkinnedMeshRenderer skinned)
            {
                skinned.sharedMesh = null;
            }
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }
        // The new model uses the prefab's layer and becomes the only renderer the item reports,
        // because addtlRenderers is emptied.
        var model = new GameObject("Poop Model") { layer = prefab.gameObject.layer };
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var modelRenderer = model.AddComponent<MeshRenderer>();
        modelRenderer.sharedMaterial = material;
        prefab.mainRenderer = modelRenderer;
        prefab.addtlRenderers = Array.Empty<Renderer>();
    }

    /// <summary>
    /// Each entry is removed only if it still points at this prefab, so an entry that another item
    /// has since taken is left alone; destroying the root also destroys the prefab.
    /// </summary>
    internal void Dispose()
    {
        if (prefab == null)
        {
            return;
        }
        var database = SingletonAsset<ItemDatabase>.Instance.itemLookup;
        if (database.TryGetValue(ItemId, out var registered) && registered == prefab)
        {
            database.Remove(ItemId);
        }
        if (registeredPool != null && registeredPool.ResourceCache.TryGetValue(ResourcePath, out var asset) && asset == prefab.gameObject)
        {
            registeredPool.ResourceCache.Remove(ResourcePath);
        }
        UnityEngine.Object.Destroy(prefabRoot);
    }

    [HarmonyPatch(typeof(Item), nameof(Item.GetName))]
    internal static class NamePatch
    {
        /// <summary>
        /// Skips the original GetName for any item carrying ItemId, including spawned copies, which
        /// inherit the ID from the prefab.
        /// </summary>
        private static bool Prefix(Item __instance, ref string __result)
        {
            if (__instance.itemID != ItemId)
            {
                return true;
            }
            __result = "Poop";
            return false;
        }
    }
}

[BepInPlugin(PluginId, "PoopMod", PluginVersion)]
public class PoopPlugin : BaseUnityPlugin
{
    private const string PluginId = "com.poopmod.peak";
    private const string PluginVersion = "0.2.0";
    /// <summary>
    /// Photon player custom-property key under which each client publishes its readiness string.
    /// </summary>
    private const string ReadyProperty = PluginId + ".ready";

    /// <summary>
    /// Static so the static CrouchPatch prefix can read which character to hold crouched.
    /// </summary>
    private static Character? squattingCharacter;
    /// <summary>
    /// Readiness state for the current room: the room it belongs to, the string this client
    /// published, and the unscaled time of the next registration retry.
    /// </summary>
    private Room? registeredRoom;
    private string? readyValue;
    private float nextRegistrationAttempt;
    private ConfigEntry<Key> poopKey = null!;
    private Harmony? harmony;
    private Mesh poopMesh = null!;
    private Material poopMaterial = null!;
    private PoopItem poopItem = null!;
    private float startedAt;
    private bool spawned;

    private void Awake()
    {
        poopKey = Config.Bind("Controls", "PoopKey", Key.P, "Start the poop action.");
        poopMesh = LoadMesh();
        // If no shader is found, Awake returns before harmony is set, and Update then does nothing
        // for the plugin's lifetime.
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
        {
            Logger.LogError("No supported shader found for PoopMod.");
            return;
        }
        poopMaterial = new Material(shader) { color = new Color(0.29f, 0.13f, 0.055f) };
        poopItem = new PoopItem(poopMesh, poopMaterial, Logger);
        harmony = new Harmony(PluginId);
        harmony.CreateClassProcessor(typeof(CrouchPatch)).Patch();
        harmony.CreateClassProcessor(typeof(PoopItem.NamePatch)).Patch();
        Logger.LogInfo("PoopMod Loaded!");
    }

    private void Update()
    {
        if (harmony == null)
        {
            return;
        }

        var keyboard = Keyboard.current;
        // Setting the key to Key.None disables the action; pressed stays false when no keyboard is
        // present.
        var pressed = keyboard != null && poopKey.Value != Key.None && keyboard[poopKey.Value].wasPressedThisFrame;
        // Leaving a room clears all room state, so readiness is rebuilt for the next room.
        if (!PhotonNetwork.InRoom)
        {
            registeredRoom = null;
            readyValue = null;
            squattingCharacter = null;
            if (pressed)
            {
                Logger.LogInfo($"Poop key ignored: offline={PhotonNetwork.OfflineMode}, inRoom={PhotonNetwork.InRoom}.");
            }
            return;
        }
        var player = Character.localCharacter;
        if (!PhotonNetwork.OfflineMode && !UpdateMultiplayerReadiness(pressed))
        {
            squattingCharacter = null;
            return;
        }
        // Online, a press while the room is open only closes it (host) or logs a notice (others);
        // a second press after closing starts the squat.
        if (!PhotonNetwork.OfflineMode && pressed && CanSquat(player) && PhotonNetwork.CurrentRoom.IsOpen)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.CurrentRoom.IsOpen = false;
                Logger.LogInfo("PoopMod closed the room to new joins. Press the Poop key again to spawn.");
            }
            else
            {
                Logger.LogInfo("The host must press the Poop key to close the room before spawning.");
            }
            return;
        }

        // An active squat ends when the local character changes, can no longer squat, or 1.25 s
        // pass. Pressing at t=10 spawns at t=10.65 if crouching and ends at t=11.25.
        if (squattingCharacter != null)
        {
            if (player != squattingCharacter || !CanSquat(player) || Time.time - startedAt >= 1.25f)
            {
                if (!spawned)
                {
                    Logger.LogInfo("Poop action ended before spawning an item.");
                }
                squattingCharacter = null;
                return;
            }
            if (!spawned && player.data.isCrouching && Time.time - startedAt >= 0.65f)
            {
                // spawned is set even when no item is spawned because the room reopened, so each
                // squat makes at most one spawn attempt.
                spawned = true;
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.CurrentRoom.IsOpen)
                {
                    SpawnPoop(player);
                }
            }
            return;
        }
        if (!pressed)
        {
            return;
        }
        if (!CanSquat(player))
        {
            Logger.LogInfo("Poop key ignored: no grounded, active local character.");
            return;
        }
        // Starting a squat makes CrouchPatch force this character to crouch on later SetCrouch
        // calls.
        squattingCharacter = player;
        startedAt = Time.time;
        spawned = false;
        Logger.LogInfo("Poop action started.");
    }

    /// <summary>
    /// Returns true only when this client has registered and published its string and every
    /// non-inactive player has published an identical one. A room change resets the state so
    /// registration runs again at once.
    /// </summary>
    private bool UpdateMultiplayerReadiness(bool pressed)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (!ReferenceEquals(registeredRoom, room))
        {
            registeredRoom = room;
            readyValue = null;
            nextRegistrationAttempt = 0;
        }
        if (readyValue == null && Time.unscaledTime >= nextRegistrationAttempt)
        {
            // Attempts are spaced two seconds apart in unscaled time, whether or not they succeed.
            nextRegistrationAttempt = Time.unscaledTime + 2f;
            if (poopItem.Register())
            {
                // For example "RoomA:0.2.0:TemplateName"; peers must match on room, plugin version
                // and chosen template.
                var value = $"{room.Name}:{PluginVersion}:{poopItem.TemplateName}";
                var local = PhotonNetwork.LocalPlayer;
                var properties = new Hashtable { { ReadyProperty, value } };
                // readyValue stays null when SetCustomProperties returns false, so the next
                // attempt comes after the two-second delay.
                if (local.SetCustomProperties(properties))
                {
                    readyValue = value;
                }
            }
        }
        if (readyValue == null)
        {
            return false;
        }
        foreach (var player in room.Players.Values)
        {
            if (player.IsInactive ||
                !player.CustomProperties.TryGetValue(ReadyProperty, out object? value) ||
                value is not string ready ||
                ready != readyValue)
            {
                if (pressed)
                {
                    Logger.LogInfo($"PoopMod is waiting for compatible registration from player {player.ActorNumber}.");
                }
                return false;
            }
        }
        return true;
    }

    private static bool CanSquat(Character? player)
    {
        // Grounded, alive, conscious and not on any kind of climb; the squat also cancels as soon
        // as any of these stops holding.
        return player != null && player.data != null && player.data.isGrounded && !player.data.dead && !player.data.passedOut &&
            !player.data.isClimbing && !player.data.isRopeClimbing && !player.data.isVineClimbing;
    }

    private void SpawnPoop(Character player)
    {
        var data = player.data;
        // Subtracting the flattened forward direction places the item 0.65 units behind the ground
        // position.
        var backward = Vector3.ProjectOnPlane(data.groundedForward, Vector3.up).normalized;
        var position = data.groundPos - backward * 0.65f;
        // The ray starts 0.35 above that point and reaches 0.6 below it; hits on characters are
        // ignored so the item is not placed on a body.
        if (Physics.Raycast(position + Vector3.up * 0.35f, Vector3.down, out var hit, 0.95f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) &&
            hit.collider.GetComponentInParent<Character>() == null)
        {
            position = hit.point;
        }
        // A small 0.05 lift keeps the spawn point just above the found surface.
        poopItem.Spawn(position + Vector3.up * 0.05f);
    }

    private static Mesh LoadMesh()
    {
        // The resource holds an int32 vertex count, an int32 index count, then xyz floats for each
        // vertex and int32 triangle indices; normals and bounds are computed afterwards.
        using var stream = typeof(PoopPlugin).Assembly.GetManifestResourceStream("PoopMod.PoopMesh.bin")!;
        using var reader = new BinaryReader(stream);
        var vertices = new Vector3[reader.ReadInt32()];
        var triangles = new int[reader.ReadInt32()];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        for (int i = 0; i < triangles.Length; i++)
        {
            triangles[i] = reader.ReadInt32();
        }
        var mesh = new Mesh { name = "Poop", vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private void OnDestroy()
    {
        // Clearing the static character stops CrouchPatch from forcing a crouch before the patches
        // are removed.
        squattingCharacter = null;
        harmony?.UnpatchSelf();
        poopItem?.Dispose();
        Destroy(poopMaterial);
        Destroy(poopMesh);
    }

    [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.SetCrouch))]
    private static class CrouchPatch
    {
        /// <summary>
        /// Replaces the first SetCrouch argument with true for the squatting character, so it
        /// crouches whatever the input says while the squat lasts.
        /// </summary>
        private static void Prefix(ref bool __0, Character ___character)
        {
            if (squattingCharacter != null && ___character == squattingCharacter)
            {
                __0 = true;
            }
        }
    }
}
