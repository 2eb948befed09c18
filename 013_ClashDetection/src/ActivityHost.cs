using System.Collections;
using System.Collections.Generic;
using LightWeightSaga;
using UnityEngine;

public class ActivityHost : MonoBehaviour
{
    Queue<RoutingSlip> routingSlips = new Queue<RoutingSlip>();

    RoutingSlip currentRoutingSlip;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        // Runs one slip at a time; the next starts only after the finish callback clears the
        // current one.
        if (currentRoutingSlip == null && routingSlips.Count > 0)
        {
            currentRoutingSlip = routingSlips.Dequeue();
            Debug.Log($"Processing currentRoutingSlip ");
            // A slip that is already completed is dropped, and currentRoutingSlip is cleared
            // so the queue moves on.
            if (!currentRoutingSlip.IsCompleted)
            {
                StartCoroutine(currentRoutingSlip.Process(this, OnRoutingSlipFinishExecution));
            }
            else
            {
                currentRoutingSlip = null;
            }
        }
    }

    void OnRoutingSlipFinishExecution(IEnumerable<WorkLog> logs)
    {
        Debug.Log($"RoutingSlip finished execution");
        foreach (var log in logs)
        {
            Debug.Log($"Activity Type: {log.ActivityType} Result: {log.Result}");
            if (log.Result == WorkResult.Failed)
            {
                Debug.Log($"Error Message: " + log.ErrorMessage);
            }
        }
        currentRoutingSlip = null;
    }

    public void AddRoutingSlip(RoutingSlip newRoutingSlip)
    {
        Debug.Log($"Adding RoutingSlip to queue");
        routingSlips.Enqueue(newRoutingSlip);
    }
}
