/*
 * Holds the working state of one search evaluation: result and synced states, an operand stack and
 * an enumerator of execution steps. Reset gives every array state still held by a stacked operand
 * back to the connection's pool, then drops the synced states and the enumerator, so the context
 * can be used again.
 */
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
                // class Context
                public class Context
                {
                    public ArrayStates result;
                    public bool isAnyParentSelected;
                    public ArrayStates synced;
                    public IEnumerator<ResultExecStep> exec;
                    public SectionBoxCondition sectionBoxCondition;
                    public ResultExecStep resultStep;

                    public void Reset(DBConnection dbc)
                    {
                        while (stack.Count > 0)
                        {
                            // Pops until the stack is empty, so no operand is left holding pooled
                            // states.
                            Operand op = stack.Pop();
                            if (op.arrayStates != null)
                            {
                                // Each operand's states go back to the pool once, and the field is
                                // then cleared so a later reset cannot return them a second time.
                                dbc.poolArrayStates.Put(op.arrayStates);
                                op.arrayStates = null;
                            }
                        }
                        // result, resultStep, sectionBoxCondition and isAnyParentSelected are left
                        // as they are.
                        synced = null;
                        exec = null;
                    }

                    /// <summary>
                    /// Filled during evaluation and emptied by Reset.
                    /// </summary>
                    public Stack<Operand> stack = new Stack<Operand>();
                }
            }
        }
    }
}
