/*
 * Groups normalized issue positions into clusters on a thread-pool worker and reports them in
 * batches. Run and HandleZoomChanged stop the previous worker, build one Cluster per issue in
 * pixel space, and queue a new worker that shares a ThreadDataObject whose stop flag halts it. The
 * worker merges clusters greedily in index order and passes finished ranges to OnClustersFound
 * through vim.MainThreadActions, tagged with the caller's process id so the receiver can ignore
 * outdated runs.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System;
using vim;
using System.Diagnostics;
using Vector2 = UnityEngine.Vector2;

public class IssuesClasterization2D
{
    public event Action<int, List<Cluster>, Vector2> OnClustersFound;
    /// <summary>
    /// Holds the caller's list itself, not a copy, so HandleZoomChanged can rerun on it;
    /// StopAndClear therefore empties that same list.
    /// </summary>
    List<IssueSheetCache.MarkerCreateData> lastIssues = new List<IssueSheetCache.MarkerCreateData>();
    /// <summary>
    /// Used by HandleZoomChanged if it is called before any Run.
    /// </summary>
    float lastclusterPixelRadius = 35;

    public class Cluster
    {
        public List<IssueSheetCache.MarkerCreateData> issuesInfo;
        public Vector2 posPx;
        /// <summary>
        /// Remaining radius budget in pixels; it starts at the cluster radius and shrinks as merges
        /// move the centre.
        /// </summary>
        public float distLeft;
        public bool consumedByAnotherCluster;

        public Cluster(IssueSheetCache.MarkerCreateData issue, Vector2 pixelSize, float clusterRadiusPixels)
        {
            consumedByAnotherCluster = false;
            issuesInfo = new List<IssueSheetCache.MarkerCreateData>() { issue };
            // Scales the normalized position, e.g. pos (0.25, 0.5) in an 800×600 image gives (200,
            // 300).
            posPx = new Vector2(issue.pos.x * pixelSize.x, issue.pos.y * pixelSize.y);
            distLeft = clusterRadiusPixels;
        }
    }

    public void Run(int proccessId, List<IssueSheetCache.MarkerCreateData> issues, float clusterPixelRadius, Vector2 imgSize, bool delayResults)
    {
        lastIssues = issues;
        lastclusterPixelRadius = clusterPixelRadius;
        StartProccessThread(proccessId, lastIssues, imgSize, lastclusterPixelRadius, delayResults);
    }

    public void HandleZoomChanged(int proccessId, Vector2 imgSize)
    {
        // Zoom reruns always delay their results.
        StartProccessThread(proccessId, lastIssues, imgSize, lastclusterPixelRadius, true);
    }

    public void StopAndClear()
    {
        StopCurrentThread();
        lastIssues.Clear();
    }

    class ThreadDataObject
    {
        public int proccessId;
        public bool stop;
        public List<Cluster> clusters;
        public Vector2 imgSizePixels;
        public float clusterRadiusPixels;
        public bool useDelay;
    }

    ThreadDataObject currentThreadObject;

    void StartProccessThread(int proccessId, List<IssueSheetCache.MarkerCreateData> issues,
        Vector2 imgSizePixels, float clusterRadiusPixels, bool delayResults)
    {
        StopCurrentThread();

        List<Cluster> clusters = new List<Cluster>(issues.Count);
        for (int i = 0; i < issues.Count; ++i)
        {
            clusters.Add(new Cluster(issues[i], imgSizePixels, clusterRadiusPixels));
        }

        currentThreadObject = new ThreadDataObject() { proccessId = proccessId, stop = false, clusters = clusters, 
            imgSizePixels = imgSizePixels, clusterRadiusPixels = clusterRadiusPixels, useDelay = delayResults };
        ThreadPool.QueueUserWorkItem(Run, currentThreadObject);
    }

    void StopCurrentThread()
    {
        if (currentThreadObject != null)
        {
            // The old worker is only flagged; it may finish its current step, but every send
            // checks the flag first.
            currentThreadObject.stop = true;
            currentThreadObject = null;
        }
    }

    private const int fireResultsEveryMilliseconds = 450;

    void Run(object stateInfo)
    {
        ThreadDataObject obj = (ThreadDataObject)stateInfo;
        Vector2 imgSizePixels = obj.imgSizePixels;
        float clusterRadiusPixels = obj.clusterRadiusPixels;

        List<Cluster> clusters = obj.clusters;
        int lastSentClusterIndex = -1;
        int fireNumber = 0;

        Stopwatch stopwatch = Stopwatch.StartNew();

        // Each surviving cluster absorbs every later surviving one in range. Clusters at index i
        // or below cannot change once step i is done, which is why finished ranges can be sent
        // early.
        for (int i = 0; i < clusters.Count; ++i)
        {
            if (obj.stop)
                break;

            Cluster cl = clusters[i];
            if (!cl.consumedByAnotherCluster)
            {
                for (int j = i + 1; j < clusters.Count; ++j)
                {
                    if (obj.stop)
                        break;

                    Cluster cl2 = clusters[j];
                    if (cl2.consumedByAnotherCluster)
                        continue;

                    TryMergeClusters(cl, cl2, clusterRadiusPixels);
                }
            }

            if (!obj.stop && !obj.useDelay)
            {
                // Counts elapsed 450 ms periods, e.g. 1000 ms gives 2; each new period sends the
                // clusters from after the last sent index up to i.
                int possFireNumber = Mathf.FloorToInt((int)stopwatch.ElapsedMilliseconds / fireResultsEveryMilliseconds);
                if (fireNumber != possFireNumber)
                {
                    fireNumber = possFireNumber;

                    SendPartialResultsToMainThread(obj.proccessId, lastSentClusterIndex + 1, i, clusters, imgSizePixels);

                    lastSentClusterIndex = i;
                }
            }
        }

        if (obj.useDelay)
        {
            // decrease winrar effect
            int millisecondsToSleep = (fireNumber + 1) * fireResultsEveryMilliseconds - (int)stopwatch.ElapsedMilliseconds;
            if (millisecondsToSleep > 0)
                Thread.Sleep(millisecondsToSleep);
        }
                
        if (!obj.stop)
        {
            // Sends the remainder, which for delayed runs is the whole list.
            SendPartialResultsToMainThread(obj.proccessId, lastSentClusterIndex + 1, clusters.Count - 1, clusters, imgSizePixels);
        }

        stopwatch.Stop();
    }

    void SendPartialResultsToMainThread(int proccessId, int fromIndex, int toIndex, List<Cluster> clusters, Vector2 imgSizePixels)
    {
        List<Cluster> result = new List<Cluster>();
        for (int ind = fromIndex; ind <= toIndex; ++ind)
        {
            var curCluster = clusters[ind];
            if (!curCluster.consumedByAnotherCluster)
            {
                result.Add(curCluster);
            }
        }

        // Consumed clusters are skipped above, and an empty batch is not queued at all.
        if (result.Count > 0)
        {
            vim.MainThreadActions.Add(() => { OnClustersFound?.Invoke(proccessId, result, imgSizePixels); });
        }
    }

    void TryMergeClusters(Cluster a, Cluster b, float clusterRadiusPixels)
    {
        Vector2 diff = b.posPx - a.posPx;
        // The box test lets distant pairs skip the square root.
        if ((Mathf.Abs(diff.x) < clusterRadiusPixels) && (Mathf.Abs(diff.y) < clusterRadiusPixels))
        {
            float dist = diff.magnitude;
            // Merging needs dist within the sum of both budgets, e.g. budgets 35 and 35 at dist
            // 20.
            if (dist <= a.distLeft + b.distLeft)
            {
                // When a's budget exceeds dist plus b's, a jumps to b's position and loses dist,
                // e.g. 35 against 10 at dist 20 leaves a at b with 15.
                if (a.distLeft > (dist + b.distLeft))
                {
                    a.distLeft -= dist;
                    a.posPx = b.posPx;
                }
                else if (!(b.distLeft > (dist + a.distLeft)))
                {
                    // Unless b's budget is larger still, a moves toward b by half of dist +
                    // a.distLeft − b.distLeft, e.g. both 35 at dist 20 moves a 10 px to the
                    // midpoint with 25 left. Zero distance skips the division, and when b's budget
                    // is larger, a keeps its position and budget.
                    float move = (dist + a.distLeft - b.distLeft) / 2;
                    a.distLeft -= move;
                    if (dist != 0)
                    {
                        Vector2 dir = diff / dist;
                        a.posPx += dir * move;
                    }
                }
                // In every merge case b's issues join a, and b is marked so later loops skip it.
                a.issuesInfo.AddRange(b.issuesInfo);
                b.consumedByAnotherCluster = true;
            }
        }
    }
}
