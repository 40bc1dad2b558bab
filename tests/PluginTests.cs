using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace PoopMod.Tests;

public class PluginTests : HostTest
{
    private const string Started = "Poop action started.";
    /// <summary>
    /// The player property under which registration is published; the tests write values as room
    /// name, version and template item name, joined by colons, as in Room1:0.2.0:Apple.
    /// </summary>
    private const string Ready = "com.poopmod.peak.ready";
    /// <summary>
    /// The pool key where the registered prefab is expected: the "0_Items/" prefix that
    /// InstantiateItemRoom adds, plus the prefab's name.
    /// </summary>
    private const string Path = "0_Items/PoopMod_Poop";

    /// <summary>
    /// The mod's registered item is expected at id 64001; reading this before the item is
    /// registered throws KeyNotFoundException.
    /// </summary>
    private Item Prefab => Host.Database.itemLookup[64001];
    private static DefaultPool Pool => (DefaultPool)PhotonNetwork.PrefabPool;

    /// <summary>
    /// Harmony's GetPatchInfo gives null for a method that was never patched, which is counted as
    /// 0.
    /// </summary>
    private static int Prefixes<T>(string method) => Harmony.GetPatchInfo(AccessTools.Method(typeof(T), method))?.Prefixes.Count ?? 0;

    [Fact]
    public void LoadBindsTheKeyPatchesTheGameAndLogs()
    {
        // The stub ConfigFile returns the entry that is already bound, so the Key.None default
        // given here is ignored and the value read is the plugin's own default.
        Assert.Equal(Key.P, Host.Load().Config.Bind("Controls", "PoopKey", Key.None, "").Value);
        // Checked as a sum over both methods: 2 after load here, 0 after unload in the last test.
        Assert.Equal(2, Prefixes<CharacterMovement>("SetCrouch") + Prefixes<Item>("GetName"));
        Assert.Contains("[Info   :PoopMod] PoopMod Loaded!", Log);
    }

    [Theory]
    [InlineData("Unlit,Lit", "Lit")]
    [InlineData("Unlit", "Unlit")]
    [InlineData("", null)]
    public void LoadTakesLitElseUnlitElseStaysInert(string shaders, string? expected)
    {
        Shader.available.Clear();
        // Splitting "" with RemoveEmptyEntries gives no names, so that case leaves no shader at
        // all.
        Shader.available.UnionWith(shaders.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => "Universal Render Pipeline/" + s));
        Host.Load();
        Host.Run(1f, Key.P);
        // The error is logged only when neither shader exists, and then nothing spawns, so
        // Spawned?. yields null to match the null expected.
        Assert.Equal(expected == null, Log.Contains("[Error  :PoopMod] No supported shader found for PoopMod."));
        Assert.Equal(expected == null ? null : "Universal Render Pipeline/" + expected, Host.Spawned?.mainRenderer.sharedMaterial.shader.name);
    }

    [Fact]
    public void PoopActionHoldsTheSquatAndSpawnsBehindTheCharacter()
    {
        // A second mover with its own character shows that the squat's crouch reaches only the
        // local character, since this one is cleared by its own SetCrouch(false).
        var other = new GameObject("Other").AddComponent<CharacterMovement>();
        other.character = other.gameObject.AddComponent<Character>();
        Host.Load();
        // 0.65 s is (int)(0.65 * 60 + 0.5) = 39 frames: the local character crouches despite the
        // host's SetCrouch(false) each frame, but there is no item yet.
        Host.Run(0.65f, Key.P);
        other.SetCrouch(false);
        Assert.True(Host.Character.data.isCrouching && !other.character.data.isCrouching && Host.Spawned == null);
        Host.Run(0.05f);
        // The item lands 0.65 behind the character, which faces +z, and 0.05 above the ground
        // box's top at y 0.
        Assert.Contains("[Info   :PoopMod] Spawned PoopMod item at (0.00, 0.05, -0.65).", Log);
        Assert.Equal("(0.00, 0.05, -0.65)", Host.Spawned!.transform.position.ToString());
        // By now 39 + 3 + 30 = 72 frames have run and the squat still holds; 6 more end it, so it
        // ends between frames 72 and 78.
        Host.Run(0.5f);
        Assert.True(Host.Character.data.isCrouching);
        Host.Run(0.1f);
        Assert.False(Host.Character.data.isCrouching);
    }

    [Theory]
    [InlineData("ground", 0.05f)]
    [InlineData("character", 0.15f)]
    [InlineData("nothing", 0.15f)]
    public void SpawnSnapsToTheGroundUnlessTheRayHitsACharacterOrNothing(string below, float y)
    {
        // The ground box spans x -10 to 10, so groundPos at x 50 is off it; the expected 0.15 in
        // both non-ground cases is groundPos.y 0.1 plus the same 0.05 lift.
        Host.Character.data.groundPos = new Vector3(below == "nothing" ? 50f : 0f, 0.1f, 0f);
        var arm = new GameObject("Arm");
        arm.transform.SetParent(new GameObject("Other").AddComponent<Character>().transform, false);
        if (below == "character")
            PoopMod.Example.Host.AddBox(arm, new Vector3(0f, 0f, -0.65f), new Vector3(0.4f, 0.4f, 0.4f));
        Host.Load();
        Host.Run(1f, Key.P);
        Assert.Equal(y, Host.Spawned!.transform.position.y, 3);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("isGrounded")]
    [InlineData("dead")]
    [InlineData("passedOut")]
    [InlineData("isClimbing")]
    [InlineData("isRopeClimbing")]
    [InlineData("isVineClimbing")]
    public void PoopKeyIsIgnoredOutsideARoomOrWhenTheCharacterCannotSquat(string? flag)
    {
        if (flag == null)
            PhotonNetwork.LeaveRoom();
        else
            typeof(CharacterData).GetField(flag)!.SetValue(Host.Character.data, flag != "isGrounded");
        Host.Load();
        Host.Run(1f, Key.P);
        Assert.Contains(flag == null ? "Poop key ignored: offline=True, inRoom=False." : "Poop key ignored: no grounded, active local character.", Log);
        Assert.Null(Host.Spawned);
    }

    [Fact]
    public void SquatCutShortEndsWithoutAnItem()
    {
        Host.Load();
        Host.Run(0.3f, Key.P);
        // Climbing starts 18 frames into the squat, before the 40-odd frames the spawn takes in
        // the squat test.
        Host.Character.data.isClimbing = true;
        Host.Run(1f);
        Assert.Contains("Poop action ended before spawning an item.", Log);
        Assert.Null(Host.Spawned);
    }

    [Fact]
    public void ItemIsBuiltFromTheTemplateWhichStaysUntouched()
    {
        Host.Load();
        Host.Run(1f, Key.P);
        var prefab = Prefab;
        Assert.Equal(("PoopMod_Poop", 1, 1f, true, false), (prefab.name, prefab.totalUses, prefab.usingTimePrimary, prefab.UIData.canBackpack, prefab.UIData.hasSecondInteract));
        Assert.Same(prefab.gameObject, Pool.ResourceCache[Path]);
        Assert.True(Assert.IsType<Action_Consume>(Assert.Single(prefab.GetComponentsInChildren<ItemActionBase>(true))).OnCastFinished);
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        // The stub lists the root's components before its children's: the template's MeshRenderer
        // and skinned child are switched off and forced off, and the third renderer, in a later
        // child, is the visible one.
        Assert.Equal(new[] { (false, true), (false, true), (true, false) }, renderers.Select(r => (r.enabled, r.forceRenderingOff)));
        // The template's own mesh references are cleared; the 4-vertex mesh belongs to the added
        // child.
        Assert.Equal(new int?[] { null, 4 }, prefab.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh?.vertexCount));
        Assert.Null(prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh);
        Assert.Equal((renderers[2], 0), (prefab.mainRenderer, prefab.addtlRenderers.Length));
        var apple = Host.Database.itemLookup[7];
        // Apple, the template, keeps its UI data, its renderer and its meshes, so all changes went
        // to the copy.
        Assert.Equal(("Apple", false, true, 1), (apple.name, apple.UIData.canBackpack, apple.mainRenderer.enabled, apple.addtlRenderers.Length));
        Assert.All(apple.GetComponentsInChildren<MeshFilter>(true), f => Assert.Equal("Apple", f.sharedMesh.name));
    }

    [Theory]
    [InlineData(0, "", "Apple")]
    [InlineData(2, "", "Berry")]
    [InlineData(2, "for a friend", "Apple")]
    [InlineData(8, "no action", "Berry")]
    [InlineData(8, "fewer components", "Berry")]
    [InlineData(2, "in resources", "Berry")]
    [InlineData(2, "a body but no rig", "Berry")]
    [InlineData(2, "no body", "Apple")]
    public void TemplateIsTheFirstCandidateByTheRules(ushort id, string berry, string expected)
    {
        // Rope, id 3, is in the database but cannot be thrown; Apple is 7 and Bandage, 9, must be used on a friend.
        var item = id == 0 ? null : Host.AddItem(id, "Berry", true);
        // Read together: an item that must be used on a friend is skipped, and so is one with
        // neither rig nor Rigidbody. Berry at id 2 beats Apple at 7 when their components are
        // equal, and at id 8 it still wins when it has fewer components, whether by losing its
        // action or by Apple gaining one. An item found only under Resources' 0_Items is a
        // candidate too.
        if (berry == "for a friend")
            item!.mustUseOnFriend = true;
        if (berry == "no action")
            Object.DestroyImmediate(item!.GetComponent<Action_Consume>());
        if (berry == "fewer components")
            Host.Database.itemLookup[7].gameObject.AddComponent<ItemComponent>();
        if (berry == "in resources" && Host.Database.itemLookup.Remove(2))
            Resources.folders["0_Items"] = new() { item!.gameObject };
        // Both body cases clear rig, but only "no body" removes the Rigidbody; the rig check below
        // shows the prefab ends up with a rig in every case.
        if (berry.Contains("body"))
            item!.rig = null!;
        if (berry == "no body")
            Object.DestroyImmediate(item!.GetComponent<Rigidbody>());
        Host.Load();
        Host.Run(1f, Key.P);
        Assert.Contains($"PoopMod item template: {expected}; FBX mesh: 4 vertices.", Log);
        Assert.True(Prefab.rig != null);
    }

    [Theory]
    [InlineData("pool", "PoopMod requires PEAK's default item prefab pool.")]
    [InlineData("id", "PoopMod item registration conflicts with another item.")]
    [InlineData("path", "PoopMod item registration conflicts with another item.")]
    [InlineData("template", "PoopMod found no usable item template. Database: 0, resources: 0, candidates: 0.")]
    public void RegistrationIsRefusedWithAWarning(string taken, string warning)
    {
        if (taken == "id")
            Host.Database.itemLookup[64001] = Host.Database.itemLookup[3];
        if (taken == "path")
            Pool.ResourceCache[Path] = new GameObject("Other");
        if (taken == "template")
            Host.Database.itemLookup.Clear();
        if (taken == "pool")
            PhotonNetwork.PrefabPool = new OtherPool();
        Host.Load();
        Host.Run(1f, Key.P);
        Assert.Contains("[Warning:PoopMod] " + warning, Log);
        Assert.DoesNotContain("Spawned", Log);
    }

    [Fact]
    public void ItemsWithTheModsIdAreNamedPoop()
    {
        Host.Load();
        // Apple takes the mod's id after load and is named Poop, so the name follows itemID at
        // call time, while Rope keeps its own.
        Host.Database.itemLookup[7].itemID = 64001;
        Assert.Equal(("Poop", "Rope"), (Host.Database.itemLookup[7].GetName(), Host.Database.itemLookup[3].GetName()));
    }

    /// <summary>
    /// Makes an online Room1 holding the local player, actor 1, and a guest, actor 2; master 1
    /// makes the local player the master client, and guestReady, when given, is the guest's
    /// published registration.
    /// </summary>
    private Player Online(string? guestReady, int master = 1)
    {
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.CreateRoom("Room1");
        PhotonNetwork.CurrentRoom.MasterClientId = master;
        var guest = PhotonNetwork.CurrentRoom.Players[2] = new Player(2);
        if (guestReady != null)
            guest.CustomProperties[Ready] = guestReady;
        Host.Load();
        return guest;
    }

    [Fact]
    public void OnlineTheHostClosesTheRoomFirstAndEachRoomIsPublished()
    {
        Online("Room1:0.2.0:Apple");
        // A single pressed frame only closes the room and publishes registration; the next press
        // starts the squat.
        Host.Frame(Key.P);
        Assert.Equal("Room1:0.2.0:Apple", PhotonNetwork.LocalPlayer.CustomProperties[Ready]);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen || Log.Contains(Started));
        Host.Run(1f, Key.P);
        Assert.NotNull(Host.Spawned);
        PhotonNetwork.CreateRoom("Room2");
        // A new room is open again, and one frame is enough for the registration to carry its
        // name.
        Host.Frame();
        Assert.Equal("Room2:0.2.0:Apple", PhotonNetwork.LocalPlayer.CustomProperties[Ready]);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("Room1:0.1.0:Apple", false)]
    [InlineData("Room1:0.2.0:Apple", true)]
    public void OnlineNobodySpawnsWhileAPlayerIsNotReady(string? guestReady, bool inactive)
    {
        // The guest's registration is missing, has another version, or matches but the guest is
        // inactive; in each case the room stays open and nothing spawns.
        Online(guestReady).IsInactive = inactive;
        Host.Frame(Key.P);
        Host.Run(1f, Key.P);
        Assert.Contains("PoopMod is waiting for compatible registration from player 2.", Log);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen && Host.Spawned == null);
    }

    [Fact]
    public void OnlineAGuestsFirstPressSaysTheHostMustPress()
    {
        // Master 2 makes the guest the master client, so the local player cannot close the room.
        Online("Room1:0.2.0:Apple", 2);
        Host.Run(1f, Key.P);
        Assert.Contains("The host must press the Poop key to close the room before spawning.", Log);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen && !Log.Contains(Started));
    }

    [Fact]
    public void OnlineARoomReopenedDuringTheSquatGetsNoItem()
    {
        Online("Room1:0.2.0:Apple");
        Host.Frame(Key.P);
        Host.Run(0.3f, Key.P);
        // The room reopens 18 frames into a squat that has already started.
        PhotonNetwork.CurrentRoom.IsOpen = true;
        Host.Run(1f);
        Assert.True(Log.Contains(Started) && Host.Spawned == null);
    }

    [Theory]
    [InlineData(Key.K, Key.K, true)]
    [InlineData(Key.K, Key.P, false)]
    [InlineData(Key.None, Key.P, false)]
    public void TheBoundKeyStartsTheAction(Key bound, Key pressed, bool starts)
    {
        // Setting the entry returned by Bind rebinds the key after load; with Key.None, no key
        // starts the action.
        Host.Load().Config.Bind("Controls", "PoopKey", Key.P, "").Value = bound;
        Host.Run(0.1f, pressed);
        Assert.Equal(starts, Log.Contains(Started));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UnloadRemovesThePatchesAssetsAndTheEntriesThatStillPointAtThePrefab(bool replaced)
    {
        Host.Load();
        Host.Run(1f, Key.P);
        var prefab = Prefab;
        var (material, mesh) = (prefab.mainRenderer.sharedMaterial, prefab.mainRenderer.GetComponent<MeshFilter>().sharedMesh);
        // When replaced, another item and another object take the id and the path, and unload must
        // keep them; otherwise both still point at the prefab and must go.
        var rope = Host.Database.itemLookup[64001] = replaced ? Host.Database.itemLookup[3] : prefab;
        var other = Pool.ResourceCache[Path] = replaced ? new GameObject("Other") : prefab.gameObject;
        // The stub's Destroy sends OnDestroy to the plugin at once, so the checks can follow
        // directly.
        Object.Destroy(Host.Manager);
        Assert.Equal(0, Prefixes<CharacterMovement>("SetCrouch") + Prefixes<Item>("GetName"));
        // The item spawned from Apple is named by its UI data again once GetName is unpatched.
        Assert.Equal("Apple", Host.Spawned!.GetName());
        Assert.Equal(replaced, Host.Database.itemLookup.TryGetValue(64001, out var kept) && kept == rope);
        Assert.Equal(replaced, Pool.ResourceCache.TryGetValue(Path, out var cached) && cached == other);
        // The prefab, its material and its mesh are destroyed, and the stub's == makes destroyed
        // objects equal null.
        Assert.True(prefab == null && material == null && mesh == null);
    }

    private sealed class OtherPool : IPunPrefabPool
    {
        /// <summary>
        /// Any pool that is not a DefaultPool.
        /// </summary>
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) => new GameObject(prefabId);
    }
}
