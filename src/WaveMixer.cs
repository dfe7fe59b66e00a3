/*
 * Loads WAV files as 16-bit stereo 44.1 kHz clips and mixes the playing voices, up to a cap, into
 * one winmm output stream. Start opens the device, prepares four native buffers and launches a
 * mixer thread. That thread waits for the driver to hand back the next buffer, lets Render sum
 * every unpaused voice into it, and queues it again. Play, StopVoice, SetVolume and SetPaused run
 * on callers' threads and only change Voice entries under a lock on the shared Voices list, which
 * Render also takes for each buffer. Stop joins the thread before resetting the device and freeing
 * the native buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace HalJordanRoR2
{
    /// <summary>
    /// Mixes many sounds into one output at once, and any clip may loop until stopped.
    /// Output is plain winmm waveOut, and the waveform is stereo and 44.1 kHz.
    /// </summary>
    internal static class WaveMixer
    {
        /// <summary>
        /// Holds a sound already in the mixer's format. Samples interleaves left and right, so a
        /// frame is two shorts and Frames is half the array length: 88,200 samples give 44,100
        /// frames and a Seconds of 1.
        /// </summary>
        internal sealed class Clip
        {
            internal readonly short[] Samples;
            internal readonly string Name;
            internal Clip(string name, short[] samples) { Name = name; Samples = samples; }
            internal int Frames => Samples.Length / 2;
            internal float Seconds => Frames / (float)SampleRate;
        }

        /// <summary>
        /// One playing instance of a clip. Id is the handle Play returns, and Render advances
        /// Position and Current and removes the voice once it ends.
        /// </summary>
        private sealed class Voice
        {
            internal int Id;
            internal Clip Clip;
            internal int Position; // frame within the clip
            internal bool Loop;
            internal bool Paused;
            internal float Volume; // target
            internal float Current; // where the ramp has got to, so volume moves even mid-buffer
            internal int FadeOutRemaining = -1; // frames left of fade-out, -1 while playing
        }

        internal const int SampleRate = 44100;

        // About 35 ms of buffering, as 4 x 8.7 ms.
        // Every sound goes through this mixer, so a late buffer stops all of them at once.
        private const int FramesPerBuffer = 384;
        private const int BufferCount = 4;
        /// <summary>
        /// Cap on simultaneous voices. At the cap, Play drops an existing voice to make room rather
        /// than refusing the new sound.
        /// </summary>
        private const int MaxVoices = 40;
        // Nothing may end on a step, so a stopped sound is ramped out.
        private const int FadeFrames = SampleRate / 100;

        /// <summary>
        /// Size of the native WAVEHDR and the offset of its dwFlags field. Both depend on pointer
        /// width because the structure holds pointer-sized members: 48 and 24 in a 64-bit process,
        /// 32 and 16 in a 32-bit one.
        /// </summary>
        private static readonly int HeaderSize = IntPtr.Size == 8 ? 48 : 32;
        private static readonly int FlagsOffset = IntPtr.Size == 8 ? 24 : 16;

        /// <summary>
        /// Every access locks this list itself, since callers add and change voices while the mixer
        /// thread renders and removes them.
        /// </summary>
        private static readonly List<Voice> Voices = new List<Voice>();
        /// <summary>
        /// Float accumulator for one buffer of interleaved stereo, summed before limiting. Pcm
        /// holds the limited 16-bit result that is copied into the native buffer.
        /// </summary>
        private static readonly float[] Mix = new float[FramesPerBuffer * 2];
        /// <summary>
        /// Native WAVEHDR blocks and their sample memory, one pair per buffer, allocated in Start
        /// and freed in Stop.
        /// </summary>
        private static readonly IntPtr[] Headers = new IntPtr[BufferCount];
        private static readonly IntPtr[] Data = new IntPtr[BufferCount];
        private static readonly short[] Pcm = new short[FramesPerBuffer * 2];

        private static IntPtr device = IntPtr.Zero;
        private static IntPtr bufferEvent = IntPtr.Zero;
        private static Thread thread;
        private static volatile bool running;
        /// <summary>
        /// Ids start at 1 so that 0 can mean a dropped sound.
        /// </summary>
        private static int nextId = 1;

        /// <summary>
        /// Set only once the device is open and the thread runs. Play returns 0 while it is false,
        /// and Run clears it if a write fails.
        /// </summary>
        internal static bool Ready { get; private set; }

        internal static void Start()
        {
            // 16-bit stereo PCM: BlockAlign is 2 channels times 2 bytes, so the byte rate is
            // 44,100 times 4 = 176,400.
            var format = new WaveFormat
            {
                FormatTag = 1,
                Channels = 2,
                SamplesPerSec = SampleRate,
                BitsPerSample = 16,
                BlockAlign = 4,
                AvgBytesPerSec = SampleRate * 4,
                Size = 0,
            };
            bufferEvent = CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero);
            // Opens the default device in event mode, so the driver signals bufferEvent whenever
            // it finishes a buffer, and Run can sleep on that event.
            int result = waveOutOpen(out device, WaveMapper, ref format, bufferEvent, IntPtr.Zero, CallbackEvent);
            // On failure Ready stays false, so Play drops every sound. Stop does nothing because
            // running was never set.
            if (result != 0)
            {
                Plugin.ModLogger.LogWarning("Sound effects mixer could not open the audio device (waveOutOpen " + result + ").");
                CloseHandle(bufferEvent);
                return;
            }
            for (int i = 0; i < BufferCount; i++)
            {
                Data[i] = Marshal.AllocHGlobal(FramesPerBuffer * 4);
                Headers[i] = Marshal.AllocHGlobal(HeaderSize);
                // Zeroes the whole header first, since the fields not written below must start
                // cleared.
                for (int b = 0; b < HeaderSize; b += 4) Marshal.WriteInt32(Headers[i], b, 0);
                // lpData sits at offset 0, and dwBufferLength comes right after the pointer: 384
                // frames times 4 bytes = 1,536 bytes.
                Marshal.WriteIntPtr(Headers[i], 0, Data[i]);
                Marshal.WriteInt32(Headers[i], IntPtr.Size, FramesPerBuffer * 4);
                waveOutPrepareHeader(device, Headers[i], HeaderSize);
                // Marks each prepared buffer as already played, so Run's first pass treats all
                // four as free and fills the whole queue at once.
                Marshal.WriteInt32(Headers[i], FlagsOffset, Marshal.ReadInt32(Headers[i], FlagsOffset) | WhdrDone);
            }
            running = true;
            // A background thread cannot keep the process alive, and the highest priority helps it
            // refill buffers before the driver runs dry.
            thread = new Thread(Run) { IsBackground = true, Name = "HalJordanMixer", Priority = ThreadPriority.Highest };
            thread.Start();
            Ready = true;
            // 384 frames times 4 buffers at 44,100 Hz is about 34.8 ms, which is printed as 35.
            Plugin.ModLogger.LogInfo("Sound effects mixer ready: " + SampleRate + " Hz stereo, "
                + BufferCount + "x" + FramesPerBuffer + " frames "
                + "(" + (FramesPerBuffer * BufferCount * 1000f / SampleRate).ToString("0") + " ms buffered).");
        }

        internal static void Stop()
        {
            // Also returns early when Start failed, since running is only set after the device has
            // opened.
            if (!running) return;
            running = false;
            // The thread must be out of Render and waveOutWrite before the buffers are freed. The
            // join allows up to one second, well beyond the thread's 20 ms wait.
            thread?.Join(TimeSpan.FromSeconds(1));
            // Reset hands every queued buffer back to the application, which must happen before
            // the headers can be unprepared.
            waveOutReset(device);
            for (int i = 0; i < BufferCount; i++)
            {
                waveOutUnprepareHeader(device, Headers[i], HeaderSize);
                Marshal.FreeHGlobal(Headers[i]);
                Marshal.FreeHGlobal(Data[i]);
            }
            waveOutClose(device);
            CloseHandle(bufferEvent);
            Ready = false;
        }

        /// <summary>Returns a handle to the voice, or 0 if the sound was dropped.</summary>
        internal static int Play(Clip clip, float volume, bool loop = false)
        {
            // A zero-frame clip is refused here. This also covers a file whose data chunk held
            // less than one whole frame.
            if (!Ready || clip == null || clip.Frames == 0) return 0;
            lock (Voices)
            {
                // Voices are appended in start order, so index order is age order. At 40 voices
                // the first one-shot found is removed; if all 40 loop, the oldest loop at index 0
                // goes. The removed voice ends at once, without the fade that StopVoice uses.
                if (Voices.Count >= MaxVoices)
                {
                    // Steal the oldest one-shot before resorting to the oldest loop.
                    int steal = Voices.FindIndex(v => !v.Loop);
                    Voices.RemoveAt(steal >= 0 ? steal : 0);
                }
                // Current starts equal to Volume, so a new voice begins at its target volume with
                // no ramp in from silence.
                var voice = new Voice { Id = nextId++, Clip = clip, Loop = loop, Volume = volume, Current = volume };
                Voices.Add(voice);
                return voice.Id;
            }
        }

        internal static void StopVoice(int id)
        {
            lock (Voices)
            {
                // Fades rather than cutting, because a mid-waveform stop is a click.
                Voice voice = Voices.Find(v => v.Id == id);
                // An unknown id is ignored. A voice that is already fading keeps its countdown, so
                // repeated calls cannot restart the 441-frame fade.
                if (voice != null && voice.FadeOutRemaining < 0) voice.FadeOutRemaining = FadeFrames;
            }
        }

        internal static bool IsPlaying(int id)
        {
            // Returns true from Play until Render or a later Play removes the voice, so it still
            // reports true while the voice is paused or fading out.
            lock (Voices) return Voices.Exists(v => v.Id == id);
        }

        internal static void SetVolume(int id, float volume)
        {
            // The new target takes effect over the next 384-frame buffer, where Render ramps
            // linearly towards it.
            lock (Voices)
            {
                Voice voice = Voices.Find(v => v.Id == id);
                if (voice != null) voice.Volume = volume; // eased rather than snapped, so it cannot click
            }
        }

        /// <summary>
        /// Holds or releases every voice at once. Resuming picks up exactly where each one stopped.
        /// </summary>
        internal static void SetPaused(bool paused)
        {
            // Only voices present now are changed, so a voice started later plays unpaused. Paused
            // voices still count towards MaxVoices and can be taken by Play.
            lock (Voices) foreach (Voice voice in Voices) voice.Paused = paused;
        }

        /// <summary>Loads a RIFF/WAV, as PCM or as float.</summary>
        internal static Clip Load(string path)
        {
            try
            {
                using (var br = new BinaryReader(File.OpenRead(path)))
                {
                    // Any failure, whether a short read or one of these checks, lands in the catch
                    // below and yields null.
                    if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
                    // Skips the RIFF size; chunk bounds are taken from the stream length instead.
                    br.ReadInt32();
                    if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");

                    int format = 0, channels = 0, rate = 0, bits = 0;
                    byte[] data = null;
                    // Walks the chunks while a full 8-byte chunk header remains, skipping every
                    // chunk other than fmt and data.
                    while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
                    {
                        string id = new string(br.ReadChars(4));
                        int size = br.ReadInt32();
                        // Chunks are padded to an even length, so a 7-byte chunk body is followed
                        // by one pad byte and next lies 8 bytes on.
                        long next = br.BaseStream.Position + size + (size & 1);
                        if (id == "fmt ")
                        {
                            // Reads the format tag, channels and sample rate, then skips the byte
                            // rate and block align to reach bits per sample.
                            format = br.ReadInt16(); channels = br.ReadInt16(); rate = br.ReadInt32();
                            br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16();
                            // WAVE_FORMAT_EXTENSIBLE keeps the real format under a sub-format GUID.
                            if (format == unchecked((short)0xFFFE) && size >= 40)
                            {
                                // 0xFFFE read as a signed short is -2, hence the unchecked cast in
                                // the test above. This line skips cbSize, the valid bits and the
                                // channel mask, and the first two bytes of the sub-format GUID
                                // then hold the plain format code, such as 1 or 3.
                                br.ReadInt16(); br.ReadInt16(); br.ReadInt32();
                                format = br.ReadInt16();
                            }
                        }
                        else if (id == "data") data = br.ReadBytes(Math.Min(size, (int)(br.BaseStream.Length - br.BaseStream.Position)));
                        // A chunk whose declared size runs past the end stops the walk, so a
                        // truncated data chunk keeps only the bytes that are present.
                        if (next > br.BaseStream.Length) break;
                        br.BaseStream.Position = next;
                    }
                    // Only PCM (1) and IEEE float (3) are accepted.
                    if (data == null || channels < 1 || rate <= 0 || (format != 1 && format != 3))
                        throw new InvalidDataException("unsupported WAV (format " + format + ", " + channels + " ch, " + rate + " Hz, " + bits + "-bit)");

                    string name = Path.GetFileNameWithoutExtension(path);
                    // This path needs the exact mixer format. Anything else, even 16-bit stereo at
                    // another rate, is decoded and resampled.
                    if (format == 1 && bits == 16 && channels == 2 && rate == SampleRate)
                    {
                        // Already what the mixer carries, so it stays as one copy of the file.
                        short[] s = new short[data.Length / 4 * 2];
                        // Copies whole frames only: a 1,027-byte chunk gives 256 frames, 512
                        // shorts and 1,024 copied bytes, and the trailing 3 bytes are dropped.
                        Buffer.BlockCopy(data, 0, s, 0, s.Length * 2);
                        return new Clip(name, s);
                    }
                    // Other formats become float stereo frames in Decode, then 16-bit shorts at
                    // 44,100 Hz in Resample.
                    float[] source = Decode(data, format, channels, bits, out int frames);
                    return new Clip(name, Resample(source, frames, rate));
                }
            }
            catch (Exception e)
            {
                // Returns null, which Play treats as a dropped sound.
                Plugin.ModLogger.LogWarning("Could not load sound " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns raw sample bytes into interleaved float stereo, nominally from -1 to 1. Frames
        /// counts whole frames only. Channels past the second are ignored, and a mono source is
        /// copied to both sides.
        /// </summary>
        private static float[] Decode(byte[] data, int format, int channels, int bits, out int frames)
        {
            int bytes = bits / 8;
            frames = data.Length / (bytes * channels);
            float[] source = new float[frames * 2];
            for (int f = 0; f < frames; f++)
            {
                for (int c = 0; c < 2; c++)
                {
                    int ch = Math.Min(c, channels - 1); // a mono clip is heard in both ears
                    int o = (f * channels + ch) * bytes;
                    float v;
                    if (format == 3) v = bits == 64 ? (float)BitConverter.ToDouble(data, o) : BitConverter.ToSingle(data, o);
                    else switch (bits)
                    {
                        // 8-bit PCM is unsigned, with 128 as silence.
                        case 8: v = (data[o] - 128) / 128f; break;
                        case 16: v = BitConverter.ToInt16(data, o) / 32768f; break;
                        // Puts the three little-endian bytes in the top of an int and shifts right
                        // by 8 to sign-extend: bytes 00 00 80 give -8,388,608, which becomes -1.0.
                        case 24: v = ((data[o] << 8 | data[o + 1] << 16 | data[o + 2] << 24) >> 8) / 8388608f; break;
                        // Any other integer depth is read as 32-bit signed.
                        default: v = BitConverter.ToInt32(data, o) / 2147483648f; break;
                    }
                    source[f * 2 + c] = v;
                }
            }
            return source;
        }

        /// <summary>
        /// Converts to 44,100 Hz by linear interpolation: output frame f reads source position f
        /// times rate/44,100. At 22,050 Hz the ratio is 0.5, the clip doubles in length, and output
        /// frame 3 is the average of source frames 1 and 2.
        /// </summary>
        private static short[] Resample(float[] source, int frames, int rate)
        {
            double ratio = rate / (double)SampleRate;
            // At the mixer rate the ratio is 1 and frac is 0, so the loop only converts float to
            // short, one frame for each frame.
            int outFrames = rate == SampleRate ? frames : (int)(frames / ratio);
            short[] samples = new short[outFrames * 2];
            for (int f = 0; f < outFrames; f++)
            {
                double at = f * ratio;
                int i = (int)at;
                float frac = (float)(at - i);
                // The neighbour is clamped to the last frame so the final output frames never read
                // past the end of the source.
                int j = Math.Min(i + 1, frames - 1);
                for (int c = 0; c < 2; c++)
                {
                    float a = source[i * 2 + c], b = source[j * 2 + c];
                    float v = (a + (b - a) * frac) * 32767f;
                    // Float sources may exceed full scale, so each value is clamped to the short
                    // range before the cast.
                    samples[f * 2 + c] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));
                }
            }
            return samples;
        }

        /// <summary>
        /// Fills buffers in strict rotation and relies on the driver to play them in the order they
        /// were written.
        /// </summary>
        private static void Run()
        {
            int next = 0;
            while (running)
            {
                IntPtr header = Headers[next];
                // Set by the driver once the buffer has been played.
                if ((Marshal.ReadInt32(header, FlagsOffset) & WhdrDone) == 0)
                {
                    // The flag is checked again after each wake. The 20 ms timeout also lets the
                    // loop notice running turning false.
                    WaitForSingleObject(bufferEvent, 20);
                    continue;
                }
                Render();
                Marshal.Copy(Pcm, 0, Data[next], Pcm.Length);
                // Clears the done bit before queuing, so the buffer reads as busy until the driver
                // sets the bit again.
                Marshal.WriteInt32(header, FlagsOffset, Marshal.ReadInt32(header, FlagsOffset) & ~WhdrDone);
                int result = waveOutWrite(device, header, HeaderSize);
                if (result != 0)
                {
                    Plugin.ModLogger.LogWarning("Sound effects mixer stopped (waveOutWrite " + result + ").");
                    // Voices stop being accepted; Stop still frees the device, because it checks
                    // running, which stays set.
                    Ready = false;
                    return;
                }
                next = (next + 1) % BufferCount;
            }
        }

        /// <summary>Fills Pcm with the next FramesPerBuffer frames of every playing voice.</summary>
        private static void Render()
        {
            Array.Clear(Mix, 0, Mix.Length);
            lock (Voices)
            {
                // Walks backwards so that RemoveAt on a finished voice does not shift voices still
                // to be visited.
                for (int v = Voices.Count - 1; v >= 0; v--)
                {
                    Voice voice = Voices[v];
                    if (voice.Paused) continue; // keeps its place while paused
                    short[] s = voice.Clip.Samples;
                    int frames = voice.Clip.Frames;
                    // The ramp rides the gain inside the buffer, so a volume change, a fade and the
                    // fade-out all land on the very frame they refer to rather than on the next one.
                    float from = voice.Current;
                    // Spreads a volume change across the buffer: from 0.2 to 0.6 the step is 0.4 /
                    // 384, so frame 192 plays at 0.4.
                    float step = (voice.Volume - from) / FramesPerBuffer;
                    bool finished = false;
                    for (int n = 0; n < FramesPerBuffer; n++)
                    {
                        if (voice.Position >= frames)
                        {
                            // A one-shot ends after its last frame; a loop wraps to frame 0 within
                            // the same buffer.
                            if (!voice.Loop) { finished = true; break; }
                            voice.Position = 0;
                        }
                        // Dividing by 32,768 maps a full-scale sample at volume 1 to about 1.0 in
                        // Mix.
                        float gain = (from + step * n) * (1f / 32768f);
                        if (voice.FadeOutRemaining >= 0)
                        {
                            if (voice.FadeOutRemaining == 0) { finished = true; break; }
                            // The fade-out scales the ramped gain: 441 frames left gives full
                            // gain, 220 about half, and at 0 the voice ends. The count carries
                            // across buffers.
                            gain *= voice.FadeOutRemaining / (float)FadeFrames;
                            voice.FadeOutRemaining--;
                        }
                        int at = voice.Position * 2;
                        Mix[n * 2] += s[at] * gain;
                        Mix[n * 2 + 1] += s[at + 1] * gain;
                        voice.Position++;
                    }
                    // The ramp has reached the target by the buffer's end, so the next buffer
                    // starts from it.
                    voice.Current = voice.Volume;
                    if (finished) Voices.RemoveAt(v);
                }
            }
            // Soft limit: everything stacks into one output, and simply clipping it sounds like
            // breaking up rather than being loud.
            for (int i = 0; i < Mix.Length; i++)
            {
                float v = Mix[i];
                float a = Math.Abs(v);
                // Passes levels up to 0.8 unchanged. Above that, tanh bends the level towards 1.0
                // without reaching it, so the cast below stays within short range: a mix of 1.0
                // comes out at about 0.952, and 2.0 at nearly 1.0.
                if (a > 0.8f) { a = 0.8f + 0.2f * (float)Math.Tanh((a - 0.8f) / 0.2f); v = Math.Sign(v) * a; }
                Pcm[i] = (short)(v * 32767f);
            }
        }

        /// <summary>
        /// Mirrors the 18-byte WAVEFORMATEX structure. Pack = 2 keeps the fields at its offsets,
        /// and a Size (cbSize) of 0 means no extra format bytes follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat
        {
            public short FormatTag, Channels;
            public int SamplesPerSec, AvgBytesPerSec;
            public short BlockAlign, BitsPerSample, Size;
        }

        /// <summary>
        /// WAVE_MAPPER lets Windows choose the default output device, CALLBACK_EVENT makes the
        /// callback argument an event handle, and WHDR_DONE is the dwFlags bit set when a buffer
        /// has finished playing.
        /// </summary>
        private const int WaveMapper = -1;
        private const int CallbackEvent = 0x00050000;
        private const int WhdrDone = 1;
        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, IntPtr name);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
