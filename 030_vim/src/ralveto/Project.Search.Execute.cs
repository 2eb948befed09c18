/*
 * Builds and runs a boolean search expression over conditions. Append, AppendSet and AppendSmart
 * flatten a condition tree into infixStream as operands and operator tokens with brackets, loading
 * referenced sets and rejecting reference loops. TranslateToPostfix then converts that stream to
 * postfixStream with an operator stack, preparing property conditions on the way. ExecStep
 * evaluates the postfix stream incrementally through an iterator kept in dbc.SearchContext,
 * pausing to hand Below and PruneBelow steps to the caller and writing the final bit array into
 * SearchContext.result. Bit arrays for intermediate operands are borrowed from dbc.poolArrayStates
 * and returned once consumed.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using System.Threading.Tasks;
using SQLite;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        public partial class Props5
        {
            public partial class Search
            {                
                /// <summary>
                /// Renders both streams on two lines, infix then postfix, with a space before each
                /// token.
                /// </summary>
                public override String ToString()
                {
                    var sb = new System.Text.StringBuilder();

                    sb.Append($"infix:");
                    foreach (var exp in infixStream)
                    {
                        sb.Append(" ");
                        sb.Append(exp.ToString());
                    }
                    sb.Append($"\n");
                    sb.Append($"postfix:");
                    foreach (var exp in postfixStream)
                    {
                        sb.Append(" ");
                        sb.Append(exp.ToString());
                    }
                    return sb.ToString();
                }

                /// <summary>
                /// Writes an indented dump of the condition tree to the log through three Traverse
                /// callbacks: one per condition reached, one when a condition is left, and one per
                /// token.
                /// </summary>
                public void DebugStruct(Condition condition)
                {
                    var builder = new System.Text.StringBuilder();

                    int level = 0;
                    var asSmart = false;
                    var map = new HashSet<Guid>();
                    var exit = false;

                    condition.Traverse((cond) =>
                    {
                        // Once exit is set, every callback returns without writing, so output
                        // stops at the marked Set.
                        if (exit) return false;

                        for (int k = 0; k < level; k++)
                            builder.Append("    ");

                        builder.Append(cond.ConditionType.ToString());

                        if (cond.ConditionType == ConditionEnum.Set)
                        {
                            var setCond = cond as SetCondition;
                            var ref_ = setCond.Ref;

                            // A referenced Set shows its GUID after "@"; if that GUID is in map
                            // the line gets a "*" and the dump stops there.
                            if (ref_ != null && ref_.GUID != null)
                            {
                                builder.Append($"@{ref_.GUID.ToString()}");
                                if (map.Contains(ref_.GUID))
                                {
                                    builder.Append("*");
                                    exit = true;
                                }
                            }
                        }

                        builder.Append("\n");

                        return true;
                    },
                    (cond, param) =>
                    {
                        if (exit) return;

                        // Leaving a Set or SmartSelection lowers the indentation level by one.
                        if (cond.ConditionType == ConditionEnum.Set)
                        {
                            level -= 1;
                        }
                        else if (cond.ConditionType == ConditionEnum.SmartSelection)
                        {
                            level -= 1;
                        }
                    },
                    (token) =>
                    {
                        if (exit) return;

                        for (int k = 0; k < level; k++)
                            builder.Append("    ");
                        builder.Append(token.ToString());
                        builder.Append("\n");
                    });

                    amazon.lib.Log.Write(builder.ToString());
                }

                /// <summary>
                /// Clears both streams so a new expression can be built with Append;
                /// TranslateToPostfix also clears postfixStream on its own.
                /// </summary>
                public void Reset()
                {
                    infixStream.Clear();
                    postfixStream.Clear();
                }

                /// <summary>
                /// Emits a smart selection as a bracketed group, prefixed by a Below operator in
                /// Below mode. Items are joined left to right: a selection item after the first
                /// joins with OR when its operation is Add and with AND NOT otherwise, and any
                /// other item joins with AND. For items S1 (Add), S2 (not Add), P this gives ( S1
                /// AND NOT S2 AND P ).
                /// </summary>
                private async Task<ResultInfo> AppendSmart(SmartSelectionCondition smart, AppendContext context)
                {
                    if (smart.Mode == SmartSelectionCondition.ModeEnum.Below)
                        infixStream.Add(new Operation(Operation.Op.Below));

                    infixStream.Add(new Operation(Operation.Op.LeftBracket));                    

                    var first = true;

                    // asSmart is saved here and restored after the closing bracket, so the flag
                    // covers only this group's items. A pending isLink flag is consumed instead,
                    // leaving asSmart at its previous value for a linked smart selection.
                    var prev = context.asSmart;

                    if (context.isLink)
                        context.isLink = false;
                    else
                        context.asSmart = true;

                    if (smart.Items != null && smart.Items.Count > 0)
                    {
                        foreach (var item in smart.Items)
                        {
                            switch (item.ConditionType)
                            {
                            // Selection items are pushed directly as operands; Append has no
                            // Selection case and would replace them with an empty condition.
                            case ConditionEnum.Selection:
                                if (!first)
                                {
                                    var selection = item as SelectionCondition;
                                    if (selection.Operation == SelectionCondition.OperationEnum.Add)
                                    {                                
                                        infixStream.Add(new Operation(Operation.Op.OR));                                
                                    }
                                    else
                                    {
                                        infixStream.Add(new Operation(Operation.Op.AND));
                                        infixStream.Add(new Operation(Operation.Op.NOT));
                                    }
                                }                                
                                infixStream.Add(new Operand(item));
                                break;

                            default:
                                if (!first) infixStream.Add(new Operation(Operation.Op.AND));
                                var res = await Append(item, context);
                                if (!res.IsOk) return res;
                                break;
                            }

                            first = false;
                        }
                    }
                    else
                    {
                        // An empty smart selection becomes a single empty-condition operand so the
                        // brackets always enclose an operand.
                        infixStream.Add(new Operand(new EmptyContition()));
                    }
                    
                    infixStream.Add(new Operation(Operation.Op.RightBracket));
                    context.asSmart = prev;
                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Lazily builds one cached condition requiring the node-type attribute to be
                /// greater_than the Int64 value 3. AppendSet ANDs it onto sets resolved as
                /// FirstObject, and doCondition routes it to doPropertyConditionFirstObject.
                /// </summary>
                private PropertyConditionFirstObject firstObjectCondition
                {
                    get
                    {
                        if (_firstObjectCondition == null)
                        {
                            var attrib = ralveto.db.EntityAttributes.EvvirelNodeTypeAttrib;
                            _firstObjectCondition = new PropertyConditionFirstObject((PropertyCondition.FlagsEnum)0,
                                new PropertyCondition.NameType(attrib.category_name,
                                    attrib.category_display_name),
                                new PropertyCondition.NameType(attrib.name, attrib.display_name),
                                new PropertyCondition.DataType(PropertyCondition.DataType.TypeEnum.Long,
                                    new List<Value>
                                    {
                                        new Value(ralveto.db.AttribBase.ValueType.Int64, 3L)
                                    }), PropertyCondition.TestEnum.greater_than);
                        }

                        return _firstObjectCondition;
                    }
                }

                /// <summary>
                /// Emits a set as nested brackets: ( [ ( ] [PruneBelow] ( tokens ) [ ) AND F ] ),
                /// where the parts in square brackets appear only for FirstObject resolution or
                /// pruning. For example, a FirstObject set with pruning and expression A OR B
                /// becomes ( ( PruneBelow ( A OR B ) ) AND F ), with F being firstObjectCondition.
                /// </summary>
                public async Task<ResultInfo> AppendSet(Set set, AppendContext context)
                {
                    infixStream.Add(new Operation(Operation.Op.LeftBracket));

                    if (set.Resolution == Set.ResolutionEnum.FirstObject)
                        infixStream.Add(new Operation(Operation.Op.LeftBracket));

                    if (set.IsPruneBelow)
                        infixStream.Add(new Operation(Operation.Op.PruneBelow));

                    infixStream.Add(new Operation(Operation.Op.LeftBracket));
                    if (set.Expression != null && set.Expression.Count > 0)
                    {
                        foreach (var token in set.Expression)
                        {
                            // Condition tokens are expanded recursively through Append; any other
                            // token type is turned into an Operation directly.
                            if (token.Type == Set.TokenEnum.Condition)
                            {
                                var res = await Append(token.condition, context);
                                if (!res.IsOk) return res;                                
                            }
                            else
                            {
                                infixStream.Add(new Operation(token.Type));
                            }
                        }
                    }
                    else
                    {
                        // An empty expression becomes an empty-condition operand so the bracket
                        // pair holds an operand.
                        infixStream.Add(new Operand(new EmptyContition()));
                    }
                    infixStream.Add(new Operation(Operation.Op.RightBracket));
                    
                    if (set.Resolution == Set.ResolutionEnum.FirstObject)
                    {
                        infixStream.Add(new Operation(Operation.Op.RightBracket));
                        infixStream.Add(new Operation(Operation.Op.AND));
                          
                        var res = await Append(firstObjectCondition, context);
                        if (!res.IsOk) return res;
                    }

                    infixStream.Add(new Operation(Operation.Op.RightBracket));
                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Appends one condition to infixStream. Property, SectionBox, Current and Empty
                /// conditions become plain operands, sets and smart selections expand into
                /// bracketed groups, and any other type is replaced by an empty condition. A
                /// failing nested append returns its result immediately.
                /// </summary>
                public async Task<ResultInfo> Append(Condition condition, AppendContext context)
                {
                    switch (condition.ConditionType)
                    {
                    case ConditionEnum.Property:
                        infixStream.Add(new Operand(condition));
                        break;
                    case ConditionEnum.Set:
                        var setCondition = condition as SetCondition;                        
                        var ref_ = setCondition.Ref;
                        var set_ = setCondition.@set;
                        
                        // A set is loaded by reference only when it has a non-empty GUID and
                        // asSmart is not set; otherwise the set already attached to the condition
                        // is used.
                        var isLoadSet = ref_ != null && ref_.GUID != Guid.Empty && !context.asSmart;
                        if (isLoadSet)
                        {
                            // setLoaded holds the GUIDs of sets being expanded on the current
                            // path, so meeting one again means a set includes itself, directly or
                            // through others, and is reported as a recursion loop.
                            if (context.setLoaded.Contains(ref_.GUID))
                            {                                
                                Log.Write($"Search.Set '{setCondition.Ref.ToString()}' recurses loop");
                                context.recurses_loop = true;
                                return new ResultInfo(Result.UnexpectedError, $"Search.Set '{setCondition.Ref.ToString()}' recurses loop");
                            }
                            context.setLoaded.Add(ref_.GUID);

                            var mss = vim.Marker.api.SearchSets.GetLoaded(ref_, !context.asSmart);
                            if (mss == null)
                            {
                                // The missing reference is recorded in context.not_found_set so
                                // the caller can tell which set failed to load.
                                context.not_found_set = ref_;

                                Log.Write($"Search.Set '{ref_.ToString()}' NOT found");
                                return new ResultInfo(Result.MissingObject, $"Search.Set '{ref_.ToString()}' NOT found");
                            }

                            var setRes = await vim.Marker.api.SearchSets.GetSetAsync(mss, context.cancellationToken, !context.asSmart);
                            if (!setRes.result.IsOk)
                            {
                                Log.Write($"Search.Set GetSetAsync return {setRes.result}");
                                return setRes.result;
                            }
                            set_ = setRes.@set;

                            // The loaded set is stored back on the condition, so a later Append
                            // with asSmart set uses it without loading.
                            setCondition.@set = set_;
                        }

                        // With no set available, a set holding a single empty-condition token is
                        // appended instead.
                        if (set_ == null)
                            set_ = new Set(false, Set.ResolutionEnum.Any, new List<Set.Token> { new Set.Token(Set.TokenEnum.Condition, new Search.EmptyContition()) });
                        
                        {
                            var res = await AppendSet(set_, context);
                            if (!res.IsOk) return res;
                        }

                        // The GUID leaves setLoaded after expansion, so the same set may appear
                        // again as a sibling without being taken for a loop.
                        if (isLoadSet) context.setLoaded.Remove(ref_.GUID);
                        break;

                    case ConditionEnum.SectionBox:                        
                    case ConditionEnum.Current:
                    case ConditionEnum.Empty:
                        infixStream.Add(new Operand(condition));
                        break;

                    case ConditionEnum.SmartSelection:
                        var smartResult = await AppendSmart(condition as SmartSelectionCondition, context);
                        if (!smartResult.IsOk) return smartResult;
                        break;
                        
                    default:
                        infixStream.Add(new Operand(new EmptyContition()));
                        break;
                    }

                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Appends a bare operator, letting callers join several Append calls into one
                /// expression.
                /// </summary>
                public void Append(Operation.Op op)
                {
                    infixStream.Add(new Operation(op));
                }
                
                /// <summary>
                /// Shunting-yard conversion of infixStream into postfixStream. Operands go straight
                /// to output; a right bracket pops operators back to the matching left bracket; any
                /// other operator first pops stacked operators of equal or higher priority. For
                /// example A OR B: A is output, OR is pushed onto the empty stack, B is output, and
                /// the final drain gives A B OR.
                /// </summary>
                public void TranslateToPostfix(Project project)
                {
                    postfixStream.Clear();

                    Stack<Operation> ops = new Stack<Operation>();
                    
                    foreach (var t in infixStream)
                    {
                        if (t is Operand)
                        {
                            var operand = t as Operand;
                            // Property operands get cachedValue and user attributes resolved here,
                            // before execution; each translation resolves them again.
                            if (operand.condition.ConditionType == ConditionEnum.Property)
                                fillCachedValue(project, operand.condition as PropertyCondition);
                            
                            postfixStream.Add(t);
                        }
                        else if (t is Operation)
                        {
                            var operation = t as Operation;
                            if (ops.Count > 0)
                            {
                                if (operation.op == Operation.Op.RightBracket)
                                {
                                    while (ops.Count > 0 && ops.Peek().op != Operation.Op.LeftBracket)
                                        postfixStream.Add(ops.Pop());
                                    // Discards the matching left bracket, so brackets never reach
                                    // postfixStream.
                                    ops.Pop();
                                }
                                else if (operation.op == Operation.Op.LeftBracket)
                                {
                                    ops.Push(operation);
                                }
                                else
                                {
                                    // An operator of higher priority than the stack top is pushed
                                    // to bind tighter; otherwise stacked operators of
                                    // lower-or-equal rank are emitted first, so equal-priority
                                    // operators evaluate left to right.
                                    if (operation.Priority > ops.Peek().Priority)
                                    {
                                        ops.Push(operation);
                                    }
                                    else
                                    {
                                        while (ops.Count > 0 && operation.Priority <= ops.Peek().Priority)
                                            postfixStream.Add(ops.Pop());
                                        
                                        ops.Push(operation);
                                    }
                                }
                            }
                            else
                            {
                                ops.Push(operation);
                            }
                        }
                    }

                    // Operators left on the stack after the last token are emitted in pop order.
                    while (ops.Count > 0)
                    {
                        postfixStream.Add(ops.Pop());
                    }
                }

                /// <summary>
                /// Visits the condition of each operand in postfix order, skipping operators.
                /// </summary>
                public void ForeachPostfix(Action<Condition> action)
                {
                    foreach (var t in postfixStream)
                    {
                        if (t is Operand)
                        {
                            var operand = t as Operand;
                            
                            action(operand.condition);
                        }
                    }
                }

                /// <summary>
                /// Evaluates one leaf condition into states. PropertyConditionFirstObject is tested
                /// before the plain cast because it also reports the Property type; Empty and any
                /// unlisted type leave states unchanged.
                /// </summary>
                private void doCondition(ArrayStates states, DBConnection dbc, Condition condition)
                {
                    switch (condition.ConditionType)
                    {
                    case ConditionEnum.Property:
                        if (condition is PropertyConditionFirstObject)
                            doPropertyConditionFirstObject(states, dbc, condition as PropertyConditionFirstObject);
                        else
                            doPropertyCondition(states, dbc, condition as PropertyCondition);
                        break;
                        
                    case ConditionEnum.Selection:
                        doSelectionCondition(states, dbc, condition as SelectionCondition);
                        break;
                    case ConditionEnum.Current:
                        doCurrentCondition(states, dbc, condition as CurrentCondition);
                        break;
                    case ConditionEnum.SectionBox:
                        doSectionBoxtCondition(states, dbc, condition as SectionBoxCondition);
                        break;
                    }
                }

                /// <summary>
                /// Publishes the operand's array to SearchContext.synced with isAnyParentSelected
                /// cleared, then yields PruneBelow so the caller can act on it before evaluation
                /// resumes.
                /// </summary>
                private IEnumerable<ResultExecStep> doPruneBelowStep(ArrayStates states, DBConnection dbc)
                {
                    dbc.SearchContext.synced = states;
                    dbc.SearchContext.isAnyParentSelected = false;

                    yield return ResultExecStep.PruneBelow;
                }

                /// <summary>
                /// Same hand-off as doPruneBelowStep, yielding Below instead.
                /// </summary>
                private IEnumerable<ResultExecStep> doBelowStep(ArrayStates states, DBConnection dbc)
                {
                    dbc.SearchContext.synced = states;
                    dbc.SearchContext.isAnyParentSelected = false;

                    yield return ResultExecStep.Below;
                }

                /// <summary>
                /// Iterator that evaluates postfixStream on SearchContext.stack. An operand's array
                /// is computed only when an operator needs it, so a lone operand can be evaluated
                /// straight into the result. IsRequestInterrupt is checked before each token; once
                /// set, evaluation stops and the result is not written.
                /// </summary>
                private IEnumerator<ResultExecStep> execStep(DBConnection dbc)
                {
                    var stack = dbc.SearchContext.stack;

                    foreach (var atom in postfixStream)
                    {
                        if (dbc.IsRequestInterrupt) break;

                        if (atom is Operand)
                        {
                            // A new Operand is pushed so arrays attached during this run never
                            // stay on the token kept in postfixStream.
                            stack.Push(new Operand((atom as Operand).condition));
                        }
                        else
                        {
                            var operation = atom as Operation;

                            switch (operation.op)
                            {
                            case Operation.Op.NOT:
                            case Operation.Op.PruneBelow:
                            case Operation.Op.Below:
                            case Operation.Op.SEARCH_IN:
                                {
                                    // Unary operators act on the top operand in place without
                                    // popping it; its condition is evaluated into a pooled array
                                    // on first use.
                                    var operand = stack.Peek();
                                    if (operand.arrayStates == null)
                                    {
                                        operand.arrayStates = dbc.poolArrayStates.Get();
                                        doCondition(operand.arrayStates, dbc, operand.condition);
                                    }

                                    switch (operation.op)
                                    {
                                    case Operation.Op.Below:
                                    case Operation.Op.SEARCH_IN:
                                        // Below and SEARCH_IN yield a Below step; the caller works
                                        // on SearchContext.synced, which is this operand's array,
                                        // before calling ExecStep again.
                                        foreach (var step in doBelowStep(operand.arrayStates, dbc)) yield return step;
                                        break;
                                    case Operation.Op.PruneBelow:
                                        foreach (var step in doPruneBelowStep(operand.arrayStates, dbc)) yield return step;
                                        break;
                                    case Operation.Op.NOT:
                                        // NOT inverts the operand and masks it by visibility so
                                        // hidden entities do not turn into matches.
                                        operand.arrayStates.Invert();
                                        if (dbc.IsVisibleStates != null)
                                            operand.arrayStates.AND(dbc.IsVisibleStates);
                                        break;
                                    }
                                }   
                                break;
                                
                            case Operation.Op.AND:
                            case Operation.Op.OR:
                                // operand1 is the right-hand operand, pushed last, and operand2
                                // the left; the result is built in operand2's array, which is
                                // pushed back.
                                var operand1 = stack.Pop();
                                var operand2 = stack.Pop();

                                if (operand2.arrayStates == null)
                                {
                                    operand2.arrayStates = dbc.poolArrayStates.Get();
                                    doCondition(operand2.arrayStates, dbc, operand2.condition);
                                }

                                switch (operation.op)
                                {
                                case Operation.Op.AND:
                                    if (operand1.arrayStates == null)
                                    {
                                        operand1.arrayStates = dbc.poolArrayStates.Get();
                                        doCondition(operand1.arrayStates, dbc, operand1.condition);
                                    }
                                    operand2.arrayStates.AND(operand1.arrayStates);
                                    break;

                                default:
                                    // For OR, an unevaluated right operand is usually evaluated
                                    // straight into operand2's array, saving a pooled array.
                                    // no_attrib and no_prop get their own array first, because
                                    // doPropertyCondition inverts or XORs the whole array for
                                    // those tests and would also change operand2's bits.
                                    if (operand1.arrayStates == null &&
                                        operand1.condition is PropertyCondition)
                                    {
                                        var cond = operand1.condition as PropertyCondition;
                                        if (cond.Test == PropertyCondition.TestEnum.no_attrib ||
                                            cond.Test == PropertyCondition.TestEnum.no_prop)
                                        {
                                            operand1.arrayStates = dbc.poolArrayStates.Get();
                                            doCondition(operand1.arrayStates, dbc, operand1.condition);
                                        }
                                    }

                                    if (operand1.arrayStates == null)
                                    {
                                        doCondition(operand2.arrayStates, dbc, operand1.condition);
                                    }
                                    else
                                    {
                                        operand2.arrayStates.OR(operand1.arrayStates);
                                    }
                                    break;
                                }

                                // The right operand's array goes back to the pool once merged and
                                // is cleared on the operand so it cannot be returned twice.
                                if (operand1.arrayStates != null)
                                {
                                    dbc.poolArrayStates.Put(operand1.arrayStates);
                                    operand1.arrayStates = null;
                                }

                                stack.Push(operand2);

                                break;
                            }
                        }
                    }

                    // The remaining operand becomes SearchContext.result: its array is copied in
                    // and returned to the pool, or, for an operand no operator touched, its
                    // condition is evaluated into the reset result. IncRevision marks the result
                    // as changed.
                    if (!dbc.IsRequestInterrupt)
                    {
                        if (stack.Count > 0)
                        {
                            var operand = stack.Pop();

                            var result = dbc.SearchContext.result;

                            if (operand.arrayStates != null)
                            {
                                result.Set(operand.arrayStates);
                                dbc.poolArrayStates.Put(operand.arrayStates);
                                operand.arrayStates = null;
                            }
                            else
                            {
                                result.Reset();
                                doCondition(result, dbc, operand.condition);
                            }

                            result.IncRevision();
                        }
                    }                    
                }

                /// <summary>
                /// Advances the search by one step. The iterator is created on first call and kept
                /// in SearchContext.exec, and resultStep receives each yielded step. Once it
                /// finishes, exec is cleared and resultStep set to End, so the next call starts a
                /// fresh evaluation.
                /// </summary>
                public void ExecStep(DBConnection dbc)
                {
                    var exec = dbc.SearchContext.exec;
                    if (exec == null)
                    {
                        exec = execStep(dbc);
                        dbc.SearchContext.exec = exec;
                    }

                    if (exec.MoveNext())
                        dbc.SearchContext.resultStep = exec.Current;
                    else
                    {
                        dbc.SearchContext.exec = null;
                        dbc.SearchContext.resultStep = ResultExecStep.End;
                    }
                }

                /// <summary>
                /// Marks every entity whose id row joins, through value_id = evvirel_id, to a row
                /// of the attribute's value table; attributes whose table name cannot be resolved
                /// are skipped. The interrupt flag is checked per attribute and per row.
                /// </summary>
                private void doUserAttrib(ArrayStates states, DBConnection dbc, List<ralveto.db.UserAttrib> attribs)
                {
                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;

                        if (!dbc.getTableName(attrib, out var table_name, out var property_name)) continue;

                        var sql = "SELECT eav.entity_id AS entity_id FROM " +
                            $"{dbc.evvirelIdTableName} eav " +
                            $"INNER JOIN {table_name} rv ON eav.value_id == rv.evvirel_id";

                        dbc.sqlc.ExecuteCustom(null, (user_data, statementHandle) =>
                        {
                            while (SQLite.SQLite3.Step(statementHandle) == SQLite.SQLite3.Result.Row)
                            {
                                if (dbc.IsRequestInterrupt) return;

                                // Column 0 is eav.entity_id, used directly as the bit index.
                                int id = SQLite.SQLite3.ColumnInt(statementHandle, 0);
                                states.Set((int)id, true);
                            }
                        }, sql);                        
                    }
                }

                /// <summary>
                /// Equality test on user attributes, one query per attribute, with the WHERE clause
                /// chosen by the attribute's stored value type; not turns each comparison into its
                /// negation. Attributes with unresolvable tables or value types not defined in
                /// ValueType are skipped.
                /// </summary>
                private void doUserEquals(ArrayStates states, DBConnection dbc, List<ralveto.db.UserAttrib> attribs, PropertyCondition condition, bool not = false)
                {
                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;

                        if (!dbc.getTableName(attrib, out var table_name, out var property_name)) continue;

                        if (!Enum.IsDefined(typeof(ralveto.db.AttribBase.ValueType), attrib.value_type)) continue;

                        switch ((ralveto.db.AttribBase.ValueType)attrib.value_type)
                        {
                        case ralveto.db.AttribBase.ValueType.Int64:
                        case ralveto.db.AttribBase.ValueType.Bool:
                        {
                            // Integer and boolean values are compared on rv.value_id itself; the ?
                            // parameter is left for executeCustom, which also receives the
                            // condition.
                            var condition_ = not ? "rv.value_id != ?" : "rv.value_id == ?";
                            executeCustom(states, dbc, condition, $"SELECT eav.entity_id AS entity_id FROM " +
                                $"{dbc.evvirelIdTableName} eav " +
                                    $"INNER JOIN {table_name} rv ON eav.value_id == rv.evvirel_id WHERE",
                                $"{condition_}");
                        }
                        break;

                        case ralveto.db.AttribBase.ValueType.Double:
                        case ralveto.db.AttribBase.ValueType.DoubleLength:
                        case ralveto.db.AttribBase.ValueType.DoubleAngle:
                        case ralveto.db.AttribBase.ValueType.DoubleArea:
                        case ralveto.db.AttribBase.ValueType.DoubleVolume:
                        {
                            // Doubles match when the test value lies within a small fixed band
                            // around the value LasD reads from rv.value_id, not by exact equality.
                            var condition_ = $"? {(not ? "NOT BETWEEN" : "BETWEEN")} LasD(rv.value_id) - 0.000000000000000222044604925032 AND LasD(rv.value_id) + 0.000000000000000222044604925032";
                            executeCustom(states, dbc, condition, $"SELECT eav.entity_id AS entity_id FROM " +
                                    $"{dbc.evvirelIdTableName} eav " +
                                    $"INNER JOIN {table_name} rv ON eav.value_id == rv.evvirel_id WHERE",
                                $"{condition_}");
                        }
                        break;

                        case ralveto.db.AttribBase.ValueType.IdentifierString:
                        case ralveto.db.AttribBase.ValueType.DisplayString:
                        {
                            // Strings join the attribute's value table as v and compare v.value
                            // using the SQL function that sqlFuncEqName picks from the condition
                            // flags; a result of 1 counts as equal.
                            var condition_ = not ? $"{sqlFuncEqName(condition.Flags)}(v.value, ?) != 1" : $"{sqlFuncEqName(condition.Flags)}(v.value, ?) == 1";

                            executeCustom(states, dbc, condition, $"SELECT eav.entity_id AS entity_id FROM {dbc.evvirelIdTableName} eav " +
                                    $"INNER JOIN {table_name} rv ON eav.value_id == rv.evvirel_id " +
                                     $"INNER JOIN {property_name} v ON v.id == rv.value_id WHERE",
                                $"{condition_}");
                        }
                        break;
                        }
                    }
                }
            }
        }
    }
}
