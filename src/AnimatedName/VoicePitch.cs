/*
 * Captures the local player's voice samples through a Harmony postfix on
 * UnityVoiceReceiver.SendToSources and copies them into a ring buffer under Gate. Update runs once
 * per frame. It checks voice activity on the receiver's clip, and when new samples have arrived
 * and a full 4096-sample window is buffered, it copies the newest window into Analysis and passes
 * it to Spectrum along with the clip's sample rate. GetBands reads the bands back using a clamped
 * frame time. Capture stores nothing until SetCaptureEnabled(true) has been called.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LabFusion.Voice;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace AnimatedName;

internal static class VoicePitch
{
    /// <summary>
    /// Guards Ring, write, available, revision, analysedRevision and captureEnabled, which Capture
    /// and Update share.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Holds two analysis windows; write is the next slot, and available counts valid samples up to
    /// 8192.
    /// </summary>
    private static readonly float[] Ring = new float[8192];
    private static readonly float[] Analysis = new float[PitchSpectrum.MaxSamples];
    private static readonly PitchSpectrum Spectrum = new PitchSpectrum();
    /// <summary>
    /// revision rises on every Capture call and analysedRevision records the last one Update
    /// handled, so each batch is analysed at most once.
    /// </summary>
    private static int write, available, revision, analysedRevision;
    private static bool captureEnabled;
    private static float lastAudioTime, lastVoiceActivity = float.NegativeInfinity;
    /// <summary>
    /// Reads a private field by reflection; if the field is absent this is null and Update treats
    /// the voice as inaudible.
    /// </summary>
    private static readonly FieldInfo ClipField =
        typeof(UnityVoiceReceiver).GetField("_voiceClip", BindingFlags.Instance | BindingFlags.NonPublic);
    private static HarmonyLib.Harmony harmony;
    private static float lastDisplayTime;

    internal static void Initialize()
    {
        var target = typeof(UnityVoiceReceiver).GetMethod("SendToSources", BindingFlags.NonPublic | BindingFlags.Static);
        // Without the target method nothing is patched, so Capture never runs.
        if (target == null)
        {
            Core.Warn("Pitch waveform: local voice sample hook unavailable.");
            return;
        }

        harmony = new HarmonyLib.Harmony("tallenor.animatedname.pitch");
        harmony.Patch(target,
            postfix: new HarmonyMethod(typeof(VoicePitch).GetMethod(nameof(Capture),
                BindingFlags.NonPublic | BindingFlags.Static)));
    }

    /// <summary>
    /// Harmony binds postfix parameters by name, so buffer and sampleCount must match the patched
    /// method's parameter names.
    /// </summary>
    private static void Capture(float[] buffer, int sampleCount)
    {
        if (buffer == null)
            return;
        lock (Gate)
        {
            if (!captureEnabled)
                return;
            // The count is capped at the array length. Example: 960 samples starting at write 8000
            // wrap around and end with write at 768.
            for (var i = 0; i < Math.Min(sampleCount, buffer.Length); i++)
            {
                Ring[write] = buffer[i];
                write = (write + 1) % Ring.Length;
                available = Math.Min(available + 1, Ring.Length);
            }
            revision++;
        }
    }

    internal static void SetCaptureEnabled(bool enabled)
    {
        lock (Gate)
        {
            captureEnabled = enabled;
            // Drops audio buffered before the toggle and marks the current revision as seen, so
            // old samples are never analysed.
            available = 0;
            analysedRevision = revision;
        }
        Spectrum.Clear();
        lastVoiceActivity = float.NegativeInfinity;
        lastAudioTime = lastDisplayTime = 0f;
    }

    internal static void Update()
    {
        var receiver = VoiceInfo.VoiceManager?.GetReceiver() as UnityVoiceReceiver;
        var clip = receiver != null ? ClipField?.GetValue(receiver) as AudioClip : null;
        var now = Time.unscaledTime;
        var audible = clip != null && clip.frequency > 0;
        if (audible && receiver.HasVoiceActivity())
            lastVoiceActivity = now;

        // Voice counts as active for 0.12 s after the last detected activity; after that the
        // buffer is emptied, so the next window must fill from fresh samples.
        if (!audible || now - lastVoiceActivity > 0.12f)
        {
            Spectrum.Silence();
            lock (Gate)
            {
                available = 0;
                analysedRevision = revision;
            }
            lastVoiceActivity = float.NegativeInfinity;
            return;
        }

        var rate = clip.frequency;

        lock (Gate)
        {
            if (revision == analysedRevision)
            {
                // No new samples have arrived; after 0.15 s with no analysis the spectrum is
                // silenced.
                if (Time.unscaledTime - lastAudioTime > 0.15f)
                    Spectrum.Silence();
                return;
            }
            analysedRevision = revision;
            var count = Math.Min(Analysis.Length, available);
            // A full window is required; at a 48000 Hz clip that is about 85 ms of audio after a
            // reset.
            if (count < Analysis.Length)
                return;
            // Copies the newest count samples oldest first; adding Ring.Length keeps the index
            // non-negative. Example: with write 100, the first index is (100-4096+8192)%8192 =
            // 4196.
            for (var i = 0; i < count; i++)
                Analysis[i] = Ring[(write - count + i + Ring.Length) % Ring.Length];
        }
        // Runs outside the lock so analysis does not hold up Capture; only Update writes Analysis.
        Spectrum.Update(Analysis, Analysis.Length, rate, Mod.waveformAdaptiveRange.Value);
        lastAudioTime = now;
    }

    internal static float[] GetBands(int count, bool slowDecay, float smoothing)
    {
        var now = Time.unscaledTime;
        // The clamp keeps the first call, where lastDisplayTime is 0, and long stalls from making
        // smoothing jump.
        var deltaTime = Mathf.Clamp(now - lastDisplayTime, 0f, 0.25f);
        lastDisplayTime = now;
        return Spectrum.GetBands(count, deltaTime, slowDecay, smoothing);
    }

    internal static void Shutdown()
    {
        // harmony stays null when Initialize found no target.
        harmony?.UnpatchSelf();
    }
}
