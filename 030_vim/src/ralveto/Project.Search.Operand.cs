/*
 * Pairs a search condition with the array states computed for it; operands are the items of the
 * evaluation stack that Context.Reset drains.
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
                // Operand: =======================================================
                public class Operand
                {
                    public Condition condition;
                    public ArrayStates arrayStates;
                    public override string ToString()
                    {
                        // PropertyConditionFirstObject declares no ConditionType of its own, so it
                        // is checked first to label it apart from plain property conditions.
                        if (condition is PropertyConditionFirstObject) return "FirstObject";
                        else return condition.ConditionType.ToString();
                    }
                    public Operand(Condition condition)
                    {
                        this.condition = condition;
                    }
                }
            }
        }
    }
}
