/*
 * Represents the operators of a search expression (brackets, OR, AND, NOT, PruneBelow, Below and
 * SEARCH_IN), built either from an Op directly or from a set token. Priority is the Op's number,
 * so the order of the enum members sets operator precedence.
 */
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                /// <summary>
                /// Bundles a connection with a set of array states; nothing in these files reads
                /// it.
                /// </summary>
                private class UserDataCustomQuery
                {
                    public DBConnection dbc;
                    public ArrayStates states;
                }

                // Operation: =======================================================
                public class Operation
                {
                    public Op op { get; private set; }

                    /// <summary>
                    /// Example: LeftBracket gives 0, OR 2, AND 3, NOT 4 and SEARCH_IN 7, so
                    /// reordering Op changes every priority after the moved member.
                    /// </summary>
                    public int Priority { get => (int)op; }
                    public override string ToString()
                    {
                        // Brackets print as their symbols; every other operator prints its enum
                        // name.
                        switch (op)
                        {
                            case Op.LeftBracket: return "(";
                            case Op.RightBracket: return ")";
                        }
                        return op.ToString();
                    }
                    public Operation(Op op) { this.op = op; }

                    // Operation: =======================================================
                    public Operation(Props5.Search.Set.TokenEnum token)
                    {
                        // Maps each operator token onto the Op of the same name.
                        switch (token)
                        {
                            case Props5.Search.Set.TokenEnum.LeftBracket: this.op = Op.LeftBracket; break;
                            case Props5.Search.Set.TokenEnum.RightBracket: this.op = Op.RightBracket; break;
                            case Props5.Search.Set.TokenEnum.OR: this.op = Op.OR; break;
                            case Props5.Search.Set.TokenEnum.AND: this.op = Op.AND; break;
                            case Props5.Search.Set.TokenEnum.NOT: this.op = Op.NOT; break;
                            case Props5.Search.Set.TokenEnum.SEARCH_IN: this.op = Op.SEARCH_IN; break;
                        }
                    }

                    /// <summary>
                    /// The numbers of these members are the priorities returned above.
                    /// </summary>
                    public enum Op
                    {
                        LeftBracket,
                        RightBracket,
                        OR,
                        AND,
                        NOT,
                        PruneBelow,
                        Below,
                        SEARCH_IN,
                    }
                }
            }
        }
    }
}
