/*
 * Outcome record for one activity run: the activity's type captured at construction, a result that
 * activities may change afterwards, and an optional error message.
 */
using System;

namespace LightWeightSaga
{
    public class WorkLog
    {
        private readonly Type activityType;
        private WorkResult result;
        

        public WorkLog(Activity activity, WorkResult result)
        {
            this.result = result;
            // A null activity throws NullReferenceException here.
            activityType = activity.GetType(); ;
        }

        public WorkResult Result
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
            }
        }

        public Type ActivityType
        {
            get
            {
                return activityType;
            }
        }


        public string ErrorMessage { get; set; }

    }
}
