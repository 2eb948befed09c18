/*
 * Keeps a fixed-length set of flags packed 64 to a long in bits, with Count as the upper bound
 * that updates and lookups check, plus a revision counter that gates a cached count of set flags.
 * Single-flag and range updates write words directly with shifted masks. NextSetBit and
 * PreviousSetBit walk those words one bit at a time. No update touches Revision, so IncRevision or
 * DecRevision must follow a change for CachedCountSetted to recompute instead of returning the old
 * count.
 */
namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class ArrayStates {
                /// <summary>
                /// Version number compared against countSettedRevision to decide whether the cached
                /// count is still valid.
                /// </summary>
                public int Revision;
                /// <summary>
                /// Revision at which cacheCountSetted was last computed; set one behind Revision to
                /// force a recompute.
                /// </summary>
                private int countSettedRevision;
                private int cacheCountSetted;
                /// <summary>
                /// Flag storage, 64 flags per long: flag i lives in word i &gt;&gt; 6 at bit i
                /// &amp; 63.
                /// </summary>
                private long[] bits;

                public int Count {
                    get;
                    private set;
                }

                public void IncRevision() {
                    int next = Revision + 1;
                    // If Revision + 1 overflows to a negative number, the revision restarts at 0.
                    if (next < 0) next = 0;
                    Revision = next;
                    // Putting the cache marker one behind Revision makes the next
                    // CachedCountSetted read recompute.
                    countSettedRevision = Revision - 1;
                }

                public void DecRevision() {
                    Revision = Revision - 1;
                    countSettedRevision = Revision - 1;
                }

                /// <summary>
                /// Calls GetCountSetted(1, Count) on every read; CachedCountSetted is the cached
                /// form of the same value.
                /// </summary>
                public int CountSetted {
                    get {
                        return GetCountSetted(1, Count);
                    }
                }

                public int CachedCountSetted {
                    get {
                        // Recomputes only when Revision has moved since the last computation, then
                        // records the revision it was taken at.
                        if (countSettedRevision != Revision) {
                            countSettedRevision = Revision;
                            cacheCountSetted = CountSetted;
                        }
                        return cacheCountSetted;
                    }
                }

                public void Set(int indx, bool value) {
                    // Indexes at or past Count are ignored rather than throwing.
                    if (indx >= Count) return;
                    int word = indx / 64;
                    // C# masks a long shift count to its low 6 bits, so 1L << indx picks bit indx
                    // % 64 of the word; e.g. indx 70 gives word 1, bit 6.
                    long mask = 1L << indx;
                    if (value) bits[word] |= mask; else bits[word] &= ~mask;
                }

                /// <summary>
                /// Sets flags in the half-open range [from, to), first clamping to to Count; an
                /// empty or inverted range does nothing.
                /// </summary>
                public void Set(int from, int to) {
                    if (to > Count) to = Count;
                    if (to <= from) return;
                    if (from + 1 == to) {
                        bits[from >> 6] |= 1L << from;
                        return;
                    }
                    // Word indexes of the start and of the end position; a range inside one word
                    // is done with a single combined mask.
                    int first = from >> 6;
                    int last = to >> 6;
                    if (first == last) {
                        // (-1L << from) keeps bits from from % 64 upward and (1L << to) - 1 keeps
                        // bits below to % 64; e.g. from 3, to 10 sets bits 3 through 9.
                        bits[last] |= (-1L << from) & ((1L << to) - 1L);
                    } else {
                        // Across several words the first word is filled from its start bit up, the
                        // end word below its end bit, and each word between is set to all ones.
                        bits[first] |= -1L << from;
                        bits[last] |= (1L << to) - 1L;
                        for (int k = first + 1; k < last; k++) bits[k] = -1L;
                    }
                }

                /// <summary>
                /// Clears flags in [from, to) with the same clamping and word split as the range
                /// Set.
                /// </summary>
                public void Clear(int from, int to) {
                    if (to > Count) to = Count;
                    if (to <= from) return;
                    if (from + 1 == to) {
                        bits[from >> 6] &= ~(1L << from);
                        return;
                    }
                    int first = from >> 6;
                    int last = to >> 6;
                    if (first == last) {
                        // The mask keeps bits below from % 64 and at or above to % 64, so only
                        // [from, to) is zeroed; e.g. from 3, to 10 clears bits 3 to 9.
                        bits[last] &= ((1L << from) - 1L) | (-1L << to);
                    } else {
                        bits[first] &= (1L << from) - 1L;
                        bits[last] &= -1L << to;
                        for (int k = first + 1; k < last; k++) bits[k] = 0L;
                    }
                }

                /// <summary>
                /// Dispatches to Set or Clear over the same half-open range.
                /// </summary>
                public void Set(int from, int to, bool value) {
                    if (value) Set(from, to); else Clear(from, to);
                }

                public bool IsSet(int indx) {
                    // Flags at or past Count read as false.
                    if (indx >= Count) return false;
                    int word = indx / 64;
                    long mask = 1L << indx;
                    return (bits[word] & mask) != 0L;
                }

                /// <summary>
                /// Returns the index of the first set flag at or after from, or -1; a set bit found
                /// at or past Count also yields -1.
                /// </summary>
                public int NextSetBit(int from) {
                    int word = from >> 6;
                    long mask = 1L << from;
                    int length = bits.Length;
                    while (word < length) {
                        long current = bits[word];
                        do {
                            if ((current & mask) != 0L) {
                                if (from < Count) return from;
                                return -1;
                            }
                            // Once the mask shifts past bit 63 it becomes 0 and ends this word;
                            // the scan resumes at bit 0 of the next word, with from already
                            // advanced to match.
                            mask <<= 1;
                            from++;
                        } while (mask != 0L);
                        mask = 1L;
                        word++;
                    }
                    return -1;
                }

                /// <summary>
                /// Returns the nearest set flag at or below from, or -1; a from whose word lies
                /// past the array returns -1 at once.
                /// </summary>
                public int PreviousSetBit(int from) {
                    int word = from >> 6;
                    if (word >= bits.Length) return -1;
                    while (word >= 0) {
                        // Working in ulong makes >>= a logical shift, so the mask reaches 0 after
                        // bit 0; e.g. from 70 tests bits 6..0 of word 1, leaving from at 63, which
                        // rebuilds the mask at bit 63 of word 0.
                        ulong current = (ulong)bits[word];
                        ulong mask = 1ul << from;
                        do {
                            if ((current & mask) != 0ul) {
                                if (from < Count) return from;
                                return -1;
                            }
                            mask >>= 1;
                            from--;
                        } while (mask != 0ul);
                        word--;
                    }
                    return -1;
                }

                /// <summary>
                /// Reports whether any flag in [from, to) is set; unlike Set and Clear, a to past
                /// Count is not clamped and gives false.
                /// </summary>
                public bool IsAnySet(int from, int to) {
                    if (to <= from) return false;
                    if (to > Count) return false;
                    int first = from >> 6;
                    int last = to >> 6;
                    if (first == last) return (bits[last] & ((-1L << from) & ((1L << to) - 1L))) != 0L;
                    if ((bits[first] & (-1L << from)) != 0L) return true;
                    if ((bits[last] & ((1L << to) - 1L)) != 0L) return true;
                    for (int i = first + 1; i < last; i++) {
                        if (bits[i] != 0L) return true;
                    }
                    return false;
                }
            }
        }
    }
}
