/*
 * Holds five 64-bit hashes in a 40-byte buffer so the state can be turned into a byte array and
 * back. TryCreate copies a byte array of exactly the struct's size into the overlay, and GetBlob
 * copies the bytes back out. Equality compares all five fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Evvirel
{
    /// <summary>
    /// Explicit offsets make Blob at offset 0 share its memory with the five ulongs at offsets 0 to
    /// 32, which is 5 × 8 = 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct NavisworksModelState : IEqualityComparer<NavisworksModelState>
    {
        [StructLayout(LayoutKind.Sequential, Size = 40)]
        public unsafe struct BlobBuffer
        {
            /// <summary>
            /// Only the first byte is declared, and Size = 40 reserves the rest. The address of
            /// this byte is used as the start pointer for the copies.
            /// </summary>
            public byte FixedElementField;
        }

        [FieldOffset(0)]
        public BlobBuffer Blob;

        [FieldOffset(0)]
        public ulong VisibilityHash;

        [FieldOffset(8)]
        public ulong AppearenceOverrideHash;

        [FieldOffset(16)]
        public ulong TransformOverrideHash;

        [FieldOffset(24)]
        public ulong SectioningHash;

        [FieldOffset(32)]
        public ulong ExportOptions;

        /// <summary>
        /// This is 40 with the layout above. The byte order inside each ulong follows the host's
        /// memory layout.
        /// </summary>
        private static unsafe int StructSize => sizeof(NavisworksModelState);

        public static bool TryCreate(byte[] sourceBlob, out NavisworksModelState nwState)
        {
            // Any other length is rejected and the state is set to default. A null array throws
            // when Length is read.
            if (sourceBlob.Length != StructSize)
            {
                nwState = default(NavisworksModelState);
                return false;
            }

            var result = default(NavisworksModelState);
            unsafe
            {
                // result is a local variable on the stack, so its address can be taken without a
                // fixed block.
                Marshal.Copy(sourceBlob, 0, (IntPtr) (&result.Blob.FixedElementField), StructSize);
            }

            nwState = result;
            return true;
        }

        public bool Equals(NavisworksModelState left, NavisworksModelState right)
        {
            return left.VisibilityHash.Equals(right.VisibilityHash) &&
                   left.AppearenceOverrideHash.Equals(right.AppearenceOverrideHash) &&
                   left.TransformOverrideHash.Equals(right.TransformOverrideHash) &&
                   left.SectioningHash.Equals(right.SectioningHash) && left.ExportOptions.Equals(right.ExportOptions);
        }

        public int GetHashCode(NavisworksModelState value)
        {
            var hashCode = 17;
            // Uses the 17/31 multiply-add scheme, and unchecked lets the int arithmetic wrap on
            // overflow.
            hashCode = unchecked(hashCode * 31 + VisibilityHash.GetHashCode());
            hashCode = unchecked(hashCode * 31 + AppearenceOverrideHash.GetHashCode());
            hashCode = unchecked(hashCode * 31 + TransformOverrideHash.GetHashCode());
            hashCode = unchecked(hashCode * 31 + SectioningHash.GetHashCode());
            hashCode = unchecked(hashCode * 31 + ExportOptions.GetHashCode());

            return hashCode;
        }

        public static unsafe byte[] GetBlob(ref NavisworksModelState refValue)
        {
            var data = new byte[StructSize];
            // The ref may point into a heap object, so the field is pinned while it is copied.
            fixed (byte* pBlob = &refValue.Blob.FixedElementField)
            {
                Marshal.Copy((IntPtr) pBlob, data, 0, StructSize);
            }

            return data;
        }

        public static unsafe byte[] GetBlob(NavisworksModelState refValue)
        {
            var data = new byte[StructSize];
            // The by-value parameter is a stack copy, so its address is taken directly and the
            // caller's value is not touched.
            Marshal.Copy((IntPtr) (&refValue.Blob.FixedElementField), data, 0, StructSize);

            return data;
        }
    }
}
