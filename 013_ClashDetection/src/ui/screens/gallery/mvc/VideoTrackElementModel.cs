/*
 * Gallery element for a video track document. Setting Descriptor reads the track duration in
 * milliseconds into Duration, which raises a VisualState change so the view refreshes its duration
 * label. Export shows a save dialog and then runs the Export(path) enumerator under
 * ProgressScreen. The enumerator loads the track frames, subscribes to the shared
 * VideoTrackExporter events, queues the movie and yields progress until it reaches 1, then
 * unsubscribes. Exporter progress events are matched to this element by title.
 */
using System;
using UnityEngine;
using ralveto;
using aux;
using application.logic;
using @async;

namespace ui.screens.gallery.mvc
{
		using System.Collections.Generic;
		using licenses;

		public sealed class VideoTrackElementModel : ImageBasedOnDocumentModel
		{
				public override IGalleryData Descriptor
				{
						get
						{
								return base.Descriptor;
						}

						set
						{
								// The same descriptor does nothing; a new one also updates
								// Duration, casting Document to Project.Track.
								if (Descriptor == value)
										return;

								base.Descriptor = value;
								Duration = ((Project.Track)this.Document).body.DurationMS;
						}
				}

				private int _duration;
				public int Duration
				{
						get
						{
								return _duration;
						}
						set
						{
								if (_duration == value)
										return;

								_duration = value;
								// VisualState is the flag that OnDataWasChangedHandler uses to
								// refresh the duration label.
								FierOnDataChanged(ChangesEnum5.VisualState);
						}
				}


				public VideoTrackElementModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
						: base(data, _controller, _viewPrefab)
				{
				}
		
				public override void Action()
				{
						Singleton<VideoTrackFullViewScreen>.Instance.VisualizedModelId = this.Id;
				}
		
				public override void Export()
				{
						var p = LoadedProject.Instance;
						if (p == null || Descriptor == null)
								return;

						// Request target and callback of writing exrt successfullness
						NativeDialogs.ShowSaveVideoDialog((bool approved, string fullPath)=>{
				  		if (approved) 
				  		{
										// Export(fullPath) only builds the enumerator, and
										// ProgressScreen.Run drives it. A user decision stops the
										// exporter, and the final callback reverts the feature
										// state. The suggested file name is the title with ':'
										// replaced by '.'.
										var routine = Export(fullPath);
										ProgressScreen.OperationName = string.Empty;
										ProgressScreen.Information = string.Empty;
                                                                                ProgressScreen.Run(
											routine, 
									    (UserDecisionEnum result) => {
						  									Singleton<VideoTrackExporter>.Instance.StopExport();
									    },
									    proc => {
						  									Singleton<FeaturesController>.Instance.RevertState();
									    }, true);
								}
						}, this.Title.Replace(':', '.'), "MOV|*.mov|AVI|*.avi||", "mov");
				}
		

				public override IEnumerable<float> Export(string fullPath)
				{		
						// Reset first so the wait loops below follow this export and not an
						// earlier one.
						ExportingProgress = 0f;
                        if (LoadedProject.Instance == null)
                            yield break;

                        if (String.IsNullOrEmpty(Title))
                        {
                            Debug.LogWarning("Tried to export videotrack with empty Title!");
                            yield return 1f;
                        }

				        // A path without a known ending gets one by platform; for example, "clip"
				        // becomes "clip.avi" on Windows and "clip.mov" elsewhere.
				        if (!fullPath.EndsWith("avi") && !fullPath.EndsWith("mov"))
				        {

				            var _format = Application.platform == RuntimePlatform.WindowsPlayer ||
				                          Application.platform == RuntimePlatform.WindowsEditor
				                ? "avi"
				                : "mov";

				            fullPath = String.Format("{0}.{1}", fullPath, _format);
				        }

                        ProgressScreen.OperationName = string.Format(UserText.Exporting, this.Title);

						var track = this.Document as Project.Track;
						if (track == null)
                        {
                            Debug.LogWarning("Tried to export videotrack with invalid document");
                            yield return 1f;
                        }

                        var model = new TrackingModelImplementation(track);

                        if (model == null)
                            yield return 1f;

						// Unloaded frames are fetched asynchronously, and each frame yields the
						// current progress until the callback sets the flag.
						if (!model.isLoaded)
						{
								bool isDownloaded = false;
								Action callback = () => { 
										isDownloaded = true; 
								};

								model.SetFramesAcync (track, callback);

								while (!isDownloaded)
								{
										yield return ExportingProgress;
								}

								if (!model.isLoaded)
										yield return 1f;
						}
						else
								model.SetFrames (track);

						// Handlers are attached before the movie is queued so its start, progress
						// and end events are not missed.
						Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += ExportStarted;
						Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += ExportFinished;
						Singleton<VideoTrackExporter>.Instance.OnExportProgressChange += ExportProgressChanged;

						Singleton<VideoTrackExporter>.Instance.AddMovie2Export
								(fullPath, model);

						// The loop ends once a matching progress event or ExportFinished brings
						// ExportingProgress to 1.
						while (ExportingProgress < 1f)
								yield return ExportingProgress;

						Singleton<VideoTrackExporter>.Instance.OnStartExportMovie -= ExportStarted;
						Singleton<VideoTrackExporter>.Instance.OnEndExportMovie -= ExportFinished;
						Singleton<VideoTrackExporter>.Instance.OnExportProgressChange -= ExportProgressChanged;

						yield return 1f;
				}

				void ExportProgressChanged (TrackingModel model, float progress)
				{
						// The exporter is shared, so only events for a model whose Name equals
						// this Title move this element's progress.
						if (model == null || model.Name != this.Title)
								return;

						this.ExportingProgress = progress;
				}

				void ExportStarted ()
				{
						this.ExportingProgress = 0f;
				}

				void ExportFinished (bool hasErrors, int exportCount, int errorCount)
				{
						// Finishing sets progress to 1 whatever the error counts are, which ends
						// the export wait loop.
						this.ExportingProgress = 1f;
				}

				protected sealed override void RequestPreview(System.Action<Texture> answer)
        {
            // Previews always ask for the small image.
            RequestImage(true, answer);
        }

				public void RequestImage(bool small, System.Action<Texture> answer)
				{
						// With no callback or no loaded project, this returns without ever calling
						// the callback.
						if (answer == null)
								return;

						if (LoadedProject.Instance == null)
								return;

                        ProjectHelper.CreateImage(Document.Body, small, answer);
				}

		    public override void Repaint(float x, float y)
        {
            base.Repaint(x, y);

            var view = View as VideoTrackElementView;
            if (view == null)
                return;
			
            // Each repaint also redraws the duration label.
            view.Refresh(Duration);
        }

        public override void OnDataWasChangedHandler(ChangesEnum5 changes)
        {
            base.OnDataWasChangedHandler(changes);
			
            var view = View as VideoTrackElementView;
            if (view == null)
                return;
			
            if (changes.Has(ChangesEnum5.VisualState))
                view.Refresh(Duration);
        }
	}
}
