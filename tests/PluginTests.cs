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
    private const string Ready = "com.poopmod.peak.ready";
    private const string ReadyValue = "Room1:0.2.0:Apple";
    private const string Path = "0_Items/PoopMod_Poop";

    private Item Prefab => Host.Database.itemLookup[64001];
    private static System.Collections.Generic.Dictionary<string, GameObject> Pool => ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache;

    private static int Prefixes<T>(string method) => Harmony.GetPatchInfo(AccessTools.Method(typeof(T), method))?.Prefixes.Count ?? 0;

    [Fact]
    public void LoadBindsTheKeyPatchesTheGameAndLogs()
    {
        var plugin = Host.Load();
        Assert.Equal(Key.P, plugin.Config.Bind("Controls", "PoopKey", Key.None, "").Value);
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
        foreach (var shader in shaders.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            Shader.available.Add("Universal Render Pipeline/" + shader);
        }
        Host.Load();
        Host.Run(1f, Key.P);
        if (expected == null)
        {
            Assert.Contains("[Error  :PoopMod] No supported shader found for PoopMod.", Log);
            Assert.DoesNotContain(Started, Log);
            return;
        }
        Assert.Equal("Universal Render Pipeline/" + expected, Host.Spawned!.mainRenderer.sharedMaterial.shader.name);
    }

    [Fact]
    public void PoopActionHoldsTheSquatAndSpawnsBehindTheCharacter()
    {
        var other = new GameObject("Other").AddComponent<CharacterMovement>();
        other.character = other.gameObject.AddComponent<Character>();
        Host.Load();
        Host.Run(0.65f, Key.P);
        other.SetCrouch(false);
        Assert.True(Host.Character.data.isCrouching && !other.character.data.isCrouching);
        Assert.Null(Host.Spawned);
        Host.Run(0.05f);
        Assert.Equal("(0.00, 0.05, -0.65)", Host.Spawned!.transform.position.ToString());
        Assert.Contains("[Info   :PoopMod] Spawned PoopMod item at (0.00, 0.05, -0.65).", Log);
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
        Host.Character.data.groundPos = new Vector3(below == "nothing" ? 50f : 0f, 0.1f, 0f);
        if (below == "character")
        {
            var arm = new GameObject("Arm");
            arm.transform.SetParent(new GameObject("Other").AddComponent<Character>().transform, false);
            PoopMod.Example.Host.AddBox(arm, new Vector3(0f, 0f, -0.65f), new Vector3(0.4f, 0.4f, 0.4f));
        }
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
        {
            PhotonNetwork.LeaveRoom();
        }
        else
        {
            typeof(CharacterData).GetField(flag)!.SetValue(Host.Character.data, flag != "isGrounded");
        }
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
        Assert.Equal("PoopMod_Poop", prefab.name);
        Assert.Same(prefab.gameObject, Pool[Path]);
        Assert.Equal((1, 1f, false, true, false), (prefab.totalUses, prefab.usingTimePrimary, prefab.canUseOnFriend, prefab.UIData.canBackpack, prefab.UIData.hasSecondInteract));
        Assert.True(Assert.IsType<Action_Consume>(Assert.Single(prefab.GetComponentsInChildren<ItemActionBase>(true))).OnCastFinished);
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        Assert.Equal(new[] { false, false, true }, renderers.Select(r => r.enabled));
        Assert.Equal(new[] { true, true, false }, renderers.Select(r => r.forceRenderingOff));
        Assert.Equal(new int?[] { null, 4 }, prefab.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh?.vertexCount));
        Assert.Null(prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single().sharedMesh);
        Assert.Same(renderers[2], prefab.mainRenderer);
        Assert.Empty(prefab.addtlRenderers);
        var apple = Host.Database.itemLookup[7];
        Assert.Equal(("Apple", false, true, 1), (apple.name, apple.UIData.canBackpack, apple.mainRenderer.enabled, apple.addtlRenderers.Length));
        Assert.All(apple.GetComponentsInChildren<MeshFilter>(true), f => Assert.Equal("Apple", f.sharedMesh.name));
    }

    [Theory]
    [InlineData("", "Apple")]
    [InlineData("lower id", "Berry")]
    [InlineData("for a friend", "Apple")]
    [InlineData("no action", "Berry")]
    [InlineData("fewer components", "Berry")]
    [InlineData("in resources", "Berry")]
    [InlineData("no body", "Apple")]
    [InlineData("body but no rig", "Berry")]
    public void TemplateIsTheFirstCandidateByTheRules(string berry, string expected)
    {
        if (berry != "")
        {
            var item = Host.AddItem(berry.StartsWith("f") || berry.StartsWith("no a") ? (ushort)8 : (ushort)2, "Berry", true);
            item.mustUseOnFriend = berry == "for a friend";
            if (berry == "no action")
            {
                Object.DestroyImmediate(item.GetComponent<Action_Consume>());
            }
            if (berry == "fewer components")
            {
                Host.Database.itemLookup[7].gameObject.AddComponent<ItemComponent>();
            }
            if (berry == "in resources")
            {
                Host.Database.itemLookup.Remove(2);
                Resources.folders["0_Items"] = new() { item.gameObject };
            }
            if (berry.EndsWith("body") || berry.EndsWith("rig"))
            {
                item.rig = null!;
            }
            if (berry == "no body")
            {
                Object.DestroyImmediate(item.GetComponent<Rigidbody>());
            }
        }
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
        if (taken == "pool")
        {
            PhotonNetwork.PrefabPool = new OtherPool();
        }
        else if (taken == "id")
        {
            Host.Database.itemLookup[64001] = Host.Database.itemLookup[3];
        }
        else if (taken == "path")
        {
            Pool[Path] = new GameObject("Other");
        }
        else
        {
            Host.Database.itemLookup.Clear();
        }
        Host.Load();
        Host.Run(1f, Key.P);
        Assert.Contains("[Warning:PoopMod] " + warning, Log);
        Assert.DoesNotContain("Spawned", Log);
    }

    [Fact]
    public void ItemsWithTheModsIdAreNamedPoop()
    {
        Host.Load();
        var apple = Host.Database.itemLookup[7];
        apple.itemID = 64001;
        Assert.Equal(("Poop", "Rope"), (apple.GetName(), Host.Database.itemLookup[3].GetName()));
    }

    private Player Online(string? guestReady, int master = 1)
    {
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.CreateRoom("Room1");
        PhotonNetwork.CurrentRoom.MasterClientId = master;
        var guest = PhotonNetwork.CurrentRoom.Players[2] = new Player(2);
        if (guestReady != null)
        {
            guest.CustomProperties[Ready] = guestReady;
        }
        Host.Load();
        return guest;
    }

    [Fact]
    public void OnlineTheHostsFirstPressClosesTheRoomAndALaterOneSpawns()
    {
        Online(ReadyValue);
        Host.Frame(Key.P);
        Assert.Equal(ReadyValue, PhotonNetwork.LocalPlayer.CustomProperties[Ready]);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.DoesNotContain(Started, Log);
        Host.Run(1f, Key.P);
        Assert.NotNull(Host.Spawned);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("Room1:0.1.0:Apple", false)]
    [InlineData(ReadyValue, true)]
    public void OnlineNobodySpawnsWhileAPlayerIsNotReady(string? guestReady, bool inactive)
    {
        Online(guestReady).IsInactive = inactive;
        Host.Frame(Key.P);
        Host.Run(1f, Key.P);
        Assert.Contains("PoopMod is waiting for compatible registration from player 2.", Log);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.Null(Host.Spawned);
    }

    [Fact]
    public void OnlineAGuestsFirstPressSaysTheHostMustPress()
    {
        Online(ReadyValue, 2);
        Host.Run(1f, Key.P);
        Assert.Contains("The host must press the Poop key to close the room before spawning.", Log);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.DoesNotContain(Started, Log);
    }

    [Fact]
    public void OnlineARoomReopenedDuringTheSquatGetsNoItem()
    {
        Online(ReadyValue);
        Host.Frame(Key.P);
        Host.Run(0.3f, Key.P);
        PhotonNetwork.CurrentRoom.IsOpen = true;
        Host.Run(1f);
        Assert.Contains(Started, Log);
        Assert.Null(Host.Spawned);
    }

    [Fact]
    public void OnlineANewRoomIsPublishedAgain()
    {
        Online(ReadyValue);
        Host.Frame();
        PhotonNetwork.CreateRoom("Room2");
        Host.Frame();
        Assert.Equal("Room2:0.2.0:Apple", PhotonNetwork.LocalPlayer.CustomProperties[Ready]);
    }

    [Theory]
    [InlineData(Key.K, Key.K, true)]
    [InlineData(Key.K, Key.P, false)]
    [InlineData(Key.None, Key.P, false)]
    public void TheBoundKeyStartsTheAction(Key bound, Key pressed, bool starts)
    {
        Host.Load().Config.Bind("Controls", "PoopKey", Key.P, "").Value = bound;
        Host.Run(0.1f, pressed);
        Assert.Equal(starts, Log.Contains(Started));
    }

    [Fact]
    public void UnloadRemovesThePatchesEntriesAndAssets()
    {
        Host.Load();
        Host.Run(1f, Key.P);
        var prefab = Prefab;
        var (material, mesh) = (prefab.mainRenderer.sharedMaterial, prefab.mainRenderer.GetComponent<MeshFilter>().sharedMesh);
        Object.Destroy(Host.Manager);
        Assert.Equal(0, Prefixes<CharacterMovement>("SetCrouch") + Prefixes<Item>("GetName"));
        Assert.Equal("Apple", Host.Spawned!.GetName());
        Assert.False(Host.Database.itemLookup.ContainsKey(64001) || Pool.ContainsKey(Path));
        Assert.True(prefab == null && material == null && mesh == null);
    }

    [Fact]
    public void UnloadLeavesEntriesThatPointElsewhere()
    {
        Host.Load();
        Host.Run(1f, Key.P);
        var rope = Host.Database.itemLookup[64001] = Host.Database.itemLookup[3];
        var other = Pool[Path] = new GameObject("Other");
        Object.Destroy(Host.Manager);
        Assert.Same(rope, Host.Database.itemLookup[64001]);
        Assert.Same(other, Pool[Path]);
    }

    private sealed class OtherPool : IPunPrefabPool
    {
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) => new GameObject(prefabId);
    }
}
