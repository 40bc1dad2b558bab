// Stands in for Unity's object model: objects, GameObjects, their components and hierarchy, copying and destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal static readonly List<GameObject> live = new List<GameObject>();
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private string objectName = "";
    private bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }

    // A destroyed object compares equal to null, as the engine's objects do.
    public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    private static Object Alive(Object o) => o is null || o.destroyed ? null : o;

    /// <summary>
    /// This stub destroys at once; Unity defers Destroy until after the current frame's update, and
    /// only DestroyImmediate acts at once. Here OnDestroy is sent even to objects that were never
    /// active, which Unity does not do.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.destroyed)
        {
            return;
        }
        obj.destroyed = true;
        if (obj is GameObject gameObject)
        {
            live.Remove(gameObject);
            foreach (var child in gameObject.transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (var component in gameObject.components.ToArray())
            {
                Destroy(component);
            }
            gameObject.transform.SetParent(null, false);
        }
        else if (obj is Component component)
        {
            component.gameObject.components.Remove(component);
            (component as MonoBehaviour)?.Send("OnDestroy");
        }
    }

    public static void DestroyImmediate(Object obj) => Destroy(obj);

    /// <summary>
    /// An empty body in this stub; Unity keeps the target alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        live.Where(o => o.activeInHierarchy).SelectMany(o => o.components.Prepend<Object>(o)).OfType<T>().ToArray();

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var copy = Copy(original);
        Owner(copy).transform.SetParent(parent, worldPositionStays);
        return copy;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var copy = Copy(original);
        // The rotation is ignored in this stub, while Unity sets it on the copy.
        Owner(copy).transform.position = position;
        return copy;
    }

    private static GameObject Owner(Object o) => o as GameObject ?? ((Component)o).gameObject;

    // Copies the hierarchy first, then every component's fields, so references into it can be pointed at the copy.
    private static T Copy<T>(T original) where T : Object
    {
        var map = new Dictionary<Object, Object>();
        Clone(Owner(original), map);
        foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
        {
            for (var type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(Fields))
                {
                    field.SetValue(pair.Value, CopyValue(field.GetValue(pair.Key), map));
                }
            }
        }
        return (T)map[original];
    }

    private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name) { layer = source.layer };
        copy.SetActive(source.activeSelf);
        copy.transform.localPosition = source.transform.localPosition;
        map[source] = copy;
        map[source.transform] = copy.transform;
        foreach (var component in source.components)
        {
            // Copies are made without Awake in this stub; Unity runs Awake on an active copy's
            // behaviours.
            var added = (Component)Activator.CreateInstance(component.GetType(), true);
            added.gameObject = copy;
            copy.components.Add(added);
            map[component] = added;
        }
        foreach (var child in source.transform.children)
        {
            Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
        }
        return copy;
    }

    // Serialisation gives a copy its own plain [Serializable] objects, and shares assets outside the hierarchy.
    private static object CopyValue(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o:
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            case Object[] array:
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (var i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array[i], map), i);
                }
                return copy;
            case object plain when plain.GetType().IsClass && plain.GetType().IsSerializable && !(plain is string):
                return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plain, null);
            default:
                return value;
        }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    private bool active = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        live.Add(this);
    }

    public int layer { get; set; }
    public Transform transform { get; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => active = value;

    // The loader starts a plugin this way: Awake runs at once on an active object.
    public T AddComponent<T>() where T : Component
    {
        var component = Activator.CreateInstance<T>();
        component.gameObject = this;
        components.Add(component);
        if (activeInHierarchy)
        {
            (component as MonoBehaviour)?.Send("Awake");
        }
        return component;
    }

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>())
        .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    public T GetComponentInParent<T>() where T : Component =>
        GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

    /// <summary>
    /// In this stub, a message that no behaviour handles is dropped silently; Unity's SendMessage,
    /// with its default option, logs an error.
    /// </summary>
    public void SendMessage(string methodName)
    {
        foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
        {
            behaviour.Send(methodName);
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
    internal void Send(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    internal Vector3 localPosition;

    public Transform parent { get; private set; }

    public Vector3 position
    {
        // Only offsets add up in this stub; Unity also applies each parent's rotation and scale.
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var world = position;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            position = world;
        }
    }
}
