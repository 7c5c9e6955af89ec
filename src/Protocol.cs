/*
 * Carries text messages over the network in numbered chunks and rebuilds them on the receiving
 * side. Encode turns text into gzipped UTF-8, Split cuts the bytes into chunks behind a 14-byte
 * header, TryParse checks and unpacks one received chunk, Reassembler.Add collects chunks per
 * sender and type until all have arrived, and Decode turns the joined payload back into text. The
 * gzip flag rides in the high bit of the type byte. Caps of 1024 chunks, 4 MB assembled and 16 MB
 * decompressed bound memory use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PackCheck
{
    internal static class Protocol
    {
        internal const byte Version = 1;
        /// <summary>
        /// Message types share byte 1 with GzipFlag, so type values must stay below 128.
        /// </summary>
        internal const byte Hello = 1;
        internal const byte Request = 2;
        internal const byte Detail = 3;
        internal const byte Verdict = 4;
        internal const byte GzipFlag = 128;
        internal const int HeaderSize = 14;           // see below
        internal const int MaxTotalBytes = 4 * 1024 * 1024;
        internal const int MaxChunks = 1024;

        // Chunk layout, little-endian:
        //   0     protocol version
        //   1     type | gzip flag
        //   2-5   session id
        //   6-7   chunk index
        //   8-9   chunk count
        //   10-13 slice length
        //   14..  slice

        internal static byte[] Encode(string text, out bool gzip)
        {
            // Null text is sent as an empty payload.
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            try
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so the GZipStream can be disposed first, which writes the
                    // gzip trailer, while ms is still readable; reading ms before gz closes would
                    // give incomplete data.
                    using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                        gz.Write(raw, 0, raw.Length);
                    gzip = true;
                    return ms.ToArray();
                }
            }
            catch
            {
                // If compression throws, the raw UTF-8 bytes go out and the flag tells the
                // receiver not to decompress. On success gzip is used even when it is not smaller.
                gzip = false;
                return raw;
            }
        }

        internal static string Decode(byte[] data, bool gzip)
        {
            if (!gzip) return Encoding.UTF8.GetString(data);
            using (var ms = new MemoryStream(data))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                byte[] buf = new byte[16 * 1024];
                int n;
                long total = 0;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // Caps the decompressed size at 16 MB so a small compressed payload cannot
                    // expand without limit; the exception goes to the caller.
                    if (total > 16L * 1024 * 1024) throw new InvalidDataException("payload too large");
                    outMs.Write(buf, 0, n);
                }
                return Encoding.UTF8.GetString(outMs.ToArray());
            }
        }

        internal struct Chunk
        {
            public byte ProtocolVersion;
            public byte Type;
            public bool Gzip;
            public uint Session;
            public ushort Index;
            public ushort Count;
            public byte[] Slice;
        }

        internal static List<byte[]> Split(byte type, bool gzip, uint session, byte[] payload, int chunkBytes)
        {
            // Chunks hold at least 256 bytes. Count is a ceiling division: 20000 bytes at 8192 per
            // chunk gives (20000 + 8191) / 8192 = 3 chunks of 8192, 8192 and 3616 bytes. An empty
            // payload still yields one chunk with an empty slice.
            chunkBytes = Math.Max(256, chunkBytes);
            int count = Math.Max(1, (payload.Length + chunkBytes - 1) / chunkBytes);
            // Index and count are written as 16-bit fields; the MaxChunks cap keeps them well
            // inside that range.
            if (count > MaxChunks) throw new InvalidOperationException("payload needs " + count + " chunks (max " + MaxChunks + ")");
            var outList = new List<byte[]>(count);
            for (int i = 0; i < count; i++)
            {
                int off = i * chunkBytes;
                int len = Math.Min(chunkBytes, payload.Length - off);
                if (len < 0) len = 0;
                var msg = new byte[HeaderSize + len];
                msg[0] = Version;
                msg[1] = (byte)(type | (gzip ? GzipFlag : 0));
                WriteU32(msg, 2, session);
                WriteU16(msg, 6, (ushort)i);
                WriteU16(msg, 8, (ushort)count);
                WriteU32(msg, 10, (uint)len);
                if (len > 0) Buffer.BlockCopy(payload, off, msg, HeaderSize, len);
                outList.Add(msg);
            }
            return outList;
        }

        internal static bool TryParse(byte[] msg, out Chunk c)
        {
            c = default(Chunk);
            if (msg == null || msg.Length < HeaderSize) return false;
            c.ProtocolVersion = msg[0];
            // Version 0 is rejected, but any other version passes through and is handed to the
            // receiver in the message.
            if (c.ProtocolVersion == 0) return false;
            // Masking off bit 7 recovers the plain type; the bit itself becomes the Gzip flag.
            c.Type = (byte)(msg[1] & ~GzipFlag);
            c.Gzip = (msg[1] & GzipFlag) != 0;
            c.Session = ReadU32(msg, 2);
            c.Index = ReadU16(msg, 6);
            c.Count = ReadU16(msg, 8);
            uint len = ReadU32(msg, 10);
            // Rejects zero or over-limit counts and indexes outside the count, so Reassembler can
            // index its parts array directly.
            if (c.Count == 0 || c.Count > MaxChunks || c.Index >= c.Count) return false;
            // The declared slice length must equal the bytes actually after the header, so
            // truncated or padded messages are refused.
            if ((uint)(msg.Length - HeaderSize) != len) return false;
            c.Slice = new byte[len];
            Buffer.BlockCopy(msg, HeaderSize, c.Slice, 0, (int)len);
            return true;
        }

        /// <summary>
        /// Little-endian helpers matching the header layout; they do no bounds checks, and callers
        /// ensure the header fits.
        /// </summary>
        private static void WriteU32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
        private static void WriteU16(byte[] b, int o, ushort v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        private static uint ReadU32(byte[] b, int o) { return (uint)b[o] | (uint)b[o + 1] << 8 | (uint)b[o + 2] << 16 | (uint)b[o + 3] << 24; }
        private static ushort ReadU16(byte[] b, int o) { return (ushort)(b[o] | b[o + 1] << 8); }
    }

    /// <summary>
    /// Keeps at most one message in progress for each sender and type pair; chunks are accepted in
    /// any order and joined by index.
    /// </summary>
    internal class Reassembler
    {
        private class Partial
        {
            public uint Session;
            public byte Type;
            public bool Gzip;
            public byte Version;
            public byte[][] Parts;
            public int Received;
            public long Bytes;
        }

        internal struct Message
        {
            public ulong Sender;
            public byte Type;
            public byte ProtocolVersion;
            public uint Session;
            public byte[] Payload;
            public bool Gzip;
        }

        /// <summary>
        /// Keyed as "sender:type", so one sender can build messages of different types at once.
        /// </summary>
        private readonly Dictionary<string, Partial> _partials = new Dictionary<string, Partial>();
        internal int Dropped;
        internal string LastDropReason;

        internal bool Add(ulong sender, byte[] raw, out Message done)
        {
            done = default(Message);
            Protocol.Chunk c;
            if (!Protocol.TryParse(raw, out c)) { Drop("malformed chunk"); return false; }
            string key = sender + ":" + c.Type;
            Partial p;
            // A chunk with a new session or a different chunk count starts over and discards the
            // chunks collected so far for that sender and type.
            if (!_partials.TryGetValue(key, out p) || p.Session != c.Session || p.Parts.Length != c.Count)
            {
                p = new Partial { Session = c.Session, Type = c.Type, Gzip = c.Gzip, Version = c.ProtocolVersion, Parts = new byte[c.Count][] };
                _partials[key] = p;
            }
            // A repeated index is counted as dropped; the message in progress keeps its earlier
            // copy.
            if (p.Parts[c.Index] != null) { Drop("duplicate chunk"); return false; }
            // Bytes is summed before the slice is stored, so an oversized message is discarded as
            // soon as it passes 4 MB rather than after completion.
            p.Bytes += c.Slice.Length;
            if (p.Bytes > Protocol.MaxTotalBytes)
            {
                _partials.Remove(key);
                Drop("message over 4 MB");
                return false;
            }
            p.Parts[c.Index] = c.Slice;
            p.Received++;
            if (p.Received < p.Parts.Length) return false;
            _partials.Remove(key);
            var payload = new byte[p.Bytes];
            int pos = 0;
            // Parts are joined in index order whatever the arrival order. Received reaches the
            // part count only when every index has been filled once, so no part is null here.
            foreach (var part in p.Parts) { Buffer.BlockCopy(part, 0, payload, pos, part.Length); pos += part.Length; }
            // Gzip and version come from the chunk that opened the message; later chunks are not
            // compared against them.
            done = new Message { Sender = sender, Type = p.Type, ProtocolVersion = p.Version, Session = p.Session, Payload = payload, Gzip = p.Gzip };
            return true;
        }

        internal void Forget(ulong sender)
        {
            // The trailing colon keeps sender 12 from matching the keys of sender 123.
            var pre = sender + ":";
            var drop = new List<string>();
            foreach (var k in _partials.Keys) if (k.StartsWith(pre, StringComparison.Ordinal)) drop.Add(k);
            foreach (var k in drop) _partials.Remove(k);
        }

        internal void Clear() { _partials.Clear(); }

        private void Drop(string why) { Dropped++; LastDropReason = why; }
    }
}
