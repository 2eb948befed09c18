// New in the build: written from its callers (Hash.Reset/Long/Int/file and the State64/State32 users).
using System;
using System.IO;
using System.Text;

namespace vim
{
    /// <summary>
    /// xxHash64 / xxHash32 of byte arrays, strings (UTF-8), plain values and files.
    /// The states are value types: copying a state and updating the copy leaves the original as it was.
    /// </summary>
    public static unsafe class Hash
    {
        /// <summary>
        /// 64-bit mixing constants. Round64, MergeRound64 and the final steps of Get depend on
        /// these exact values, so changing any of them changes every hash produced.
        /// </summary>
        const ulong P64_1 = 11400714785074694791UL;
        const ulong P64_2 = 14029467366897019727UL;
        const ulong P64_3 = 1609587929392839161UL;
        const ulong P64_4 = 9650029242287828579UL;
        const ulong P64_5 = 2870177450012600261UL;

        const uint P32_1 = 2654435761U;
        const uint P32_2 = 2246822519U;
        const uint P32_3 = 3266489917U;
        const uint P32_4 = 668265263U;
        const uint P32_5 = 374761393U;

        /// <summary>
        /// Every caller passes a fixed r from 1 to 31, so neither shift reaches the word size.
        /// </summary>
        static ulong Rotl64(ulong x, int r) { return (x << r) | (x >> (64 - r)); }
        static uint Rotl32(uint x, int r) { return (x << r) | (x >> (32 - r)); }

        /// <summary>
        /// Folds one 8-byte word into an accumulator. Update applies it to each lane for each
        /// 32-byte stripe, and MergeRound64 and Get reuse it with acc 0 to scramble a single word.
        /// </summary>
        static ulong Round64(ulong acc, ulong input)
        {
            acc += input * P64_2;
            acc = Rotl64(acc, 31);
            return acc * P64_1;
        }

        /// <summary>
        /// Mixes a finished lane into the combined hash in Get; it is used only when at least 32
        /// bytes were hashed.
        /// </summary>
        static ulong MergeRound64(ulong acc, ulong val)
        {
            val = Round64(0, val);
            acc ^= val;
            return acc * P64_1 + P64_4;
        }

        static uint Round32(uint acc, uint input)
        {
            acc += input * P32_2;
            acc = Rotl32(acc, 13);
            return acc * P32_1;
        }

        /// <summary>
        /// Each of the four lanes v1 to v4 takes one 8-byte word of every 32-byte stripe, and mem
        /// holds bytes that don't yet form a full stripe. memsize always equals total_len modulo
        /// 32, so Get can finish the tail straight from mem.
        /// </summary>
        public struct State64
        {
            ulong total_len;
            ulong seed;
            ulong v1, v2, v3, v4;
            fixed byte mem[32];
            int memsize;

            /// <summary>
            /// The lanes start offset from the seed; with seed 0, v3 is 0 and v4 wraps to 2^64 -
            /// P64_1.
            /// </summary>
            internal State64(ulong seed)
            {
                total_len = 0;
                this.seed = seed;
                v1 = seed + P64_1 + P64_2;
                v2 = seed + P64_2;
                v3 = seed;
                v4 = seed - P64_1;
                memsize = 0;
            }

            /// <summary>
            /// Mutates this state and returns a copy of it, so both state.Update(x) on a variable
            /// and chains such as Reset().Update(x).Get() work.
            /// </summary>
            public State64 Update(byte* p, int len)
            {
                // Zero or negative lengths change nothing, so empty input hashes the same as no
                // input.
                if (len <= 0) return this;
                total_len += (ulong)len;
                byte* end = p + len;
                fixed (byte* m = mem)
                {
                    // Too few bytes for a stripe: they are appended to mem to wait for more.
                    // Example: memsize 10 and len 21 gives 31, still buffered.
                    if (memsize + len < 32)
                    {
                        Buffer.MemoryCopy(p, m + memsize, 32 - memsize, len);
                        memsize += len;
                        return this;
                    }
                    // Completes the buffered partial stripe with the first fill bytes of input and
                    // consumes it. Example: memsize 20 and len 50 gives fill 12, leaving 38 bytes
                    // for the loop below.
                    if (memsize > 0)
                    {
                        int fill = 32 - memsize;
                        Buffer.MemoryCopy(p, m + memsize, fill, fill);
                        v1 = Round64(v1, *(ulong*)m);
                        v2 = Round64(v2, *(ulong*)(m + 8));
                        v3 = Round64(v3, *(ulong*)(m + 16));
                        v4 = Round64(v4, *(ulong*)(m + 24));
                        p += fill;
                        memsize = 0;
                    }
                    // Whole stripes are read straight from the input without copying; continuing
                    // the example, one stripe of 32 is read and 6 bytes are left.
                    while (p + 32 <= end)
                    {
                        v1 = Round64(v1, *(ulong*)p);
                        v2 = Round64(v2, *(ulong*)(p + 8));
                        v3 = Round64(v3, *(ulong*)(p + 16));
                        v4 = Round64(v4, *(ulong*)(p + 24));
                        p += 32;
                    }
                    // The leftover is under 32 bytes and goes to the start of mem, which is empty
                    // at this point.
                    if (p < end)
                    {
                        memsize = (int)(end - p);
                        Buffer.MemoryCopy(p, m, 32, memsize);
                    }
                }
                return this;
            }

            /// <summary>
            /// A count below 0 or beyond the array length means the whole array; a null array
            /// leaves the state unchanged.
            /// </summary>
            public State64 Update(byte[] data, int count = -1)
            {
                if (data == null) return this;
                if (count < 0 || count > data.Length) count = data.Length;
                fixed (byte* p = data)
                    return Update(p, count);
            }

            public State64 Update(string s)
            {
                if (s == null) return this;
                // Hashes the UTF-8 bytes, so Long(s) equals Long(Encoding.UTF8.GetBytes(s)), and
                // null and "" give the same hash.
                return Update(Encoding.UTF8.GetBytes(s));
            }

            public State64 Update<T>(T[] data, int count = -1) where T : unmanaged
            {
                if (data == null) return this;
                if (count < 0 || count > data.Length) count = data.Length;
                // count is in elements and becomes bytes through sizeof(T), e.g. 3 ints hash 12
                // bytes.
                fixed (T* p = data)
                    return Update((byte*)p, count * sizeof(T));
            }

            public State64 Update<T>(T value) where T : unmanaged
            {
                // Hashes the raw bytes of the value in memory order, so an int hashes as its 4
                // bytes.
                return Update((byte*)&value, sizeof(T));
            }

            /// <summary>
            /// count elements of data from offset.
            /// </summary>
            public State64 Update<T>(T[] data, int offset, int count) where T : unmanaged
            {
                // Both offset and count are in elements, e.g. with int data, offset 2 and count 3
                // hash bytes 8 through 19.
                fixed (T* p = data)
                    return Update((byte*)(p + offset), count * sizeof(T));
            }

            public State64 Update<T>(T* p, int count) where T : unmanaged
            {
                return Update((byte*)p, count * sizeof(T));
            }

            /// <summary>
            /// Each element in turn, as Update(value).
            /// </summary>
            public State64 Update<T>(System.Collections.Generic.IReadOnlyList<T> list) where T : unmanaged
            {
                // Buffering makes the result independent of how input is split, so this hashes the
                // same as an array of the same elements.
                foreach (var v in list)
                    Update(v);
                return this;
            }

            /// <summary>
            /// Reads the state without changing it, so a caller can take an intermediate hash and
            /// keep updating.
            /// </summary>
            public ulong Get()
            {
                ulong h64;
                // With fewer than 32 bytes in all, the lanes never took input, so the hash starts
                // from seed + P64_5 instead.
                if (total_len >= 32)
                {
                    h64 = Rotl64(v1, 1) + Rotl64(v2, 7) + Rotl64(v3, 12) + Rotl64(v4, 18);
                    h64 = MergeRound64(h64, v1);
                    h64 = MergeRound64(h64, v2);
                    h64 = MergeRound64(h64, v3);
                    h64 = MergeRound64(h64, v4);
                }
                else
                {
                    h64 = seed + P64_5;
                }
                // The full length is mixed in, not only the tail length, since memsize is just
                // total_len modulo 32.
                h64 += total_len;
                fixed (byte* m = mem)
                {
                    byte* p = m;
                    byte* end = m + memsize;
                    // The tail is consumed in 8-byte steps, then at most one 4-byte step, then
                    // single bytes; a 13-byte tail takes one step of each kind.
                    while (p + 8 <= end)
                    {
                        h64 ^= Round64(0, *(ulong*)p);
                        h64 = Rotl64(h64, 27) * P64_1 + P64_4;
                        p += 8;
                    }
                    if (p + 4 <= end)
                    {
                        h64 ^= (ulong)(*(uint*)p) * P64_1;
                        h64 = Rotl64(h64, 23) * P64_2 + P64_3;
                        p += 4;
                    }
                    while (p < end)
                    {
                        h64 ^= (*p) * P64_5;
                        h64 = Rotl64(h64, 11) * P64_1;
                        p++;
                    }
                }
                // Shift-xor and multiply steps let the high bits also affect the low bits of the
                // result.
                h64 ^= h64 >> 33;
                h64 *= P64_2;
                h64 ^= h64 >> 29;
                h64 *= P64_3;
                h64 ^= h64 >> 32;
                return h64;
            }
        }

        /// <summary>
        /// The same scheme on 32-bit words: 16-byte stripes of four 4-byte lane words, a 16-byte
        /// tail buffer, and memsize equal to total_len modulo 16.
        /// </summary>
        public struct State32
        {
            uint total_len;
            uint seed;
            uint v1, v2, v3, v4;
            fixed byte mem[16];
            int memsize;

            internal State32(uint seed)
            {
                total_len = 0;
                this.seed = seed;
                v1 = seed + P32_1 + P32_2;
                v2 = seed + P32_2;
                v3 = seed;
                v4 = seed - P32_1;
                memsize = 0;
            }

            public State32 Update(byte* p, int len)
            {
                if (len <= 0) return this;
                total_len += (uint)len;
                byte* end = p + len;
                fixed (byte* m = mem)
                {
                    if (memsize + len < 16)
                    {
                        Buffer.MemoryCopy(p, m + memsize, 16 - memsize, len);
                        memsize += len;
                        return this;
                    }
                    if (memsize > 0)
                    {
                        int fill = 16 - memsize;
                        Buffer.MemoryCopy(p, m + memsize, fill, fill);
                        v1 = Round32(v1, *(uint*)m);
                        v2 = Round32(v2, *(uint*)(m + 4));
                        v3 = Round32(v3, *(uint*)(m + 8));
                        v4 = Round32(v4, *(uint*)(m + 12));
                        p += fill;
                        memsize = 0;
                    }
                    while (p + 16 <= end)
                    {
                        v1 = Round32(v1, *(uint*)p);
                        v2 = Round32(v2, *(uint*)(p + 4));
                        v3 = Round32(v3, *(uint*)(p + 8));
                        v4 = Round32(v4, *(uint*)(p + 12));
                        p += 16;
                    }
                    if (p < end)
                    {
                        memsize = (int)(end - p);
                        Buffer.MemoryCopy(p, m, 16, memsize);
                    }
                }
                return this;
            }

            public State32 Update(byte[] data, int count = -1)
            {
                if (data == null) return this;
                if (count < 0 || count > data.Length) count = data.Length;
                fixed (byte* p = data)
                    return Update(p, count);
            }

            public State32 Update(string s)
            {
                if (s == null) return this;
                return Update(Encoding.UTF8.GetBytes(s));
            }

            public State32 Update<T>(T value) where T : unmanaged
            {
                return Update((byte*)&value, sizeof(T));
            }

            public uint Get()
            {
                uint h32;
                // Unlike State64, the lanes are only rotated and summed here, with no merge
                // rounds.
                if (total_len >= 16)
                    h32 = Rotl32(v1, 1) + Rotl32(v2, 7) + Rotl32(v3, 12) + Rotl32(v4, 18);
                else
                    h32 = seed + P32_5;
                h32 += total_len;
                fixed (byte* m = mem)
                {
                    byte* p = m;
                    byte* end = m + memsize;
                    // The tail goes in 4-byte steps, then single bytes; a 7-byte tail takes one
                    // word and three bytes.
                    while (p + 4 <= end)
                    {
                        h32 += *(uint*)p * P32_3;
                        h32 = Rotl32(h32, 17) * P32_4;
                        p += 4;
                    }
                    while (p < end)
                    {
                        h32 += *p * P32_5;
                        h32 = Rotl32(h32, 11) * P32_1;
                        p++;
                    }
                }
                h32 ^= h32 >> 15;
                h32 *= P32_2;
                h32 ^= h32 >> 13;
                h32 *= P32_3;
                h32 ^= h32 >> 16;
                return h32;
            }
        }

        /// <summary>
        /// Reset starts a streaming state; Long and Int hash one input in a single call.
        /// </summary>
        public static State64 Reset(ulong seed = 0) { return new State64(seed); }
        public static State64 Reset<T>(ulong seed) { return new State64(seed); }
        public static State32 Reset32(uint seed = 0) { return new State32(seed); }

        public static ulong Long(byte[] data, ulong seed = 0) { return Reset(seed).Update(data).Get(); }
        public static ulong Long(string s, ulong seed = 0) { return Reset(seed).Update(s).Get(); }
        public static ulong Long<T>(T[] data, ulong seed = 0) where T : unmanaged { return Reset(seed).Update(data).Get(); }
        public static ulong Long<T>(T value, ulong seed = 0) where T : unmanaged { return Reset(seed).Update(value).Get(); }

        public static uint Int(byte[] data, uint seed = 0) { return Reset32(seed).Update(data).Get(); }
        public static uint Int(string s, uint seed = 0) { return Reset32(seed).Update(s).Get(); }
        public static uint Int<T>(T value, uint seed = 0) where T : unmanaged { return Reset32(seed).Update(value).Get(); }

        /// <summary>
        /// xxHash64 of the first size bytes of a file (size &lt; 0: the whole file). buf is reused as the read
        /// buffer when given. Returns 0 when the file can't be read.
        /// </summary>
        public static ulong file(string path, long size = -1, byte[] buf = null, bool shareReadWrite = false, ulong seed = 0)
        {
            try
            {
                if (buf == null || buf.Length == 0)
                    buf = new byte[1 << 16];
                var state = Reset(seed);
                // shareReadWrite lets the file be hashed while another handle has it open for
                // writing.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, shareReadWrite ? FileShare.ReadWrite : FileShare.Read))
                {
                    // A negative size becomes an effectively unlimited count, so the loop runs
                    // until Read returns 0 at end of file.
                    long left = size < 0 ? long.MaxValue : size;
                    while (left > 0)
                    {
                        // Each read is capped by the bytes still wanted, e.g. size 100000 with the
                        // default buffer reads 65536 and then 34464.
                        int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        // A file shorter than size ends the loop early, so the hash covers the
                        // whole file instead of failing.
                        if (n <= 0) break;
                        // The return value is ignored; this works because state is a local
                        // variable and Update mutates it in place.
                        state.Update(buf, n);
                        left -= n;
                    }
                }
                return state.Get();
            }
            catch (Exception)
            {
                // Any failure to open or read, such as a missing file or denied access, becomes 0.
                return 0;
            }
        }
    }
}
