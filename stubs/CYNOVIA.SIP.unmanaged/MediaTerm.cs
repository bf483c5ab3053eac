// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: the common part of the local media
// terms of its media engine (ILocalMediaTerm: connections between terms).

using System;
using System.Threading;

namespace CYNOVIA.SIP.unmanaged
{
    /// <summary>
    /// A term of the media engine. Every 20 ms the engine's clock asks each term for the frame it
    /// produces (Produce: a player's sound, an RTP term's received sound), mixes for each term the
    /// frames of the terms connected to it and hands it that mix (Consume: an RTP term sends it,
    /// a recorder writes it).
    /// <para>
    /// source.CreateConnection(destination, true) feeds the destination with what the source
    /// produces (its Rx signal); source.CreateConnection(destination, false) feeds it with what the
    /// source itself is fed (its Tx signal).
    /// </para>
    /// </summary>
    public abstract class MediaTerm : ILocalMediaTerm
    {
        private static int lastId = 0;

        protected readonly MediaEngine engine;
        private readonly string name;
        private readonly int id;
        private bool isDestroyed = false;

        /// <summary>
        /// The frame produced in the current tick (null: nothing).
        /// </summary>
        internal short[] rxFrame;

        /// <summary>
        /// The mix of the Rx signals of the sources in the current tick (null: no source).
        /// </summary>
        internal short[] rxMix;

        /// <summary>
        /// The whole mix fed into the term in the current tick (null: no source).
        /// </summary>
        internal short[] mix;

        protected MediaTerm(MediaEngine engine, string name)
        {
            this.engine = engine;
            this.name = name;
            this.id = Interlocked.Increment(ref lastId);
        }

        public bool IsDestroyed
        {
            get { return isDestroyed; }
        }

        /// <summary>
        /// Called on the clock thread under the engine lock: the frame of 160 samples this term
        /// produces now, or null.
        /// </summary>
        internal virtual short[] Produce()
        {
            return null;
        }

        /// <summary>
        /// Called on the clock thread under the engine lock with the mix of the terms connected to
        /// this one (null when none is connected).
        /// </summary>
        internal virtual void Consume(short[] frame)
        {
        }

        /// <summary>
        /// Releases what the term holds (sockets, files). Called once, under the engine lock.
        /// </summary>
        protected virtual void OnDestroy()
        {
        }

        public void Destroy()
        {
            lock (engine.sync)
            {
                if (isDestroyed)
                {
                    return;
                }
                isDestroyed = true;
                engine.RemoveTerm(this);
                OnDestroy();
            }
        }

        public void CreateConnection(ILocalMediaTerm destination, bool rxOrTX)
        {
            MediaTerm dst = destination as MediaTerm;
            if (dst == null)
            {
                throw new ArgumentException("destination is not a term of this media engine", "destination");
            }
            if (isDestroyed || dst.isDestroyed)
            {
                throw new InvalidOperationException(string.Format("cannot connect {0} to {1}: term is destroyed", name, dst.name));
            }
            engine.CreateConnection(this, dst, rxOrTX);
        }

        public void DestroyConnection(ILocalMediaTerm destination, bool rxOrTX)
        {
            MediaTerm dst = destination as MediaTerm;
            if (dst != null)
            {
                engine.DestroyConnection(this, dst, rxOrTX);
            }
        }

        public IntPtr GetPointer()
        {
            return new IntPtr(id);
        }

        public string Name
        {
            get { return name; }
        }

        public void DestroyAllConnections()
        {
            engine.DestroyAllConnections(this);
        }

        public override string ToString()
        {
            return name;
        }
    }
}
