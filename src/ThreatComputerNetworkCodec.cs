/*
 * Defines a binary message protocol with nine message kinds. Each Encode method goes through
 * Write, which emits a 4-byte magic value and a one-byte kind from 1 to 9 before the fields,
 * written in little-endian order. Each TryRead method goes through Read or ReadVariable, which
 * check byte length, magic and kind; the method then range-checks the decoded fields and returns
 * false with a default struct when any check fails. Photos travel as one PhotoBegin, which carries
 * the length, chunk count, dimensions and a 32-byte digest, followed by PhotoChunk messages of up
 * to 960 bytes each. Sha256 and FixedTimeDigestEquals produce and compare digests of that size,
 * and TryReadPngDimensions applies the same dimension bounds as TryReadPhotoBegin.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class ThreatComputerNetworkCodec
    {
        /// <summary>
        /// Written first by Write and compared first by ReadVariable, so a mismatch rejects a
        /// message before its kind is examined.
        /// </summary>
        internal const uint Magic = 0x39434454u;
        /// <summary>
        /// Protocol and Build are sent in Hello and Welcome; the readers decode the version fields
        /// but never compare them against these constants.
        /// </summary>
        internal const ushort Protocol = 4;
        internal const ushort Build = 69;
        internal const uint Capabilities = 0x1F;
        /// <summary>
        /// Values 0 to 3 are the only ScreenState bytes TryReadProbe accepts; state 1 also needs a
        /// nonzero PendingId and state 2 a nonzero PrintingId.
        /// </summary>
        internal enum DisplayState : byte { Standby = 0, Pending = 1, Printing = 2, Displayed = 3 }
        /// <summary>
        /// Upper bound on every incoming array, and also the largest Width or Height that
        /// TryReadPhotoBegin accepts.
        /// </summary>
        internal const int MaximumMessageBytes = 2048;
        /// <summary>
        /// 512 x 1024 = 524288 bytes, the largest photo length that TryReadPhotoBegin and
        /// PhotoLengthValid accept.
        /// </summary>
        internal const int MaximumPhotoBytes = 512 * 1024;
        internal const int ChunkBytes = 960;
        /// <summary>
        /// Chunks needed for the largest photo: 524288 / 960 = 546.13, rounded up to 547, so valid
        /// chunk indexes run from 0 to 546.
        /// </summary>
        internal const int MaximumChunks = 547;
        /// <summary>
        /// Size of a SHA-256 digest; PhotoBegin writes its Digest raw with no length prefix, so
        /// this size fixes that message's total length.
        /// </summary>
        internal const int DigestBytes = 32;

        /// <summary>
        /// Encoded as 5 header bytes plus 2 + 2 + 4, giving the 13 bytes TryReadHello demands.
        /// </summary>
        internal struct Hello { internal ushort ProtocolVersion, BuildVersion; internal uint Features; }
        /// <summary>
        /// Encoded as 5 + 2 + 2 + 1 + 8 = 18 bytes, with Accepted sent as a byte that must be 0 or
        /// 1.
        /// </summary>
        internal struct Welcome
        {
            internal ushort ProtocolVersion, BuildVersion;
            internal bool Accepted;
            internal ulong SessionEpoch;
        }
        /// <summary>
        /// Field order matches both EncodeProbe and TryReadProbe: 94 payload bytes plus the 5-byte
        /// header give the 99 bytes the reader requires.
        /// </summary>
        internal struct StateProbe
        {
            internal ulong SessionEpoch;
            internal uint Revision;
            internal byte ScreenState;
            internal ulong FurnitureNetworkId;
            internal bool FurnitureAttached;
            internal uint PendingId, PrintingId, DisplayedId;
            internal int PendingBytes, PrintingBytes, DisplayedBytes;
            /// <summary>
            /// The start times only need to be finite, while PendingLifetime must lie in 1..120 and
            /// PrintDuration in 1..180, the same ranges the player settings allow.
            /// </summary>
            internal double PendingStartedAt;
            internal float PendingLifetime;
            internal double PrintStartedAt;
            internal float PrintDuration;
            internal int LivingMonsters;
            internal float CombinedPower, HostNormalizedCount, HostNormalizedPower;
            internal double ServerTime;
        }
        internal struct PhotoRequest { internal ulong SessionEpoch; internal uint PhotoId; }
        /// <summary>
        /// 54 payload bytes plus the header make 59; ChunkCount must equal Length divided by 960,
        /// rounded up.
        /// </summary>
        internal struct PhotoBegin
        {
            internal ulong SessionEpoch;
            internal uint PhotoId;
            internal int Length;
            internal ushort ChunkCount, Width, Height;
            internal byte[] Digest;
        }
        /// <summary>
        /// Variable length: 21 bytes of header and fields plus 1..960 data bytes, so 22 to 981
        /// bytes on the wire.
        /// </summary>
        internal struct PhotoChunk
        {
            internal ulong SessionEpoch;
            internal uint PhotoId;
            internal ushort Index;
            internal byte[] Bytes;
        }
        internal struct PhotoAck
        {
            internal ulong SessionEpoch;
            internal uint PhotoId;
            internal bool Valid;
        }

        internal static byte[] EncodeHello()
        {
            return Write(1, w =>
            {
                w.Write(Protocol);
                w.Write(Build);
                w.Write(Capabilities);
            });
        }
        internal static byte[] EncodeWelcome(bool accepted, ulong epoch)
        {
            return Write(2, w =>
            {
                w.Write(Protocol);
                w.Write(Build);
                // Booleans go out as exactly 0 or 1 because ReadBool rejects any other byte.
                w.Write(accepted ? (byte)1 : (byte)0);
                w.Write(epoch);
            });
        }
        internal static byte[] EncodeProbe(StateProbe s)
        {
            return Write(3, w =>
            {
                // This order must stay in step with TryReadProbe; any reordering or added field
                // breaks the fixed 99-byte check.
                w.Write(s.SessionEpoch); w.Write(s.Revision); w.Write(s.ScreenState);
                w.Write(s.FurnitureNetworkId); w.Write(s.FurnitureAttached ? (byte)1 : (byte)0);
                w.Write(s.PendingId); w.Write(s.PrintingId); w.Write(s.DisplayedId);
                w.Write(s.PendingBytes); w.Write(s.PrintingBytes); w.Write(s.DisplayedBytes);
                w.Write(s.PendingStartedAt); w.Write(s.PendingLifetime); w.Write(s.PrintStartedAt); w.Write(s.PrintDuration);
                w.Write(s.LivingMonsters); w.Write(s.CombinedPower); w.Write(s.HostNormalizedCount); w.Write(s.HostNormalizedPower);
                w.Write(s.ServerTime);
            });
        }
        internal static byte[] EncodePhotoRequest(ulong epoch, uint id)
        {
            return Write(4, w => { w.Write(epoch); w.Write(id); });
        }
        internal static byte[] EncodePhotoBegin(PhotoBegin b)
        {
            return Write(5, w =>
            {
                w.Write(b.SessionEpoch); w.Write(b.PhotoId); w.Write(b.Length);
                // The digest array is written raw; one that is not 32 bytes produces a message
                // TryReadPhotoBegin rejects on length.
                w.Write(b.ChunkCount); w.Write(b.Width); w.Write(b.Height); w.Write(b.Digest);
            });
        }
        internal static byte[] EncodePhotoChunk(ulong epoch, uint id, ushort index, byte[] bytes, int offset, int length)
        {
            return Write(6, w =>
            {
                // Runs after the header is written, so a throw abandons the partial buffer.
                // Comparing offset with bytes.Length - length avoids overflowing offset + length:
                // with a 2000-byte array and length 80, offset 1920 passes and 1921 throws.
                if (bytes == null || length < 1 || length > ChunkBytes || offset < 0 || offset > bytes.Length - length) throw new ArgumentOutOfRangeException("length");
                // The length is sent as a ushort ahead of the data so TryReadPhotoChunk knows how
                // many bytes to take.
                w.Write(epoch); w.Write(id); w.Write(index); w.Write((ushort)length); w.Write(bytes, offset, length);
            });
        }
        internal static byte[] EncodePhotoAck(ulong epoch, uint id, bool valid)
        {
            return Write(7, w => { w.Write(epoch); w.Write(id); w.Write(valid ? (byte)1 : (byte)0); });
        }
        internal static byte[] EncodePrintRequest(ulong epoch, uint id, ulong furnitureId)
        {
            return Write(8, w => { w.Write(epoch); w.Write(id); w.Write(furnitureId); });
        }
        internal static byte[] EncodePrintResult(ulong epoch, uint id, ulong furnitureId, PrintOutcome outcome)
        {
            return Write(9, w =>
            {
                // Refuses to emit anything TryReadPrintResult would reject: an outcome outside
                // Accepted..Busy, or a zero identifier.
                if (outcome < PrintOutcome.Accepted || outcome > PrintOutcome.Busy || epoch == 0 || id == 0 || furnitureId == 0)
                    throw new ArgumentOutOfRangeException("outcome");
                w.Write(epoch); w.Write(id); w.Write(furnitureId); w.Write((byte)outcome);
            });
        }

        /// <summary>
        /// Sent as a single byte; both the encoder and the reader accept only 0 to 4.
        /// </summary>
        internal enum PrintOutcome : byte
        {
            Accepted = 0,
            Stale = 1,
            Ineligible = 2,
            Throttled = 3,
            Busy = 4
        }
        internal struct PrintRequest
        {
            internal ulong SessionEpoch, FurnitureId;
            internal uint PhotoId;
        }
        internal struct PrintResult
        {
            internal ulong SessionEpoch, FurnitureId;
            internal uint PhotoId;
            internal PrintOutcome Outcome;
        }

        internal static bool TryReadPrintResult(byte[] data, out PrintResult result)
        {
            PrintResult decoded = default(PrintResult);
            // 26 = 5 header bytes + 8 + 4 + 8 + 1.
            bool ok = Read(data, 26, 9, r =>
            {
                decoded.SessionEpoch = r.ReadUInt64(); decoded.PhotoId = r.ReadUInt32(); decoded.FurnitureId = r.ReadUInt64(); decoded.Outcome = (PrintOutcome)r.ReadByte();
            });
            // A zero identifier or an out-of-range outcome replaces the result with the default,
            // whose zero SessionEpoch makes the return value false.
            result = ok && decoded.SessionEpoch != 0 && decoded.PhotoId != 0 && decoded.FurnitureId != 0 &&
                decoded.Outcome >= PrintOutcome.Accepted && decoded.Outcome <= PrintOutcome.Busy ? decoded : default(PrintResult);
            return result.SessionEpoch != 0;
        }

        private static byte[] Write(byte kind, Action<BinaryWriter> action)
        {
            // 160 is only the starting capacity; the stream grows when a payload needs more.
            using (MemoryStream memory = new MemoryStream(160))
            using (BinaryWriter w = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                // Every message starts with the same 5-byte header that ReadVariable checks.
                w.Write(Magic);
                w.Write(kind);
                action(w);
                // ToArray returns only the written bytes, so the result is exactly the header plus
                // the payload.
                return memory.ToArray();
            }
        }
        private static bool Read(byte[] data, int length, byte kind, Action<BinaryReader> action)
        {
            // Fixed-size messages must match their exact length, so a missing or extra field fails
            // before any parsing.
            if (data == null || data.Length != length || data.Length > MaximumMessageBytes) return false;
            return ReadVariable(data, kind, action);
        }
        private static bool ReadVariable(byte[] data, byte kind, Action<BinaryReader> action)
        {
            // Five bytes is the header alone; anything shorter cannot hold both the magic value
            // and the kind.
            if (data == null || data.Length < 5 || data.Length > MaximumMessageBytes) return false;
            try
            {
                using (MemoryStream memory = new MemoryStream(data, false))
                using (BinaryReader r = new BinaryReader(memory))
                {
                    if (r.ReadUInt32() != Magic || r.ReadByte() != kind) return false;
                    action(r);
                    // Requiring the whole buffer to be consumed rejects trailing bytes, which
                    // matters for chunks, whose total length is not fixed in advance.
                    return memory.Position == memory.Length;
                }
            }
            catch (Exception exception)
            {
                // Truncated input, and the InvalidDataException thrown by ReadBool or the chunk
                // checks, become a false return; any other exception is rethrown.
                if (exception is EndOfStreamException || exception is IOException || exception is InvalidDataException || exception is ArgumentException) return false;
                throw;
            }
        }
        private static bool ReadBool(BinaryReader r)
        {
            byte value = r.ReadByte();
            // Any byte other than 0 or 1 fails the whole message through the catch in
            // ReadVariable.
            if (value > 1) throw new InvalidDataException("Invalid Boolean");
            return value == 1;
        }
        internal static bool TryReadHello(byte[] data, out Hello result)
        {
            Hello decoded = default(Hello);
            bool ok = Read(data, 13, 1, r => { decoded.ProtocolVersion = r.ReadUInt16(); decoded.BuildVersion = r.ReadUInt16(); decoded.Features = r.ReadUInt32(); });
            result = ok ? decoded : default(Hello);
            return ok;
        }
        internal static bool TryReadWelcome(byte[] data, out Welcome result)
        {
            Welcome decoded = default(Welcome);
            bool ok = Read(data, 18, 2, r =>
            {
                decoded.ProtocolVersion = r.ReadUInt16(); decoded.BuildVersion = r.ReadUInt16(); decoded.Accepted = ReadBool(r); decoded.SessionEpoch = r.ReadUInt64();
            });
            result = ok ? decoded : default(Welcome);
            return ok;
        }
        internal static bool TryReadProbe(byte[] data, out StateProbe result)
        {
            StateProbe decoded = default(StateProbe);
            bool ok = Read(data, 99, 3, r =>
            {
                decoded.SessionEpoch = r.ReadUInt64(); decoded.Revision = r.ReadUInt32(); decoded.ScreenState = r.ReadByte();
                decoded.FurnitureNetworkId = r.ReadUInt64(); decoded.FurnitureAttached = ReadBool(r);
                decoded.PendingId = r.ReadUInt32(); decoded.PrintingId = r.ReadUInt32(); decoded.DisplayedId = r.ReadUInt32();
                decoded.PendingBytes = r.ReadInt32(); decoded.PrintingBytes = r.ReadInt32(); decoded.DisplayedBytes = r.ReadInt32();
                decoded.PendingStartedAt = r.ReadDouble(); decoded.PendingLifetime = r.ReadSingle(); decoded.PrintStartedAt = r.ReadDouble(); decoded.PrintDuration = r.ReadSingle();
                decoded.LivingMonsters = r.ReadInt32(); decoded.CombinedPower = r.ReadSingle(); decoded.HostNormalizedCount = r.ReadSingle(); decoded.HostNormalizedPower = r.ReadSingle();
                decoded.ServerTime = r.ReadDouble();
            });
            // Beyond parsing, the probe must have a ScreenState within DisplayState and each
            // id/byte-count pair valid per PhotoLengthValid.
            // ThreatComputerWaveformSyncPolicy.ValidNetworkReading must accept the reading,
            // ServerTime must be finite and non-negative, and the lifetime and duration must be in
            // range. A Displayed state does not require a nonzero DisplayedId.
            if (!ok || decoded.ScreenState > 3 || !PhotoLengthValid(decoded.PendingId, decoded.PendingBytes) || !PhotoLengthValid(decoded.PrintingId, decoded.PrintingBytes) || !PhotoLengthValid(decoded.DisplayedId, decoded.DisplayedBytes) ||
                !ThreatComputerWaveformSyncPolicy.ValidNetworkReading(decoded.LivingMonsters, decoded.CombinedPower, decoded.HostNormalizedCount, decoded.HostNormalizedPower) ||
                !Finite(decoded.ServerTime) || decoded.ServerTime < 0 || !Finite(decoded.PendingStartedAt) || !Finite(decoded.PrintStartedAt) ||
                !Finite(decoded.PendingLifetime) || decoded.PendingLifetime < 1f || decoded.PendingLifetime > 120f ||
                !Finite(decoded.PrintDuration) || decoded.PrintDuration < 1f || decoded.PrintDuration > 180f ||
                (decoded.ScreenState == 1 && decoded.PendingId == 0) || (decoded.ScreenState == 2 && decoded.PrintingId == 0)) { result = default(StateProbe); return false; }
            result = decoded; return true;
        }
        internal static bool PhotoLengthValid(uint id, int length)
        {
            // Id 0 means no photo and requires a length of 0; otherwise the length must be
            // 20..524288. For example, (0, 0) and (7, 5000) pass, while (0, 5) and (7, 10) fail.
            return id == 0 ? length == 0 : length >= 20 && length <= MaximumPhotoBytes;
        }
        /// <summary>
        /// Needed because range checks such as PendingLifetime &lt; 1f are false for NaN, so NaN
        /// would otherwise slip through them.
        /// </summary>
        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        internal static bool TryReadPhotoRequest(byte[] bytes, out PhotoRequest result)
        {
            PhotoRequest decoded = default(PhotoRequest);
            bool ok = Read(bytes, 17, 4, r => { decoded.SessionEpoch = r.ReadUInt64(); decoded.PhotoId = r.ReadUInt32(); });
            result = ok && decoded.SessionEpoch != 0 && decoded.PhotoId != 0 ? decoded : default(PhotoRequest);
            // result is already the default whenever a check failed, so testing its PhotoId
            // reflects all the zero checks above.
            return ok && result.PhotoId != 0;
        }
        internal static bool TryReadPhotoBegin(byte[] bytes, out PhotoBegin result)
        {
            PhotoBegin decoded = default(PhotoBegin); decoded.Digest = Array.Empty<byte>();
            bool ok = Read(bytes, 59, 5, r =>
            {
                decoded.SessionEpoch = r.ReadUInt64(); decoded.PhotoId = r.ReadUInt32(); decoded.Length = r.ReadInt32();
                decoded.ChunkCount = r.ReadUInt16(); decoded.Width = r.ReadUInt16(); decoded.Height = r.ReadUInt16(); decoded.Digest = r.ReadBytes(DigestBytes);
            });
            // For a Length of 2000, ChunkCount must be (2000 + 959) / 960 = 3. Width and Height
            // must each lie in 16..2048 with an area of at most 1048576 pixels, computed in long
            // so the product cannot overflow; 2048x1024 (2097152) fails.
            if (!ok || decoded.SessionEpoch == 0 || decoded.PhotoId == 0 || decoded.Length < 20 || decoded.Length > MaximumPhotoBytes || decoded.ChunkCount != (decoded.Length + ChunkBytes - 1) / ChunkBytes ||
                decoded.Width < 16 || decoded.Height < 16 || decoded.Width > MaximumMessageBytes || decoded.Height > MaximumMessageBytes || (long)decoded.Width * decoded.Height > 1048576L || decoded.Digest.Length != DigestBytes) { result = default(PhotoBegin); return false; }
            result = decoded; return true;
        }
        internal static bool TryReadPhotoChunk(byte[] bytes, out PhotoChunk result)
        {
            PhotoChunk decoded = default(PhotoChunk); decoded.Bytes = Array.Empty<byte>();
            bool ok = ReadVariable(bytes, 6, r =>
            {
                decoded.SessionEpoch = r.ReadUInt64(); decoded.PhotoId = r.ReadUInt32(); decoded.Index = r.ReadUInt16();
                // A zero or over-960 length throws before any data is read, and the next check
                // catches a buffer that ends early, because ReadBytes returns fewer bytes instead
                // of throwing.
                ushort length = r.ReadUInt16(); if (length == 0 || length > ChunkBytes) throw new InvalidDataException("chunk length"); decoded.Bytes = r.ReadBytes(length);
                if (decoded.Bytes.Length != length) throw new InvalidDataException("short chunk");
            });
            // Index is checked only against the 547-chunk maximum, not against any PhotoBegin's
            // ChunkCount.
            if (!ok || decoded.SessionEpoch == 0 || decoded.PhotoId == 0 || decoded.Index >= MaximumChunks) { result = default(PhotoChunk); return false; }
            result = decoded; return true;
        }
        internal static bool TryReadPhotoAck(byte[] bytes, out PhotoAck result)
        {
            PhotoAck decoded = default(PhotoAck);
            bool ok = Read(bytes, 18, 7, r => { decoded.SessionEpoch = r.ReadUInt64(); decoded.PhotoId = r.ReadUInt32(); decoded.Valid = ReadBool(r); });
            result = ok && decoded.SessionEpoch != 0 && decoded.PhotoId != 0 ? decoded : default(PhotoAck);
            return ok && result.PhotoId != 0;
        }
        internal static bool TryReadPrintRequest(byte[] bytes, out PrintRequest result)
        {
            PrintRequest decoded = default(PrintRequest);
            // 25 = 5 header bytes + 8 + 4 + 8.
            bool ok = Read(bytes, 25, 8, r => { decoded.SessionEpoch = r.ReadUInt64(); decoded.PhotoId = r.ReadUInt32(); decoded.FurnitureId = r.ReadUInt64(); });
            result = ok && decoded.SessionEpoch != 0 && decoded.PhotoId != 0 && decoded.FurnitureId != 0 ? decoded : default(PrintRequest);
            return ok && result.PhotoId != 0;
        }
        internal static byte[] Sha256(byte[] bytes)
        {
            // Returns 32 bytes, the DigestBytes size that PhotoBegin carries and
            // FixedTimeDigestEquals requires.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(bytes);
        }
        internal static bool FixedTimeDigestEquals(byte[] expected, byte[] actual)
        {
            // Null or wrong-length arrays count as unequal, even when both are null.
            if (expected == null || actual == null || expected.Length != DigestBytes || actual.Length != DigestBytes) return false;
            // Compares every digest byte without an early exit.
            int difference = 0;
            for (int i = 0; i < DigestBytes; i++) difference |= expected[i] ^ actual[i];
            return difference == 0;
        }
        internal static bool TryReadPngDimensions(byte[] bytes, out ushort width, out ushort height)
        {
            width = 0; height = 0;
            // Rejects null input and arrays above the photo size limit before any fixed offsets
            // are indexed.
            if (bytes == null || bytes.Length < 45 || bytes.Length > MaximumPhotoBytes) return false;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Checks the fixed PNG file signature, then that the first chunk declares length 13
            // and the expected header chunk type.
            for (int i = 0; i < 8; i++) if (bytes[i] != signature[i]) return false;
            if (bytes[8] != 0 || bytes[9] != 0 || bytes[10] != 0 || bytes[11] != 13 || bytes[12] != 73 || bytes[13] != 72 || bytes[14] != 68 || bytes[15] != 82) return false;
            // PNG stores integers big-endian, so width and height at offsets 16 and 20 are
            // assembled byte by byte.
            uint w = ((uint)bytes[16] << 24) | ((uint)bytes[17] << 16) | ((uint)bytes[18] << 8) | bytes[19];
            uint h = ((uint)bytes[20] << 24) | ((uint)bytes[21] << 16) | ((uint)bytes[22] << 8) | bytes[23];
            // These are the same bounds TryReadPhotoBegin applies; the default 294x180 gives 52920
            // pixels and passes.
            if (w < 16 || h < 16 || w > 2048 || h > 2048 || (long)w * h > 1048576L) return false;
            width = (ushort)w; height = (ushort)h;
            return true;
        }
    }
}
