// The start: the host loads the plugin, P is pressed on the first of 1.5 s of frames, then the spawned item is shown and the plugin unloaded.
using System;
using PoopMod.Example;
using UnityEngine;
using UnityEngine.InputSystem;

var host = new Host();
host.Load();
host.Run(1.5f, Key.P);
var item = host.Spawned!;
Console.WriteLine($"Spawned item: {item.GetName()} at {item.transform.position}");
foreach (var component in item.GetComponentsInChildren<Component>(true))
{
    Console.WriteLine($"  {component.name}: {component.GetType().Name}");
}
UnityEngine.Object.Destroy(host.Manager);
Console.WriteLine($"Plugin unloaded; the item's name is now {item.GetName()}.");
