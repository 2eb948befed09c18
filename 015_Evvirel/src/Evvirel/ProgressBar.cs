/*
 * Extends the base progress bar so that each step counts one more element, adds an "(n of total)"
 * counter to the message and reports the fraction done.
 */
using DorviLin;
using System;
using System.Threading;

namespace Evvirel
{

	public class ProgressBar2 : ProgressBar
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		public ProgressBar2(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
			: base(owner, answer, progressa)
		{}


		public override bool PerformStep(string info)
		{
			++m_current_element;
			if (m_elements_count > 0)
			{
				sb.Clear();
				sb.AppendFormat("({0} of {1})", m_current_element, ralveto.Utils.ShortNum((long)m_elements_count));
				info += sb.ToString();

				// Element 3 of 12 reports 0.25. With no total, the message goes out without a
				// counter and progress stays 0.
				return Step((float)m_current_element / m_elements_count, info);
			}
			return Step(0, info);
		}
	}
}
