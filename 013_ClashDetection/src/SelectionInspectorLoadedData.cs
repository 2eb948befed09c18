/*
 * Keeps only the chunks of selected entities that the viewport needs. Tick watches the scroll
 * position, and once it leaves the loaded border, TryUpdate turns it into a chunk range. Chunks
 * outside the range are dropped and missing ones are fetched from the tree model, with one event
 * raised per removed or added chunk. Nothing loads until SetIsActive(true).
 */
using System;
using aux;
using System.Collections.Generic;
using static ralveto.Project.Props5;
using UnityEngine;

public class SelectionInspectorLoadedData
{
    public int ChunkSize;
    int maxAvailableChunkIndex;
    bool IsActive;

    public event Action<SelInspector.DataChunk<EntityID>> OnAddChunkRequsted;
    public event Action<SelInspector.DataChunk<EntityID>> OnRemoveChunkRequested;

    SceneBuilder.ITreeModel treeModel => SelectionInspector.treeModel;
    private List<SelInspector.DataChunk<EntityID>> loadedChunks = new List<SelInspector.DataChunk<EntityID>>();

    public int SelectedCount => treeModel.CountSelected;

    SelectionInspectorScrollViewer scroll;

    public SelectionInspectorLoadedData(int maxDatasLoadedAtMoment, SelectionInspectorScrollViewer targetScroll)
    {
        scroll = targetScroll;
        lastScrollPos = scroll.GetScrollPos();
        ChunkSize = maxDatasLoadedAtMoment;
    }

    public void Tick()
    {
        var scrollPosNow = scroll.GetScrollPos();

        float speed = Math.Abs(scrollPosNow - lastScrollPos);

        var scrollDelta = 10;
        // Moves under 10 units are ignored and leave lastScrollPos unchanged, so slow scrolling
        // adds up until it reaches 10.
        if (speed >= scrollDelta) // minorScroll
        {
            lastScrollPos = scrollPosNow;
            // Reloads only when the top passes above the first loaded chunk or the bottom passes
            // maxScrollBorder, which is the top of the last loaded chunk.
            if (scrollPosNow < minScrollBorder || scrollPosNow > maxScrollBorder - scroll.ViewportHeight)
            {
                TryUpdate(scrollPosNow);
            }
        }
    }

    public void ClearChunks()
    {
        loadedChunks.Clear();
    }

    public void SetIsActive(bool value)
    {
        IsActive = value;
    }

    public void OnTreeModelSelectionChangedHandler()
    {
        // Clears without raising OnRemoveChunkRequested, then reloads from the last scroll
        // position, so each visible chunk is requested again.
        loadedChunks.Clear();
        TryUpdate(lastScrollPos);
    }

    public void TryUpdate(float scrollPos)
    {
        if (treeModel.CountSelected > 0)
        {
            // Example: row height 20, ChunkSize 50, scrollPos 2500 and viewport 400 give min chunk
            // floor(125/50)=2 and max floor(145/50)=2. With 120 selected, the last available chunk
            // is 119/50=2, which caps max.
            var minChunkIndex = Mathf.FloorToInt(scrollPos / HelperV5.UIElementHeight / ChunkSize);
            var maxChunkIndex = Mathf.FloorToInt((scrollPos + scroll.ViewportHeight) / HelperV5.UIElementHeight / ChunkSize);

            maxAvailableChunkIndex = Mathf.FloorToInt((treeModel.CountSelected -1) / ChunkSize);
            maxChunkIndex = Mathf.Min(maxAvailableChunkIndex, maxChunkIndex);

            TryLoadData(minChunkIndex, maxChunkIndex);
        }
    }

    private void TryLoadData(int minChunk, int maxChunk)
    {
        if (treeModel == null) return;
        if (!IsActive) return;

        RemoveUnusedChunks(minChunk, maxChunk);
        LoadNewChunks(minChunk, maxChunk);

        minScrollBorder = minChunk * ChunkSize * HelperV5.UIElementHeight;
        maxScrollBorder = maxChunk * ChunkSize * HelperV5.UIElementHeight;
        scroll.SetBounds(minScrollBorder);
    }

    float lastScrollPos, minScrollBorder, maxScrollBorder;
    private void LoadNewChunks(int min, int max)
    {
        for (int i = min; i <= max; i++)
        {
            if (loadedChunks.FindIndex(c => c.Index == i) == -1)
            {
                var newChunk = LoadNewChunk(i);
                loadedChunks.Add(newChunk);
                OnAddChunkRequsted?.Invoke(newChunk);
            }
        }
    }

    private SelInspector.DataChunk<EntityID> LoadNewChunk(int index)
    {
        var newEntities = new List<EntityID>();
        // Chunk i asks for ChunkSize selected entities starting at i*ChunkSize.
        treeModel.GetSelected(newEntities, index * ChunkSize, ChunkSize);
        return new SelInspector.DataChunk<EntityID>(index, newEntities);
    }

    private void RemoveUnusedChunks(int min, int max)
    {
        // Walks backwards because RemoveChunk removes from the list being walked.
        for (int i = loadedChunks.Count - 1; i >= 0; i--)
        {
            if (loadedChunks[i].Index < min || loadedChunks[i].Index > max)
            {
                RemoveChunk(loadedChunks[i]);
            }
        }
    }

    private void RemoveChunk(SelInspector.DataChunk<EntityID> chunk)
    {
        foreach (var c in loadedChunks)
        {
            if (c.Index == chunk.Index)
            {
                // Returning right after the removal stops the foreach before it continues over the
                // changed list.
                loadedChunks.Remove(c);
                OnRemoveChunkRequested?.Invoke(c);
                return;
            }
        }
    }
}
