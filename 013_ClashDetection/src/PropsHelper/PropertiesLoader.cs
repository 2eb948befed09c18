/*
 * Two ILoader implementations, each running one tree-model read through the operation queue: the
 * common attribute values of the whole selection, or all properties of one entity. TryStart marks
 * the loader busy, queues the request, keeps the cancel token it is handed and, once the await
 * returns, forwards an OK result to the callback or logs any other result. inProgress is cleared
 * only by StopLoad, which also cancels through the token and drops the callback so a later result
 * is discarded.
 */
using static SceneBuilder;
using System;
using static ralveto.Project.Props5;
using UnityEngine;

namespace PropsHelper
{
	public class LoadCommonProps : ILoader
	{
		private bool inProgress;

		public bool InProgress => inProgress;

		private Action<TreeModelResultCommonAttribValues> OnEndLoading;
		private TreeModelCancelToken cancelToken;

		public LoadCommonProps(Action<TreeModelResultCommonAttribValues> onLoading)
		{
			this.OnEndLoading = onLoading;
		}

		public async void TryStart()
		{
			if (inProgress)
				return;

			inProgress = true;

			var res = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation("Loading common properties", (cancelToken) =>
			{
				// The token is saved so StopLoad can cancel this queued request.
				this.cancelToken = cancelToken;
				return SceneBuilder.Instance.TreeModel.GetCommonAttribValuesForSelectedAsync(cancelToken);
			});
			HandleEndRequest(res);
		}

		public void StopLoad()
		{
			if (!inProgress)
				return;
			inProgress = false;
			SceneBuilder.Instance.TreeModel.Cancel(cancelToken);
			OnEndLoading = null;
		}

		private void HandleEndRequest(TreeModelResultCommonAttribValues props)
		{
			if (props.Result == TreeModelResult.OK)
			{
				OnEndLoading?.Invoke(props);
			}
			else
			{
				Debug.LogError($"Error on loading common props : {props.Result}");
			}
		}
	}

	public class LoadSingleProps : ILoader
	{
		private Action<TreeModelResultAllProps> OnEndLoading;

		private bool inProgress;
		public bool InProgress => inProgress;

		private EntityID entity;

		private TreeModelCancelToken cancelToken;

		public LoadSingleProps(EntityID entity, Action<TreeModelResultAllProps> onDone)
		{
			this.entity = entity;
			this.OnEndLoading = onDone;
		}

		public async void TryStart()
		{
			if (inProgress)
				return;

			// Unlike the common loader, this one declines to start while another operation runs or
			// the tree model is busy. It leaves inProgress false, so a later Tick can retry.
			if (WindowWaitingForOperationsEnd.Instance.IsOperationInProgressOrTreeModelBuzy())
				return;

			inProgress = true;
			// Without a tree model, it reports an empty OK result at once instead of queuing a
			// request.
			if (SceneBuilder.Instance?.TreeModel == null)
            {
				var dummy = new TreeModelResultAllProps();
				dummy.Result = TreeModelResult.OK;
				HandleEndRequest(dummy);
				return;
			}

			var res = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation($"Load properties of {entity}", (cancelToken) =>
			{
				this.cancelToken = cancelToken;
				return SceneBuilder.Instance.TreeModel.GetAllPropsAsync(entity, cancelToken);
			});
			HandleEndRequest(res);
		}

		public void StopLoad()
		{
			if (!inProgress)
				return;
			inProgress = false;
			SceneBuilder.Instance.TreeModel.Cancel(cancelToken);
			OnEndLoading = null;
		}

		private void HandleEndRequest(TreeModelResultAllProps props)
		{
			if (props.Result == TreeModelResult.OK)
			{
				OnEndLoading?.Invoke(props);
			}
			else
			{
				Debug.LogError($"Error on loading props : {props.Result}");
			}
		}
	}
}
