/*
 * Plays short, procedurally generated feedback sounds through a fixed pool of child AudioSource
 * voices. The constructor builds the voice objects and synthesizes one clip per AudioCue up front.
 * Play then only has to classify the cue, pick a voice through AudioBudget.Choose and start the
 * cached clip. VoiceState entries mirror each source's category, priority, serial and playing
 * flag, and Play and Refresh resync that flag from isPlaying before they use it. Refresh reapplies
 * master volume with category gain and ducking, and Dispose stops everything before releasing the
 * clips and the voice hierarchy.
 */
using System;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public sealed class FeedbackAudio : IDisposable
    {
        private const int VoiceCount = AudioBudget.TotalVoices;
        /// <summary>
        /// Sample rate in Hz of every synthesized clip. A clip's sample count is its duration times
        /// this rate, so 0.14 s gives 3087 samples.
        /// </summary>
        private const int Rate = 22050;

        public float Volume
        {
            get { return volume; }
            // The value is clamped to 0..1 and pushed at once to every source through Refresh, so
            // a change also affects sounds already playing.
            set { volume = Mathf.Clamp01(value); Refresh(); }
        }
        private readonly GameObject root;
        /// <summary>
        /// sources[i] and voices[i] describe the same voice. The VoiceState holds the bookkeeping
        /// that AudioBudget.Choose reads.
        /// </summary>
        private readonly AudioSource[] sources = new AudioSource[VoiceCount];
        private readonly VoiceState[] voices = new VoiceState[VoiceCount];
        /// <summary>
        /// One cached clip per AudioCue, indexed by the cue's integer value both here and in Play.
        /// </summary>
        private readonly AudioClip[] clips = new AudioClip[Enum.GetValues(typeof(AudioCue)).Length];
        private float volume = 0.8f;
        /// <summary>
        /// Increasing stamp given to each newly started voice and stored as VoiceState.Serial.
        /// </summary>
        private int serial;

        public FeedbackAudio(GameObject parent)
        {
            // All voices are parented under this root, so Dispose releases the pool through a
            // single object.
            root = new GameObject("Priority audio voices");
            root.transform.SetParent(parent.transform);
            for (int i = 0; i < sources.Length; i++)
            {
                GameObject voice = new GameObject("Voice " + i);
                voice.transform.SetParent(root.transform);
                sources[i] = voice.AddComponent<AudioSource>();
                // Voices start only through Play. A spatialBlend of 0 makes them pure 2D, so
                // panStereo alone places them.
                sources[i].playOnAwake = false;
                sources[i].spatialBlend = 0;
                voices[i] = new VoiceState();
            }
            // Synthesizing every clip here keeps generation out of Play.
            for (int i = 0; i < clips.Length; i++) clips[i] = Synthesize((AudioCue)i);
        }

        /// <summary>
        /// Base gain per category before master volume is applied. Important falls to the default
        /// 0.42 and is loudest; Harvest is quietest at 0.075.
        /// </summary>
        private static float Gain(AudioCategory category)
        {
            switch (category)
            {
                case AudioCategory.Interface: return 0.22f;
                case AudioCategory.Combat: return 0.34f;
                case AudioCategory.Harvest: return 0.075f;
                default: return 0.42f;
            }
        }

        // Important voices may duck accompanying combat hits without changing their own clips.
        public void Refresh()
        {
            bool important = false;
            for (int i = 0; i < voices.Length; i++)
            {
                // isPlaying is read again because a finished clip does not clear the flag, and a
                // voice whose clip has ended no longer counts as Important.
                voices[i].Active = sources[i] != null && sources[i].isPlaying;
                if (voices[i].Active && voices[i].Category == AudioCategory.Important) important = true;
            }
            // Each source gets volume × category gain, halved for Harvest and Combat while any
            // Important voice plays. At volume 0.8 a Combat voice gets 0.272, or 0.136 when
            // ducked. Idle sources are rewritten too, using their last category.
            for (int i = 0; i < sources.Length; i++)
                if (sources[i] != null)
                    sources[i].volume = volume * Gain(voices[i].Category) *
                        (important && (voices[i].Category == AudioCategory.Harvest || voices[i].Category == AudioCategory.Combat) ? 0.5f : 1);
        }

        public static AudioCategory Category(AudioCue cue)
        {
            if (cue == AudioCue.Harvest) return AudioCategory.Harvest;
            // The order of checks matters: any cue at or after DestroyHuman is Combat even if it
            // also lies at or after Victory. Only other cues in the Victory range become
            // Important.
            if (cue >= AudioCue.AttackHuman && cue <= AudioCue.AttackMire || cue >= AudioCue.DestroyHuman) return AudioCategory.Combat;
            if (cue >= AudioCue.Victory) return AudioCategory.Important;
            return AudioCategory.Interface;
        }

        public bool Play(AudioCue cue, float pan = 0)
        {
            // When muted, nothing starts and false tells the caller the cue was dropped.
            if (volume <= 0) return false;
            // Flags are resynced so that voices whose clips have ended are seen as free by
            // AudioBudget.Choose.
            for (int i = 0; i < voices.Length; i++) voices[i].Active = sources[i] != null && sources[i].isPlaying;
            AudioCategory category = Category(cue);
            // Base priorities are Important 100, Interface 60, Combat 40 and Harvest 10. Error
            // then overrides to 80, above every other interface cue.
            int priority = category == AudioCategory.Interface ? 60 : category == AudioCategory.Combat ? 40 : category == AudioCategory.Harvest ? 10 : 100;
            if (cue == AudioCue.Error) priority = 80;
            if (cue >= AudioCue.DestroyHuman) priority = 65; // Later building, unit, and resource destructions may displace hits.
            int chosen = AudioBudget.Choose(voices, category, priority);
            // A negative index means the budget refused the cue. A missing source also drops the
            // cue instead of throwing.
            if (chosen < 0 || sources[chosen] == null) return false;
            // Stopping first lets a reused voice change clips without its old sound carrying on.
            sources[chosen].Stop();
            voices[chosen].Category = category;
            voices[chosen].Priority = priority;
            voices[chosen].Serial = ++serial;
            voices[chosen].Active = true;
            sources[chosen].clip = clips[(int)cue];
            // Pan is limited to ±0.7, so no cue plays from one speaker alone.
            sources[chosen].panStereo = Mathf.Clamp(pan, -0.7f, 0.7f);
            sources[chosen].volume = volume * Gain(category);
            sources[chosen].Play();
            // This applies ducking to the new voice if it is Harvest or Combat under an active
            // Important voice, and to the other voices if the new one is Important.
            Refresh();
            return true;
        }

        public static AudioClip Synthesize(AudioCue cue)
        {
            if (cue >= AudioCue.DestroyHuman) return SynthesizeDestruction(cue);
            // Attack cues map in enum order to GameFeedback indices starting at 0, and Harvest
            // reuses index 3.
            if (cue >= AudioCue.AttackHuman && cue <= AudioCue.AttackMire) return GameFeedback.Synthesize((int)cue - (int)AudioCue.AttackHuman);
            if (cue == AudioCue.Harvest) return GameFeedback.Synthesize(3);
            // Cues from Victory onward that reach this point get a longer three-step rising tone;
            // all others get a short blip.
            bool ascending = cue >= AudioCue.Victory;
            // 0.42 s for ascending cues, 0.065 s for the Interface and Camera clicks, and 0.14 s
            // otherwise.
            float duration = ascending ? 0.42f : cue == AudioCue.Interface || cue == AudioCue.Camera ? 0.065f : 0.14f;
            float[] samples = new float[(int)(Rate * duration)];
            double phase = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / (float)Rate;
                float fraction = time / duration;
                // Base pitch per cue. Error and Defeat share the low 160 Hz, and unlisted cues use
                // 900 Hz.
                double f = cue == AudioCue.Error || cue == AudioCue.Defeat ? 160 : cue == AudioCue.Train ? 1000 : cue == AudioCue.Group ? 850 : cue == AudioCue.Camera ? 500 : cue == AudioCue.Select ? 700 : cue == AudioCue.Warning ? 430 : cue == AudioCue.Build ? 570 : 900;
                // Ascending cues step through ×1, ×1.25 and ×1.5 at thirds of the duration. Other
                // cues glide up 25%, so Error rises from 160 Hz to nearly 200 Hz.
                f *= ascending ? fraction < 0.33 ? 1 : fraction < 0.66 ? 1.25 : 1.5 : 1 + 0.25 * fraction;
                // Accumulating phase, rather than computing sin(2πft), keeps the waveform
                // continuous while the frequency steps or glides.
                phase += 2 * Math.PI * f / Rate;
                // The envelope is a 4 ms linear attack, then a linear ramp to zero at the end
                // multiplied by exp(−2·fraction), so every clip ends in silence without a click.
                double gate = Math.Min(1, time / 0.004) * (1 - fraction) * Math.Exp(-fraction * 2);
                // A second harmonic at 12% adds brightness, and the 0.45 scale keeps the peak well
                // inside ±1.
                samples[i] = (float)((Math.Sin(phase) + Math.Sin(phase * 2) * 0.12) * gate * 0.45);
            }
            // Mono, non-streamed clip at Rate, filled with the whole buffer in one call.
            AudioClip c = AudioClip.Create("Original feedback " + cue, samples.Length, 1, Rate, false);
            c.SetData(samples, 0);
            return c;
        }
        public void Stop()
        {
            foreach (AudioSource source in sources) if (source != null) source.Stop();
            // Clearing Active keeps the bookkeeping consistent until the next resync from
            // isPlaying.
            foreach (VoiceState voice in voices) voice.Active = false;
        }

        private static AudioClip SynthesizeDestruction(AudioCue cue)
        {
            // DestroyHuman lasts 0.85 s and other destruction cues 0.65 s.
            float duration = cue == AudioCue.DestroyHuman ? 0.85f : 0.65f;
            float[] samples = new float[(int)(Rate * duration)];
            // A fixed seed with a 13/17/5 xorshift makes the noise, and so each destruction clip,
            // the same on every build.
            uint noise = 84713u;
            double phase = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / (float)Rate, fraction = time / duration;
                noise ^= noise << 13;
                noise ^= noise >> 17;
                noise ^= noise << 5;
                // The low 16 bits map to −1..1: 0 gives −1 and 65535 gives 1.
                float random = (noise & 65535) / 32767.5f - 1;
                // DestroyMagic sweeps down from 950 Hz to 300 Hz and DestroyHuman from 85 Hz to 35
                // Hz. Other destruction cues wobble around 180 Hz by ±75 Hz.
                double frequency = cue == AudioCue.DestroyMagic ? 950 - 650 * fraction : cue == AudioCue.DestroyHuman ? 85 - 50 * fraction : 180 + 75 * Math.Sin(fraction * 35f);
                phase += 2 * Math.PI * frequency / Rate;
                // Magic is mostly tone with 10% noise, Human is mostly noise over a low rumble,
                // and the rest are half noise and half tone.
                double tone = cue == AudioCue.DestroyMagic ? Math.Sin(phase) * 0.65 + Math.Sin(phase * 1.5) * 0.25 + random * 0.1
                    : cue == AudioCue.DestroyHuman ? random * 0.68 + Math.Sin(phase) * 0.32 : random * 0.5 + Math.Sin(phase) * 0.5;
                // Same 4 ms attack as the blips, but a faster exp(−4·fraction) decay times a ramp
                // to zero, scaled by 0.7.
                samples[i] = (float)(tone * Math.Min(1, time / 0.004) * Math.Exp(-fraction * 4) * (1 - fraction) * 0.7);
            }
            AudioClip c = AudioClip.Create("Original building destruction " + cue, samples.Length, 1, Rate, false);
            c.SetData(samples, 0);
            return c;
        }

        public void Dispose()
        {
            Stop();
            // Stop runs first, so no source is still playing a clip when that clip is released.
            // The voice objects are children of root.
            foreach (AudioClip clip in clips) UnityLifetime.Release(clip);
            UnityLifetime.Release(root);
        }
    }
}
