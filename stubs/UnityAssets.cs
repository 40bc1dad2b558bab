// Stands in for Unity's assets, renderers, resource folders, clock and audio clips, as far as the plugin and its host use them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class Mesh : Object
{
    /// <summary>
    /// A field in this stub, so writing into vertices[i] changes the mesh; Unity's vertices
    /// property returns a copy, and only assigning a whole array changes the mesh.
    /// </summary>
    public Vector3[] vertices = new Vector3[0];
    public int[] triangles = new int[0];

    public int vertexCount => vertices.Length;

    // Normals and bounds serve only rendering.
    public void RecalculateNormals()
    {
    }

    public void RecalculateBounds()
    {
    }
}

public sealed class Shader : Object
{
    // The shaders that the host says the game ships.
    public static readonly HashSet<string> available = new HashSet<string>();

    public static Shader Find(string name) => available.Contains(name) ? new Shader { name = name } : null;
}

public sealed class Material : Object
{
    public Material(Shader shader) => this.shader = shader;

    public Shader shader { get; }
    public Color color { get; set; }
}

public class Renderer : Component
{
    public bool enabled = true;
    public bool forceRenderingOff;
    public Material sharedMaterial;
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public static class Resources
{
    // The assets that the host says the game ships, by folder.
    public static readonly Dictionary<string, List<Object>> folders = new Dictionary<string, List<Object>>();

    public static T[] LoadAll<T>(string path) where T : Object =>
        folders.TryGetValue(path, out var assets) ? assets.OfType<T>().ToArray() : new T[0];
}

public static class Time
{
    public static float time { get; set; }
    public static float unscaledTime { get; set; }
    public static int frameCount { get; set; }
}

public sealed class AudioClip : Object
{
    private float[] data = new float[0];

    public int samples => data.Length / channels;
    public int channels { get; private set; }
    public int frequency { get; private set; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

    public bool SetData(float[] data, int offsetSamples)
    {
        Array.Copy(data, 0, this.data, offsetSamples, data.Length);
        return true;
    }

    public bool GetData(float[] data, int offsetSamples)
    {
        Array.Copy(this.data, offsetSamples, data, 0, data.Length);
        return true;
    }
}
