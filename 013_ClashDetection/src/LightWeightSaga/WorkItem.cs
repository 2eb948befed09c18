/*
 * Pairs an activity with the arguments for one run of it; RoutingSlip is a settable reference to a
 * slip.
 */
namespace LightWeightSaga
{
    public class WorkItem
    {
        public WorkItem(WorkItemArguments arguments, Activity activity)
        {
            Arguments = arguments;
            Activity = activity;
        }

        public Activity Activity { get; private set; }

        public RoutingSlip RoutingSlip { get; set; }
        public WorkItemArguments Arguments { get; set; }
    }
}
