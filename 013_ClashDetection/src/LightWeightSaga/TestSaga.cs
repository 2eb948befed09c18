/*
 * Builds routing slips of work items and hands them to the ActivityHost singleton.
 * TestSuccessfullLogin chains a login step with three timed log messages. OpenMarker chains
 * opening a project with opening one marker by GUID.
 */
using application;
using aux;
using UnityEngine;

namespace LightWeightSaga
{
    public class TestSaga : MonoBehaviour
    {

        public void TestSuccessfullLogin()
        {
            //"Login" "Pass"
            var loginActivity = new LoginActivity();
            // One instance serves three work items, and each DoWork run replaces its WorkLog with
            // a new one.
            var testActivity = new TestStringToLogActivityWithTimeout();
            // Each WorkItemArguments entry is a key with a value. The "timeout" values are seconds
            // read by TestStringToLogActivityWithTimeout, and "message" is the text it logs. Run
            // one after another, the three waits add up to 18 seconds.
            var testRoutingSlip = new RoutingSlip(new[] {
                                    new WorkItem(new WorkItemArguments
                                    {
                                        {"login", "pass"}
                                    }, loginActivity),
                                    new WorkItem(new WorkItemArguments
                                    {
                                        {"timeout", 5},
                                        {"message", "HelloWorld"}
                                    }, testActivity),
                                    new WorkItem(new WorkItemArguments
                                    {
                                        {"timeout", 3},
                                        {"message", "SweetDreams"}
                                    }, testActivity),
                                    new WorkItem(new WorkItemArguments
                                    {
                                        {"timeout", 10},
                                        {"message", "Are made of this"}
                                    }, testActivity) });

            //start processing the login routing slip
            Singleton<ActivityHost>.Instance.AddRoutingSlip(testRoutingSlip);

        }

        public void OpenMarker(string projectid, string markerid)
        {
            var openProjectActivity = new OpenProjectActivity();
            var openMarkerActivity = new OpenMarkerActivity();
            // The "markerid" key must match the key OpenMarkerActivity looks up, or that step
            // fails with its missing-argument message.
            var testRoutingSlip = new RoutingSlip(new[] {
                                    new WorkItem(new WorkItemArguments
                                    {
                                        {"projectid", projectid}
                                    }, openProjectActivity),
                                    new WorkItem(new WorkItemArguments
                                    {
                                        {"markerid", markerid}
                                    }, openMarkerActivity)
                                    });

            //start processing the routing slip
            Singleton<ActivityHost>.Instance.AddRoutingSlip(testRoutingSlip);
        }
    }
}
