// Stands in for Unity's Input System: the keys, and a keyboard whose keys the host presses for one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key
{
    None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}

public sealed class Keyboard
{
    private readonly Dictionary<Key, int> pressedOnFrame = new Dictionary<Key, int>();

    public static Keyboard current { get; set; }

    public KeyControl this[Key key] => new KeyControl(pressedOnFrame.TryGetValue(key, out var frame) && frame == Time.frameCount);

    public void Press(Key key) => pressedOnFrame[key] = Time.frameCount;
}

public sealed class KeyControl
{
    public KeyControl(bool pressed) => wasPressedThisFrame = pressed;

    public bool wasPressedThisFrame { get; }
}
