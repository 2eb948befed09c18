using System;
using UnityEngine;

namespace loader {
	/// <summary>
	/// Sheet load result, plus the sheet rect and margins.
	/// </summary>
	public interface ISheetSuccessHandler {
		/// <summary>
		/// Null until the sheet rect is known.
		/// </summary>
		Rect? rect {get;}

		/// <summary>
		/// NOTE: if top margin <= 50 - iGUI will expand rt to account for ruler.
		/// Since we do not want to calculate it tho, should expect some distortions for documents that have some weird margins (which are smaller than 50)
		/// </summary>
		RectOffset GetMargins();

		/// <summary>
		/// Handlers are run by FireReady.
		/// </summary>
		void AddSuccessHandler(Action<SheetFileLoadResult> onReady);

		/// <summary>
		/// Sends the result to every registered handler.
		/// </summary>
		void FireReady(SheetFileLoadResult data);
	}

	public interface IFileSuccessHandler {

		/// <summary>
		/// Called when Load file in GeneralLoaderComponent is done
		/// </summary>
		void AddSuccessHandler(Action<FileLoadResult> onReady);

		/// <summary>
		/// Call from any processor loader
		/// </summary>
		void FireReady(FileLoadResult path);
	}
}
