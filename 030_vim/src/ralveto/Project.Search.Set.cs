/*
 * Models a search set as a flat token list in infix order: conditions joined by bracket, AND, OR,
 * NOT and SEARCH_IN tokens, together with a prune-below flag and a resolution. A Set is built from
 * a search proto, from its parts or from an exchange findspec, and create writes it back to a
 * proto. Equality, equality-context filling and the traversals walk the tokens in order and pass
 * each condition token on to its condition, so nested sets are reached through the conditions that
 * hold them.
 */
using System;
using System.Collections.Generic;
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                // Set: =======================================================
                public class Set
                {
                    public bool IsPruneBelow { get; private set; }
                    public ResolutionEnum Resolution { get; private set; }
                    public List<Token> Expression { get; private set; }

                    // IsEquals: =======================================================
                    public static bool IsEquals(Set o0, Set o1, ConditionEqualsContext context)
                    {
                        // Two null sets are equal and a null set never equals a non-null one; the
                        // same rule then applies to the two expressions.
                        if (o0 == null)
                        {
                            return o1 == null;
                        }
                        else if (o1 == null)
                        {
                            return o0 == null;
                        }
                        else if (o0.IsPruneBelow != o1.IsPruneBelow)
                            return false;
                        else if (o0.Resolution != o1.Resolution)
                            return false;
                        else if (o0.Expression == null)
                        {
                            return o1.Expression == null;
                        }
                        else if (o1.Expression == null)
                        {
                            return o0.Expression == null;
                        }
                        else
                        {
                            int count = o0.Expression.Count;
                            if (count != o1.Expression.Count)
                                return false;

                            // Tokens are compared position by position: operator tokens need only
                            // the same type, while condition tokens are compared with
                            // BaseCondition.IsEquals using the shared context.
                            for (int k = 0; k < count; k++)
                            {
                                var t0 = o0.Expression[k];
                                var t1 = o1.Expression[k];

                                if (t0 == null)
                                {
                                    return t1 == null;
                                }
                                else if (t1 == null)
                                {
                                    return t0 == null;
                                }
                                else if (t0.Type != t1.Type)
                                    return false;
                                else if (t0.Type == TokenEnum.Condition)
                                {
                                    if (!BaseCondition.IsEquals(t0.condition, t1.condition, context))
                                        return false;
                                }
                            }
                            return true;
                        }
                    }

                    // FillEqualsContext: =======================================================
                    public void FillEqualsContext(ConditionEqualsContext context)
                    {
                        // A null expression counts as empty; null tokens and condition tokens
                        // without a condition are skipped.
                        int count = Expression != null ? Expression.Count : 0;
                        for (int k = 0; k < count; k++)
                        {
                            var t = Expression[k];
                            if (t != null && t.Type == TokenEnum.Condition && t.condition != null)
                            {
                                t.condition.FillEqualsContext(context);
                            }
                        }
                    }

                    // Write: =======================================================
                    public vim.SearchProto.Set create(bool forMarkerSearchSet)
                    {
                        var res = new vim.SearchProto.Set();

                        // Resolution is written as its number, Any 0 and FirstObject 1.
                        res.prune_below = IsPruneBelow;
                        res.resolution = (int)Resolution;

                        res.expression = new List<vim.SearchProto.Set.Token>();
                        // Each token writes its own proto with the same forMarkerSearchSet flag,
                        // which carries the mode down to nested set conditions.
                        foreach (var token in Expression) res.expression.Add(token.create(forMarkerSearchSet));

                        return res;
                    }

                    // FUNCTION: =======================================================
                    public Set(vim.SearchProto.Set s)
                    {
                        IsPruneBelow = s.prune_below;
                        // Any positive resolution becomes FirstObject; zero or a negative number
                        // leaves the default, Any. Example: 1 and 5 both give FirstObject.
                        if (s.resolution > 0) Resolution = ResolutionEnum.FirstObject;
                        Expression = new List<Project.Props5.Search.Set.Token>();
                        // Tokens are converted in order, so the infix order is kept.
                        foreach (vim.SearchProto.Set.Token token in s.expression)
                        {
                            Expression.Add(new Project.Props5.Search.Set.Token(token));
                        }
                    }

                    // FUNCTION: =======================================================
                    public Set(bool IsPruneBelow, ResolutionEnum Resolution, List<Token> Expression)
                    {
                        // The list is stored as given, not copied.
                        this.IsPruneBelow = IsPruneBelow;
                        this.Resolution = Resolution;
                        this.Expression = Expression;
                    }

                    // FUNCTION: =======================================================
                    public Set(findspec find)
                    {
                        // disjoint is read as an integer; any non-zero number sets IsPruneBelow,
                        // while a missing or unparsable value gives false.
                        int num = 0;
                        if (find.disjoint != null)
                            int.TryParse(find.disjoint, out num);
                        IsPruneBelow = num != 0;

                        // Without conditions Expression stays null.
                        if (find.conditions != null)
                        {
                            Expression = new List<Props5.Search.Set.Token>();

                            foreach (var condition in find.conditions)
                            {
                                var c = new PropertyCondition(condition);
                                int flags = 0;
                                // A missing or unparsable flags string counts as 0.
                                if (condition.flags != null) int.TryParse(condition.flags, out flags);

                                // The first condition gets no joining operator; each later one is
                                // joined to what comes before by OR when the exchange OR bit is
                                // set and by AND otherwise, so the first condition's OR bit has no
                                // effect.
                                if (Expression.Count > 0)
                                {
                                    if ((flags & (int)PropertyCondition.NwFlagsEnum.OR) != 0) Expression.Add(new Props5.Search.Set.Token(Project.Props5.Search.Set.TokenEnum.OR));
                                    else Expression.Add(new Props5.Search.Set.Token(Project.Props5.Search.Set.TokenEnum.AND));
                                }

                                // NOT goes directly before the condition it negates. Example: a
                                // second condition with flags "96" (0x60) adds OR, NOT, Condition,
                                // and one with flags "32" adds AND, NOT, Condition.
                                if ((flags & (int)PropertyCondition.NwFlagsEnum.NOT) != 0) Expression.Add(new Props5.Search.Set.Token(Project.Props5.Search.Set.TokenEnum.NOT));

                                Expression.Add(new Project.Props5.Search.Set.Token(Project.Props5.Search.Set.TokenEnum.Condition, c));
                            }
                        }
                    }

                    // traverse:
                    public void Traverse(Func<Condition, object> enter, Action<Condition, object> leave, Action<TokenEnum> token)
                    {
                        // Operator tokens go to the token callback in place; condition tokens hand
                        // all three callbacks to the condition, which may call them again for a
                        // nested set.
                        foreach (var e in Expression)
                        {
                            if (e.Type == TokenEnum.Condition)
                            {
                                e.condition.Traverse(enter, leave, token);
                            }
                            else token(e.Type);
                        }
                    }

                    // traverse:
                    public void Traverse(Func<Condition, bool> action)
                    {
                        // Only condition tokens are visited, and each condition decides from the
                        // action's result whether to go deeper.
                        foreach (var e in Expression)
                        {
                            if (e.Type == TokenEnum.Condition)
                            {
                                e.condition.Traverse(action);
                            }
                        }
                    }
                    #region storages
                    // traverse:
                    public void TraverseStorages(Action<SelectionCondition> action)
                    {
                        // Hands the action to the condition of each condition token; operators are
                        // skipped.
                        foreach (var e in Expression)
                        {
                            if (e.Type == TokenEnum.Condition)
                            {
                                e.condition.TraverseStorages(action);
                            }
                        }
                    }
                    #endregion storages
                    // AmountParrots:
                    public long AmountParrots { get => 20 + ((Expression?.Count ?? 0) * 20); }

                    /// <summary>
                    /// Stored in protos as its number; reading maps any positive number to
                    /// FirstObject.
                    /// </summary>
                    public enum ResolutionEnum
                    {
                        Any,
                        FirstObject,
                    }
                    /// <summary>
                    /// A proto token's type is the number of one of these members, Condition 0
                    /// through SEARCH_IN 6, so their order must stay as it is for stored tokens to
                    /// read back the same.
                    /// </summary>
                    public enum TokenEnum
                    {
                        Condition,
                        LeftBracket,
                        RightBracket,
                        OR,
                        AND,
                        NOT,
                        SEARCH_IN,
                    }

                    // Token: =======================================================
                    public class Token
                    {
                        public TokenEnum Type { get; private set; }
                        public Condition condition { get; private set; }

                        // create: =======================================================
                        public vim.SearchProto.Set.Token create(bool forMarkerSearchSet = false)
                        {
                            var res = new vim.SearchProto.Set.Token();

                            // The type is written as its TokenEnum number.
                            res.type = (int)this.Type;
                            // A token without a condition writes a null condition.
                            res.condition = condition != null ? Project.Props5.Search.create(condition, forMarkerSearchSet) : null;

                            return res;
                        }

                        // FUNCTION: =======================================================
                        public Token(vim.SearchProto.Set.Token s)
                        {
                            // The type is cast without a check, and the condition rule of the
                            // other constructor is not applied here.
                            Type = (TokenEnum)s.type;
                            if (s.condition != null) condition = Project.Props5.Search.create(s.condition);
                        }

                        // FUNCTION: =======================================================
                        public Token(TokenEnum Type, Condition condition = null)
                        {
                            // Keeps the token rule: a Condition token must carry a condition and
                            // every other token must carry none. The properties are set before the
                            // check, but a throw means the token is never handed out.
                            this.Type = Type;
                            this.condition = condition;
                            if (Type == TokenEnum.Condition)
                            {
                                if (condition == null) throw new ArgumentException("condition == null");
                            }
                            else
                            {
                                if (condition != null) throw new ArgumentException("condition != null");
                            }
                        }
                    }
                }
            }
        }
    }
}
