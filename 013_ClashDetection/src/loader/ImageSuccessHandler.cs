/*
 * Collects success callbacks into one multicast delegate and invokes all of them with the file
 * result when FireReady is called; with none registered, nothing happens.
 */
using System;

namespace loader
{
    public class ImageSuccessHandler: IImageSuccessHandler
	{
		private Action<FileLoadResult> OnReady;

        void IFileSuccessHandler.AddSuccessHandler(Action<FileLoadResult> onReady)
        {
            OnReady += onReady;
        }

        void IFileSuccessHandler.FireReady(FileLoadResult path)
        {
            OnReady?.Invoke(path);
        }
    }
}
