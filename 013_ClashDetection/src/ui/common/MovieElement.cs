/*
 * Shows a video preview image, a download progress label and a big play button, and fetches a
 * movie file through a cached web download followed by a WWW load. Changing MovieUrl or PreviewUrl
 * while visible reloads the matching part. Stop cancels any pending download or load and, when a
 * movie is active, stops the shared AudioPlayer and raises OnStopped. Showing progress hides the
 * big play button and hiding it shows the button again, and each repaint draws whichever texture
 * ActiveTexture picks over the whole rect.
 */
using System;
using System.Collections;
using amazon.lib;
using aux;
using UnityEngine;
using ralveto;
using Web = amazon.lib.Web;

namespace ui.common
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class MovieElement : Area
    {
        [SerializeField]
        private Element progress;

        [SerializeField]
        private Area bigPlayPauseButton;

        [SerializeField]
        private string _movieUrl;
        public string MovieUrl
        {
            get { return _movieUrl; }
            set
            {
                if (_movieUrl == value) { return; }
                _movieUrl = value;

                if (Visible) // Need reload
                {
                    RefreshMovie();
                }
            }            
        }

        [SerializeField]
        private string _previewUrl;
        public string PreviewUrl
        {
            get { return _previewUrl; }
            set
            {
                if (_previewUrl == value)
                {
                    return;
                }
                _previewUrl = value;

                if (Visible) // Need reload
                {
                    RefreshPreview();
                }
            }            
        }

        [SerializeField]
        private Texture Preview;
        public Texture Movie {get; private set;}

        public Action OnPlayed;
      
        public event Action OnMoviewChanged;

        /// <summary>
        /// Handle of the CheckMovieEnd coroutine; non-null means it is still running.
        /// </summary>
        private Coroutine checkerCoroutine;

        private Texture ActiveTexture
        {
            get
            {
                // Order of preference: the movie while playing or paused, nothing while the
                // progress label shows, otherwise the preview.
                if (IsPlaying)
                {
                    return Movie;
                }

                if (IsPaused)
                {
                    return Movie;     
                }

                if (IsProgressVisible)
                {
                    return null;
                }

                return Preview;
            }
        }

        public void Play()
        {
        }

        private void ResetCheckerCoroutine()
        {
            checkerCoroutine = null;
        }

        private IEnumerator CheckMovieEnd()
        {
            // The disposer clears checkerCoroutine when the loop finishes; Stop clears it itself
            // after halting the coroutine.
            using (new ActionDisposer(ResetCheckerCoroutine))
            {
                var pause = new WaitForEndOfFrame();
                
                // Polls once per frame until neither playing nor paused, then restores the play
                // button and reports the stop.
                while (IsPaused || IsPlaying)
                {
                    yield return pause;
                }
            }

            IsBigPlayButtonVisible = true;
            IsPaused = false;

            if (OnStopped != null)
            {
                OnStopped();
            }
        }

        public void Stop()
        {
            // Pending download and load are cancelled before the early returns below, so a stop
            // during either ends it.
            if (asyncDownloader != null)
            {
                ResetAsncDownloader();
                IsProgressVisible = false;
            }

            if (loadCoroutine != null)
            {
                StopCoroutine(loadCoroutine);
                loadCoroutine = null;
            }

            if (Movie == null)
            {
                return;
            }

            // A movie that is loaded but idle needs no stopping, so OnStopped is not raised then.
            if (!IsPlaying && !IsPaused)
            {
                return;
            }

            // Mute
            Singleton<AudioPlayer>.Instance.Stop();

            IsBigPlayButtonVisible = true;   
            
            if (checkerCoroutine != null)
            {
                StopCoroutine(checkerCoroutine);
                ResetCheckerCoroutine();
            }

            IsPaused = false;
            if (OnStopped != null)
            {
                OnStopped();
            }
        }

        public event Action OnStopped;

        private bool _isPaused;
        public bool IsPaused
        {
            get { return false; }
            private set 
            {
                if (_isPaused == value)
                {
                    return;
                }

                value = false;
                _isPaused = value;
            } 
        }

        public void Pause()
        {
            if (Movie == null) { return; }
            Singleton<AudioPlayer>.Instance.Pause();
            IsPaused = true;
            if (OnPaused != null) { OnPaused(); }
        }

        public event Action OnPaused;

        public bool IsPlaying
        {
            get { return Movie == null ? false : false; }
        }

        
        [SerializeField]
        private bool autoStart;

        private ProgressAsyncInterface asyncDownloader;
        private Coroutine loadCoroutine;

        protected override void Start()
        {
            base.Start();

            OnMoviewChanged += MovieChangedHandler;

            // With autoStart, enabling the element plays and disabling it stops; a click plays in
            // either case.
            if (autoStart)
            {
                enableCallback += delegate { Play(); };
                disableCallback += delegate { Stop(); };
            }

            clickCallback += Play;
        }

        private void MovieChangedHandler()
        {
            if (autoStart)
            {
                 Play();
            }
        }

        private void Download(string url)
        {
            // Any earlier load or download is abandoned and the progress hidden before a new
            // request starts.
            if (loadCoroutine != null)
            {
                StopCoroutine(loadCoroutine);
                IsProgressVisible = false;
            }

            if (asyncDownloader != null)
            {
                ResetAsncDownloader();
                IsProgressVisible = false;
            }
            
            // An empty URL only cancels; nothing new is started.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            IsProgressVisible = true;
            // The progress object reports to UodateProgress during the download and is kept so
            // Stop can cancel it.
            asyncDownloader = new ProgressAsync(UodateProgress, true);
            Web.RequestCachedDowloadUrl(url, RequestCachedDowloadUrlAnswer, true, asyncDownloader);
        }

        private void UodateProgress(ProgressAsyncInterface value)
        {
            // Example: a reported fraction of 0.456 becomes 45 and shows as "45%".
            var downloadProgress = Mathf.FloorToInt(value.Get() * 100);
            progress.Title = string.Format("{0:##}%", downloadProgress);
        }

        private void RequestCachedDowloadUrlAnswer(Result result, string path)
        {
            // Cleared first because the request has finished, so later Stop or Download calls do
            // not cancel it again.
            asyncDownloader = null;

            // Failure or an empty path drops the movie; an Interrupted result is not logged as an
            // error.
            if (result != Result.SUCCESS || string.IsNullOrEmpty(path))
            {
                IsProgressVisible = false;
                ResetMovie();

                if (result != Result.Interrupted)
                {
                    Debug.LogError("Error while downloading: " + MovieUrl + ", result: " + result);
                    Trace.Error(string.Format(UserText.CantDownloadVideo, MovieUrl));
                }
                return;
            }

            Debug.Log("async download of '" + MovieUrl + "' completed to: " + path);

            // A hidden element skips loading and only hides the progress.
            if (!Visible)
            {
                IsProgressVisible = false;
                return;
            }
            
            // The handle lets Stop and Download halt the load; LoadAsync clears it when it ends.
            loadCoroutine = StartCoroutine(LoadAsync(path));
        }

        private void ResetMovie()
        {
            Movie = null;
        }

        private void ResetAsncDownloader()
        {
            if (asyncDownloader != null)
            {
                asyncDownloader.CancelRequest();
            }
            asyncDownloader = null;
        }

        private void ResetLoadCoroutine()
        {
            loadCoroutine = null;
        }

        private IEnumerator LoadAsync(string url)
        {
            using (new ActionDisposer(ResetLoadCoroutine))
            {
                // Waits one frame before opening the file.
                yield return 0;

                var castedUrl = ProjectHelper.ToUri(url);

                using (var www = new WWW(castedUrl))
                {
                    IsProgressVisible = true;

                    // Yields every frame until the load finishes; the progress label stays shown
                    // meanwhile and is hidden whether or not the load failed.
                    while (!www.isDone)
                    {
                        yield return www.progress;
                    }

                    var wasError = !string.IsNullOrEmpty(www.error);

                    TypeHelper.LogTask("REV-13769");
                    IsProgressVisible = false;

                    // Playback starts only when the load reported no error.
                    if (!wasError)
                    {
                        Play();
                    }
                }
            }
        }

        protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
        {
            base.EventDispatcher(eventTypeForControl, currentEvent);

            if (!Visible) { return; }

            if (eventTypeForControl == EventType.Repaint)
            {
                var activeTexure = ActiveTexture;

                if (activeTexure != null) 
                {
                    // ScaleAndCrop fills the rect while keeping the aspect ratio and cropping the
                    // overflow.
                    GUI.DrawTexture(rect, activeTexure, ScaleMode.ScaleAndCrop);
                }
            }
        }

        public void Refresh()
        {
            RefreshPreview();
            RefreshMovie();
        }

        private void RefreshMovie()
        {
            // Stop comes first so any download or playback tied to the old URL ends before the
            // movie is dropped.
            Stop();
            ResetMovie();
        }

        private void RefreshPreview()
        {
            Action<Texture> onPerviewLoadingCompleted =
                (texture) =>
                {
                    Preview = texture;
                    IsProgressVisible = false;
                };

            // Progress shows while loading only when the play button is visible; the callback
            // hides it again.
            IsProgressVisible = IsBigPlayButtonVisible;
            // The preview is requested through TextureCache with trilinear filtering, and the
            // callback stores it as the fallback that ActiveTexture draws.
            TextureCache.Request(PreviewUrl, true, FilterMode.Trilinear, onPerviewLoadingCompleted);
        }

        public bool IsProgressVisible
        {
            get
            {
                return progress.enabled;
            }
            private set
            {
                // Setting progress also sets the play button to the opposite state, so showing
                // progress hides the button.
                if (IsProgressVisible == value)
                {
                    return;
                }
                
                progress.setEnabled(value);
                IsBigPlayButtonVisible = !IsProgressVisible;
            }
        }

        public bool IsBigPlayButtonVisible
        {
            get
            {
                return bigPlayPauseButton.enabled;
            }
            private set
            {
                if (IsBigPlayButtonVisible == value) { return; }
                // The button is shown only when asked for and nothing is playing.
                var valueStub = value && !IsPlaying;
                bigPlayPauseButton.setEnabled(valueStub);
            }
        }
    }
}
