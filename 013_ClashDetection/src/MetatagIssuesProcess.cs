/*
 * Tags a list of issue markers with a location, as a process that reports its progress step by
 * step. Its routine first loads every model if any lowest head is unloaded, mirroring the loader's
 * progress. It then asks for a location for each eligible marker, writes the returned property
 * into the marker, and submits the change. One cancellation source is shared across both stages
 * and Dispose. Disposing before completion cancels the work; disposing afterwards reverts the
 * features controller's state instead.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using UnityEngine;
using ralveto;
using vim;
using Vector3 = UnityEngine.Vector3;

public class MetatagIssuesProcess : @async.EnumerableProcess
{
	private string operationName;

	private List<MarkerComponent> issues;

	private CancellationTokenSource cancelTokenSrc;

	private bool finishedWithError;

	private bool completed;

	public MetatagIssuesProcess(List<MarkerComponent> comps)
	{
		issues = comps;
		Progress = 0f;
		IsAbortable = true;
		cancelTokenSrc = new CancellationTokenSource();
		// ProcessRoutine is an iterator, so none of its body runs until the base process begins
		// enumerating Process.
		Process = ProcessRoutine();
		operationName = UserText.GetLocalizedString("Tagging issues with location.");
		Operation = operationName;
	}

	public override void Dispose()
	{
		base.Dispose();
		if (completed)
		{
			aux.Singleton<FeaturesController>.Instance.RevertState();
		}
		else
		{
			cancelTokenSrc.Cancel();
		}
	}

	/// <summary>
	/// Progress restarts at 0 for the marker stage and then counts finished markers, e.g. after 2
	/// of 4 it is 0.5. Markers whose tag can't change, or that have no 3D position, only advance
	/// the counter.
	/// </summary>
	private IEnumerable<float> ProcessRoutine()
	{
		IEnumerator<float> loadingLinks = ReloadTheLinksIfAnyUnloaded(cancelTokenSrc).GetEnumerator();
		while (loadingLinks.MoveNext())
		{
			Progress = loadingLinks.Current;
			yield return Progress;
		}
		Progress = 0f;
		if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
		{
			for (int j = 0; j < issues.Count; j++)
			{
				Details = string.Format(UserText.CalculatingXofY, j + 1, issues.Count);
				MarkerComponent marker = issues[j];
				vim.Marker markerData = marker.data;
				if (MarkersHelper.CanChangeLocationTagOnIssue(marker.data))
				{
					Vector3? issue3dPos = MarkersHelper.TryGetIssue3dPos(markerData);
					if (SceneBuilder.Instance != null && issue3dPos.HasValue)
					{
						Task<(ResultInfo, vim.Marker.Prop)> issueLocationTask = Markers2.GetIssueLocationIfEnabled(cancelTokenSrc.Token, issue3dPos.Value);
						// The async lookup is polled by yielding the current progress each step,
						// so the caller's loop is never blocked.
						while (!issueLocationTask.IsCompleted)
						{
							yield return Progress;
						}
						var (result, propData) = issueLocationTask.Result;
						// An UP_TO_DATE result ends the whole loop, leaving later markers
						// unprocessed, and goes straight to progress 1.
						if (result.res == amazon.lib.Result.UP_TO_DATE)
						{
							break;
						}
						markerData.Set(markerData.bind3d, markerData.Camera, markerData.Sectioncuts, markerData.sheet, forceFloatCoordinates: true, propData);
						vim.Marker.api.Change(markerData, SMarkerOperation.Src.Regular);
					}
				}
				Progress = (float)(j + 1) / (float)issues.Count;
			}
		}
		Progress = 1f;
		completed = true;
		yield return Progress;
	}

	/// <summary>
	/// The parameter hides the field of the same name. The load waits for any background project
	/// update to finish. The first cancellation request seen while loading is passed to the loader
	/// once. Any nonzero result code sets finishedWithError, which makes the marker stage skip its
	/// work. A cancel that the loader recorded is copied back onto the token so that the marker
	/// stage sees it too.
	/// </summary>
	protected IEnumerable<float> ReloadTheLinksIfAnyUnloaded(CancellationTokenSource cancelTokenSrc)
	{
		if (!IsAllModelsLoaded())
		{
			Debug.Log("Metadata: Loading all models");
			bool canceled = false;
			bool saveHeadsLoadStateForProject = false;
			string loadingAllModels = UserText.GetLocalizedString("Loading all models.");
			Operation = operationName + " " + loadingAllModels;
			HelperV5.PrepareAllHeadsToBeLoaded();
			ProgressAsync progress = new ProgressAsync();
			while (aux.Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
			{
				yield return 0f;
			}
			Task<ResultInfo> loadTask = aux.Singleton<ProjectOpener>.Instance.LoadSceneAsync(saveHeadsLoadStateForProject, progress);
			Operation = operationName + " " + loadingAllModels;
			while (!loadTask.IsCompleted)
			{
				if (!canceled && cancelTokenSrc.IsCancellationRequested)
				{
					canceled = true;
					progress.CancelRequest();
				}
				yield return progress.Get();
			}
			if (loadTask.Result.res != 0)
			{
				finishedWithError = true;
				Debug.LogError($"Metadata Error: could not load the models: {loadTask.Result.res}");
			}
			Scene3DHelper.DispatchReloadedLinks();
			yield return 1f;
			Operation = operationName;
			if (progress.isCancelRequest())
			{
				cancelTokenSrc.Cancel();
			}
			Debug.Log("Metadata: Loading all models finished");
		}
		else
		{
			Debug.Log("Metadata: all models already loaded");
		}
	}

	/// <summary>
	/// Returns false with no scene builder. If the scene props don't offer the head-loading
	/// interface it returns true, as it does for an empty list of heads.
	/// </summary>
	private bool IsAllModelsLoaded()
	{
		if (SceneBuilder.Instance == null)
		{
			return false;
		}
		if (SceneProps.Instance is SceneBuilder.ISceneProps sceneProps)
		{
			ralveto.Project.Props5.EntityID[] allLowestHeads = System.Linq.Enumerable.ToArray(HelperV5.GetAllLowestHeads());
			foreach (ralveto.Project.Props5.EntityID head in allLowestHeads)
			{
				if (!sceneProps.IsHeadLoaded(head))
				{
					return false;
				}
			}
		}
		return true;
	}
}
