/*
 * Exposes a PathSource as a trail builder: elements come straight from the source, and its refresh
 * event is forwarded. Dispose unsubscribes before dropping the source, so the handler no longer
 * fires.
 */
using cde.maingallery;
using System;

namespace cde.treetrace
{
	public class PathSourcePathBuilder : ITreeTracePathBuilder
	{
		private PathSource pathSource;

		public event Action OnRefresh;

		public PathSourcePathBuilder(PathSource pathSource)
		{
			this.pathSource = pathSource;
			pathSource.OnRefresh += PathSource_OnRefresh;
		}

		private void PathSource_OnRefresh()
		{
			OnRefresh?.Invoke();
		}

		public PathBuilderElements GetElements()
		{
			return pathSource.GetPBElements();
		}


		public void Clear()
		{
		}

		public void Dispose()
		{
			pathSource.OnRefresh -= PathSource_OnRefresh;
			pathSource = null;
		}
	}
}
