/*
 * Builds each sound by evaluating a function of time t (in seconds) once per sample and storing
 * the result in a mono 44.1 kHz AudioClip through Make. The public builders mix shared pieces:
 * sine waves, uniform noise in [-1, 1) and attack/decay envelopes. All noise comes from one
 * fixed-seed Random, so the noise in a clip depends on how many draws earlier clips used. Some
 * builders keep a running filter value inside their lambda. That only works because Make calls the
 * function once per sample, in increasing time order.
 */
using System;
using UnityEngine;

namespace PoopMod;

/// <summary>
/// Procedural SFX: every sound in the mod is synthesized from scratch per
/// sample (oscillators, noise, and decay envelopes) and cached as an
/// AudioClip. No external audio assets are needed.
/// </summary>
internal static class Synth
{
    private const int SR = 44100;
    private static readonly System.Random Rng = new System.Random(1337);

    private static float Noise() => (float)(Rng.NextDouble() * 2.0 - 1.0);

    /// <summary>
    /// Multiplies a linear ramp, which reaches 1 after attack seconds, by an exponential decay. For
    /// example, with attack 0.004 and decay 13, t = 0.002 gives 0.5 × e^-0.026 ≈ 0.49. attack must
    /// be above zero.
    /// </summary>
    private static float Env(float t, float attack, float decay) =>
        Mathf.Clamp01(t / attack) * Mathf.Exp(-t * decay);

    private static float Sin(float hz, float t) => Mathf.Sin(2f * Mathf.PI * hz * t);

    /// <summary>Exponential frequency glide from f0 toward f0/k.</summary>
    private static float Chirp(float f0, float k, float t) =>
        Mathf.Sin(2f * Mathf.PI * f0 / k * (1f - Mathf.Exp(-k * t)));

    private static AudioClip Make(string name, float dur, Func<float, float> f)
    {
        // Rounds up, so 0.28 s gives 12348 samples.
        int n = Mathf.CeilToInt(dur * SR);
        var s = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)SR;
            float v = f(t);
            // Short fade-out window so clips never end on a click.
            float fade = Mathf.Clamp01((dur - t) / 0.01f);
            // The layers in a builder can add up to more than 1, so the output is hard-clipped to
            // the range a clip holds.
            s[i] = Mathf.Clamp(v * fade, -1f, 1f);
        }
        var clip = AudioClip.Create(name, n, 1, SR, false);
        clip.SetData(s, 0);
        return clip;
    }

    /// <summary>Soft wet plop: a falling chirp with a short noise burst.</summary>
    public static AudioClip Plop() => Make("poop_plop", 0.28f, t =>
        0.85f * Chirp(620f, 16f, t) * Env(t, 0.004f, 13f) +
        0.25f * Noise() * Env(t, 0.002f, 70f));

    /// <summary>Metallic clink: three high partials, each decaying at its own rate.</summary>
    public static AudioClip Clink() => Make("poop_clink", 0.5f, t =>
        0.30f * Sin(3100f, t) * Mathf.Exp(-t * 10f) +
        0.22f * Sin(4650f, t) * Mathf.Exp(-t * 15f) +
        0.16f * Sin(6130f, t) * Mathf.Exp(-t * 22f));

    /// <summary>Low pop and tearing noise, then a wet, filtered splat.</summary>
    public static AudioClip Rupture()
    {
        // Declared inside each call, so every Rupture clip starts its filter from zero.
        float lpState = 0f;
        return Make("poop_rupture", 1.1f, t =>
        {
            // The frequency argument starts at 102 and settles toward 62.
            float pop = Sin(62f + 40f * Mathf.Exp(-t * 18f), t) *
                        Mathf.Exp(-t * 7f) * 0.9f;
            float tear = Noise() * Mathf.Exp(-t * 38f) * 0.7f;
            float squeal = Sin(780f, t) * Mathf.Exp(-t * 8f) * 0.22f +
                           Sin(1170f, t) * Mathf.Exp(-t * 11f) * 0.14f;
            // One-pole low-pass filter: each sample moves 12% toward a fresh noise value, which
            // gives a duller noise than the raw tear.
            lpState += (Noise() - lpState) * 0.12f;
            // Silent until 0.08 s, then fully faded in by 0.18 s.
            float splat = lpState *
                          Mathf.Clamp01((t - 0.08f) / 0.1f) *
                          Mathf.Exp(-(t - 0.08f) * 2.6f) * 1.1f;
            return pop + tear + squeal + splat;
        });
    }

    /// <summary>Wet drop: a quick high falling chirp.</summary>
    public static AudioClip Drip() => Make("poop_drip", 0.18f, t =>
        0.55f * Chirp(1500f, 28f, t) * Env(t, 0.002f, 26f));

    /// <summary>Electric zap: square buzz, random crackle and a falling ping.</summary>
    public static AudioClip Zap() => Make("poop_zap", 0.24f, t =>
    {
        float buzz = Mathf.Sign(Sin(97f, t)) * 0.28f;
        // Takes two noise draws. The first passes 0.55 in about 22% of samples, so the crackle is
        // sparse.
        float crackle = (Noise() > 0.55f ? Noise() : 0f) * 0.9f;
        float ping = Sin(2700f - 1500f * t, t) * 0.22f;
        return (buzz + crackle + ping) * Mathf.Exp(-t * 13f);
    });

    /// <summary>Warning beep: two short 1320 Hz tones.</summary>
    public static AudioClip Beep() => Make("poop_beep", 0.30f, t =>
    {
        // Opens the tone for 0–0.07 s and 0.13–0.20 s.
        float gate = (t < 0.07f ? 1f : 0f) + (t > 0.13f && t < 0.20f ? 1f : 0f);
        // t % 0.13 restarts at each tone, so both tones fall from 1 to about 0.59.
        return 0.45f * Sin(1320f, t) * gate *
               (0.5f + 0.5f * Mathf.Cos((t % 0.13f) * 20f));
    });

    /// <summary>Deep, wet fart: a wobbling low sawtooth wave with noise.</summary>
    public static AudioClip Fart() => Make("poop_fart", 0.8f, t =>
    {
        float freq = 78f + 28f * Mathf.Sin(t * 31f) - 22f * t;
        // Ramps from -1 to 1 once per cycle of freq.
        float saw = (t * freq % 1f) * 2f - 1f;
        // Amplitude swings between 0.1 and 1 at 37 Hz.
        float pulse = 0.55f + 0.45f * Sin(37f, t);
        return (saw * 0.6f + Noise() * 0.18f) * pulse * Env(t, 0.03f, 2.2f);
    });

    /// <summary>Short filtered-noise buzz followed by three rising bell tones.</summary>
    public static AudioClip Patch()
    {
        float lpState = 0f;
        return Make("poop_patch", 1.0f, t =>
        {
            // A coefficient of 0.35 filters less than Rupture's 0.12, so this noise is brighter.
            lpState += (Noise() - lpState) * 0.35f;
            // 10 ms rise, then a linear fall to zero at 0.24 s.
            float buzz = lpState * (0.5f + 0.5f * Sin(95f, t)) *
                         (t < 0.24f ? Mathf.Clamp01(t / 0.01f) * (1f - t / 0.24f) : 0f) *
                         1.2f;
            float[] tones = { 784f, 988f, 1319f };
            float bell = 0f;
            for (int i = 0; i < tones.Length; i++)
            {
                // The bells start at 0.26, 0.36 and 0.46 s, after the buzz has ended. They
                // overlap, so they can sum to 0.9.
                float start = 0.26f + i * 0.10f;
                if (t >= start)
                    bell += Sin(tones[i], t) * Mathf.Exp(-(t - start) * 7f) * 0.3f;
            }
            return buzz + bell;
        });
    }
}
