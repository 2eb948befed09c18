using System;

namespace LitJson09 {
    internal enum ParserToken {
        // Lexer tokens (see L7 of the spec)
        None       = 65536,
        Number,
        True,
        False,
        Null,
        CharSeq,
        Char,
        Text,

        // Parser Rules (see 5.1 of the spec)
        Object,
        ObjectPrime,
        Pair,
        PairRest,
        Array,
        ArrayPrime,
        Value,
        ValueRest,
        String,

        // End of input
        End,

        // The empty rule
        Epsilon
    }
}
