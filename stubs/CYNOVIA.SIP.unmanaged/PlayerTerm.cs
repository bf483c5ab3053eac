// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the WAV player term of its media
// engine (IMediaGateway.CreateLocalPlayer).

using System;
using System.Collections.Generic;
using System.IO;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// Plays its sound (the files of the descriptor one after the other, repeatCount times) into
    /// the terms it is connected to, one 20 ms frame per tick from the tick after it got its sound.
    /// The end is reported by IPlayerEventHandler.OnEndOfFile, a file that cannot be read by
    /// OnFailedToOpenFile; both are delivered from HandleEvents.
    /// </summary>
    public class PlayerTerm : MediaTerm
    {
        private const int FrameSamples = 160;

        private readonly IPlayerEventHandler eventHandler;
        private short[] samples;
        private int position;
        private int repeatsLeft;
        private bool ended = false;

        internal PlayerTerm(MediaEngine engine, string name, int repeatCount, IPlayerEventHandler eventHandler)
            : base(engine, name)
        {
            this.eventHandler = eventHandler;
            this.repeatsLeft = repeatCount > 0 ? repeatCount : 1;
        }

        /// <summary>
        /// Reads the files of a descriptor: a file name, a file: URI, or a comma separated list
        /// of them (empty items are skipped). A name without extension that is not a file is a
        /// prompt of the program: prompts/&lt;name&gt;.wav in the program's folder.
        /// </summary>
        internal static short[] ReadDescriptor(string descriptor)
        {
            if (string.IsNullOrEmpty(descriptor))
            {
                throw new ArgumentException("empty player descriptor");
            }
            List<short> all = new List<short>();
            foreach (string item in descriptor.Split(','))
            {
                string fileName = item.Trim();
                if (fileName.Length == 0)
                {
                    continue;
                }
                if (fileName.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    fileName = new Uri(fileName).LocalPath;
                }
                else if (!File.Exists(fileName) && Path.GetExtension(fileName).Length == 0)
                {
                    fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prompts", fileName + ".wav");
                }
                all.AddRange(WavReader.Read(fileName));
            }
            return all.ToArray();
        }

        /// <summary>
        /// Gives the player its sound; called under the engine lock.
        /// </summary>
        internal void SetSound(short[] sound)
        {
            if (IsDestroyed || ended)
            {
                return;
            }
            samples = sound;
            position = 0;
            if (samples.Length == 0)
            {
                End();
            }
        }

        /// <summary>
        /// Reports that the sound cannot be had; called under the engine lock.
        /// </summary>
        internal void Fail(string errorMessage)
        {
            if (IsDestroyed || ended)
            {
                return;
            }
            ended = true;
            if (eventHandler != null)
            {
                IPlayerEventHandler h = eventHandler;
                engine.Post(delegate()
                {
                    h.OnFailedToOpenFile(errorMessage);
                });
            }
        }

        private void End()
        {
            ended = true;
            samples = null;
            if (eventHandler != null)
            {
                IPlayerEventHandler h = eventHandler;
                engine.Post(delegate()
                {
                    h.OnEndOfFile();
                });
            }
        }

        internal override short[] Produce()
        {
            if (ended || samples == null)
            {
                return null;
            }
            short[] frame = new short[FrameSamples];
            int n = 0;
            while (n < FrameSamples && !ended)
            {
                int count = Math.Min(FrameSamples - n, samples.Length - position);
                Array.Copy(samples, position, frame, n, count);
                n += count;
                position += count;
                if (position == samples.Length)
                {
                    position = 0;
                    repeatsLeft--;
                    if (repeatsLeft == 0)
                    {
                        End();
                    }
                }
            }
            return frame;
        }
    }
}
