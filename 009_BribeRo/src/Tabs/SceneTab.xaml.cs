/*
 * Drives a tab where the user picks an existing CAD scene to merge into, chooses a new scene, or
 * asks to relink. `Show` builds the scene list and marks scenes the user may not merge as
 * disabled. It preselects the best match and sets the radio buttons from the project's create
 * rights. Every exit path (OK, relink, cancel, window close) takes the stored callback, clears it,
 * and calls it. The callback therefore fires at most once per `Show`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using vim;
using BribeRo.Tabs.Overrides;
using System.Collections.ObjectModel;
using static BribeRo.AppShareGUIMaster;

namespace BribeRo.Tabs
{
	public partial class SceneTab
	{
		/// <summary>
		/// минимально необходимая информация о САД 
		/// </summary>
		private class UiScene
		{
			/// <summary>
			/// The label prefers the linked root's user name over the model name. A lock symbol
			/// marks scenes that cannot be chosen, and the tooltip always shows the model name.
			/// </summary>
			public UiScene(ralveto.Project.Cad cad, bool enabled)
			{
				Item = cad;
				Enabled = enabled;
				var cadLabel = cad.link?.root?.UserName ?? cad.GetModelName();
				Name = enabled ? cadLabel : cadLabel + " 🔒";
				Tooltip = cad.GetModelName();
			}
			public ralveto.Project.Cad Item { get; }
			public string Name { get; }
			public string Tooltip { get; }
			public bool Enabled { get; }
		}

		public class ShowArgs
		{
			public ralveto.Project Project { get; set; }
			public List<Project.Cad> CandidateCads { get; set; }
			public DorviLin.AppType CadAppType { get; set; }
			public string CadModelName { get; set; }
		}

		public delegate void AnswerDelegate(bool nextStep, ralveto.Project.Cad cad, bool relink);
		internal AnswerDelegate Answer { get; set; }

		private readonly ObservableCollection<UiScene> _cadScenes = new ObservableCollection<UiScene>();

		public SceneTab()
		{
			InitializeComponent();

			ResizableTabOverride.ApplyTo(this);
		}

		/// <summary>
		/// `_cadScenes` is cleared and rebound on every call, so repeated `Show` calls do not
		/// accumulate entries.
		/// </summary>
		public void Show(ShowArgs args, AnswerDelegate answer)
		{
			this.Answer = answer;

			var cadAppType = HostAppId(args.CadAppType);

			// Clear scene list before filling it 
			_cadScenes.Clear();
			SceneList.ItemsSource = _cadScenes;

			var cadModelName = args.CadModelName;

			foreach (var candidateCad in args.CandidateCads)
			{
				// A scene is selectable only if the user may merge it and it matches the host's
				// CAD type and model name.
				bool enabled = CadSceneCanBeSelectedForMerge(args.Project, cadAppType, cadModelName, candidateCad);
				var uiScene = new UiScene(candidateCad, enabled);
				_cadScenes.Add(uiScene);
			}

			// Import-plugin hosts need an exact local match; other hosts take the
			// highest-similarity scene.
			var selectedSceneItemIndex = HostApp.IsImportPlugin(cadAppType) ?
				 FindRelevantCadSceneIndex(_cadScenes, cadModelName) :
				 FindMostRelevantCadSceneIndex(_cadScenes, cadModelName);

			bool is3d = args.Project.IsEnableCreate3d();
			// 2D creation is checked only when 3D creation is not allowed.
			bool is2d = !is3d && args.Project.IsEnableCreate2d(null);
			if (selectedSceneItemIndex >= 0)
			{
				SceneList.IsEnabled = true;
				SceneList.SelectedIndex = selectedSceneItemIndex;
				SceneExist.IsEnabled = true;
				SceneExist.IsChecked = true;
				SceneNew.IsChecked = false;
			}
			else
			{
				// With no match, the list stays usable only if some scene is selectable. "New" is
				// preselected when the project allows creating a 3D or 2D scene.
				var hasEditableCadScenes = _cadScenes.Any(uiScene => uiScene.Enabled);
				SceneList.IsEnabled = hasEditableCadScenes;
				SceneList.SelectedIndex = -1;
				SceneExist.IsEnabled = hasEditableCadScenes;
				SceneExist.IsChecked = !(is3d || is2d);
				SceneNew.IsChecked = (is3d || is2d);
			}

			// "New" can be chosen only when the project allows creating a 3D or 2D scene.
			SceneNew.IsEnabled = (is3d || is2d);

			var isNoPlugin = !HostApp.IsImportPlugin(cadAppType);
			// Relink is offered only for hosts that are not import plugins.
			SceneRelink.Visibility = isNoPlugin ? Visibility.Visible : Visibility.Collapsed;
		}

		internal void OnWindowClosed()
		{
			// The callback is taken and cleared before use, so a close after a button click does
			// not answer again.
			if (null == Answer)
				return;
			var answer = Answer;
			Answer = null; // avoid racing

			var cad = SceneSelected();
			answer(false, cad, false);
		}

		private static bool CadSceneCanBeSelectedForMerge(Project project, HostApp.Id hostAppId, string cadModelName, Project.Cad candidateCad)
		{
			return UserHasRightsToMergeCad(project, candidateCad) && candidateCad.IsSameCadType(hostAppId, cadModelName);
		}

		private static bool UserHasRightsToMergeCad(Project project, Project.Cad candidateCad)
		{
			// `&&` binds tighter than `||`. Edit rights alone suffice; otherwise the user needs
			// manage-rights permission and must be the scene's author.
			return project.IsEnableEdit(candidateCad) || project.IsEnable(Marker.OP.ManageProjectRights, true) && UserInfo.IsUserEmailSameAsCurrent(candidateCad.author);
		}

		/// <summary> Find index of the most relevant cad scenes.
		/// Scene host should be the same as the launched host. Modelname should be the same as in launched host.
		/// </summary>
		private static int FindRelevantCadSceneIndex(IReadOnlyList<UiScene> cadScenes, string cadModelName)
		{
			for (var i = 0; i < cadScenes.Count; i++)
			{
				var uiScene = cadScenes[i];
				if (!uiScene.Enabled)
					continue;
				
				var cad = uiScene.Item;
				var isLocalImported = cad.IsLocalImported(null, cadModelName);
				// The first enabled scene that is locally imported and whose model name matches
				// exactly (case-sensitive, ordinal) is chosen.
				if (isLocalImported && string.CompareOrdinal(cad.GetModelName(), cadModelName) == 0)
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Compare existing scene with imported document and find which of the scenes has the highest rate of matching
		/// </summary>
		/// <param name="cadScenes"></param>
		/// <param name="cadModelName"></param>
		/// <returns></returns>
		private static int FindMostRelevantCadSceneIndex(IReadOnlyList<UiScene> cadScenes, string cadModelName)
		{
			var similarImportCandidate = -1;
			var maxSimilarity = 0;
			for (var i = 0; i < cadScenes.Count; i++)
			{
				var uiScene = cadScenes[i];
				if (!uiScene.Enabled)
					continue;

                var cad = uiScene.Item;
				var similarity = cad.GetImportCandidateSimilarity(cadModelName);
				// Similarity must be above 0, and ties keep the earlier scene. For example, scores
				// 0, 3, 5, 5 give index 2.
				if (similarity > maxSimilarity)
				{
					maxSimilarity = similarity;
					similarImportCandidate = i;
				}
			}
			return similarImportCandidate;
		}

		private Project.Cad SceneSelected()
		{
			// Choosing "New" reports no scene; no list selection also yields null.
			if (SceneNew.IsChecked == true)
				return null;

			var uiScene = SceneList.SelectedItem as UiScene;
			var scene = uiScene?.Item;
			return scene;
		}

		private void SceneRelinkButton_OnClick(object sender, System.EventArgs e)
		{
			if (null == Answer)
				return;
			var answer = Answer;
			Answer = null; // avoid racing
			// Relink continues without a scene.
			answer(true, null, true);
		}

		private void SceneOkButton_OnClick(object sender, System.EventArgs e)
		{
			if (null == Answer)
				return;
			var answer = Answer;
			Answer = null; // avoid racing

			var cad = SceneSelected();
			answer(true, cad, false);
		}

		private void CancelButton_OnClick(object sender, System.EventArgs e)
		{
			if (null == Answer)
				return;
			var answer = Answer;
			Answer = null; // avoid racing

			var cad = SceneSelected();
			answer(false, cad, false);
		}
	}
}
