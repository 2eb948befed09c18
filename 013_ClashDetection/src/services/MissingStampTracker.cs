namespace services
{
	using aux;
	using System;
	using System.Collections.Generic;
	using ralveto;
	using vim;

	/*
	 * Keep track of missing stamps, which are stamps
	 * that are assigned in the scene (markses) but are
	 * not present in the stamps database
	 */
	public class MissingStampTracker
	{
		private HashSet<string> existingAbbrs;

		public HashSet<string> Abbrs { get; private set; }

		public event Action OnUpdated;

		public MissingStampTracker()
		{
			var projectLoader = Singleton<ProjectOpener>.Instance;
			projectLoader.AfterLoad += HandleProjectFullyLoaded;
			LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;

			var markers = Singleton<Markers2>.Instance;
			markers.OnMarkersAdded += HandleMarkersAdded;

			var stamps = LSingleton<Stamps>.Instance;
			stamps.OnChanged += HandleStampsChanged;

			Abbrs = new HashSet<string>();
			existingAbbrs = new HashSet<string>();
		}

		void Initialize()
		{
			// The catalogue must be read before the markers are scanned, or every stamp would
			// count as missing.
			RefreshDataFromStamps();

			var markers = Singleton<Markers2>.Instance;
			var allMarkers = markers.markers;
			// Initialize raises no OnUpdated, so listeners only hear of the first scan through a
			// later marker or catalogue change.
			AddDataFromMarkers(allMarkers);
		}

		void AddDataFromMarkers(List<MarkerComponent> markers)
		{
			// store all the stamps markers
			foreach (var marker in markers)
			{
				// A stamp marker is missing when its abbreviation is not in the catalogue;
				// abbreviations are compared exactly, without lowercasing.
				if (StampsHelper.IsStamp(marker.data)
					&& !existingAbbrs.Contains(marker.data.StampAbbr))
				{
					Abbrs.Add(marker.data.StampAbbr);
				}
			}
		}

		void RefreshDataFromStamps()
		{
			var existingStamps = LSingleton<Stamps>.Instance.GetStamps();
			// A stamp removed from the catalogue goes back into the missing set only while a
			// marker still uses it.
			existingAbbrs.Clear();

			foreach (var stamp in existingStamps)
			{
				string abbr = stamp.ABR;
				Abbrs.Remove(abbr);
				existingAbbrs.Add(abbr);
			}

			AddDataFromMarkers(Singleton<Markers2>.Instance.markers);
		}

		void HandleProjectFullyLoaded(Project project, bool willLoad3d)
		{
			Initialize();
		}

		void HandleProjectUnloading(Project project, bool isOnAppQuit)
		{
			if (!isOnAppQuit)
			{
				Clear();
			}
		}

		void HandleMarkersAdded(List<MarkerComponent> markers)
		{
			AddDataFromMarkers(markers);
			OnUpdated?.Invoke();
		}

		void HandleStampsChanged()
		{
			RefreshDataFromStamps();
			OnUpdated?.Invoke();
		}

		void Clear()
		{
			Abbrs.Clear();
			existingAbbrs.Clear();
			OnUpdated?.Invoke();
		}
	}

}
