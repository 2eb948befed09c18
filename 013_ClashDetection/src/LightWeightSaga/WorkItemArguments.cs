/*
 * Named arguments for a work item; keys compare case-sensitively.
 */
using System.Collections.Generic;

namespace LightWeightSaga
{
    public class WorkItemArguments : Dictionary<string, object>
    {

    }
}
