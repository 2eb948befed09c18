/*
 * Asks whether to create a new project or use an existing one, reporting true, false, or null for
 * cancel. The callback is cleared before it runs, so it fires once per `Show`.
 */
using System;

namespace BribeRo.Tabs
{
	public partial class SelectProjectNewOrExistTab
	{
		public SelectProjectNewOrExistTab()
		{
			InitializeComponent();
		}

		public delegate void AnswerDelegate(bool? isNew);
		internal AnswerDelegate Answer;

		public void Show(AnswerDelegate answer)
		{
			Answer = answer;
			// The dialog opens with "new" preselected.
			new_or_exist_new.IsChecked = true;
		}

		// buttons

		private void OkButton_OnClick(object sender, EventArgs e)
		{
			if (Answer == null) return;

			var answer = Answer;
			Answer = null;

			if (new_or_exist_new.IsChecked == true)
			{
				answer(true);
			}
			else
			{
				answer(false);
			}
		}

		private void CancelButton_OnClick(object sender, EventArgs e)
		{
			if (Answer == null) return;

			var answer = Answer;
			Answer = null;

			// Cancel and window close both report null.
			answer(null); // cancel
		}

		internal void OnWindowClosed()
		{
			if (null != Answer)
			{
				var a = Answer;
				Answer = null;
				a(null); // cancel
			}
		}
	}
}
