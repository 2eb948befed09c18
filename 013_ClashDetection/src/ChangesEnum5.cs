/*
 * Bit flags that mark which fields changed; combine several with bitwise OR.
 */
using System;

[Flags] public enum ChangesEnum5 { None = 0, Id = 1, Title = 2, ModificationDate = 4, VisualState = 8, Kind = 16 }
