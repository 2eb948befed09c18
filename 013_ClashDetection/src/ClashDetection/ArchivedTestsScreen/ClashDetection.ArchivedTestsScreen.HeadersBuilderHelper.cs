/*
 * Supplies the default, minimum and maximum column widths for each archived-test header type. Name
 * starts at 200 within 100 to 400, and DeletedAt and CreatedAt start at 160. All other types start
 * at 100 with a minimum of 50. HeaderPresenter reads a maximum of 0 as no limit.
 */
using UnityEngine;

namespace ClashDetection.ArchivedTestsScreen
{
	public class HeadersBuilderHelper : MonoBehaviour
	{
		public static float GetWidth(HeaderPresenter.eHeaderType type)
		{
			switch (type)
			{
				case HeaderPresenter.eHeaderType.Name: return 200f;
				case HeaderPresenter.eHeaderType.DeletedAt:
				case HeaderPresenter.eHeaderType.CreatedAt:
					return 160f;
				default: return 100f;
			}
		}

		public static float GetMinWidth(HeaderPresenter.eHeaderType type)
		{
			switch (type)
			{
				default: return 50f;
				case HeaderPresenter.eHeaderType.Name: return 100f;
			}
		}

		public static float GetMaxWidth(HeaderPresenter.eHeaderType type)
		{
			switch (type)
			{
				default: return 0f;
				case HeaderPresenter.eHeaderType.Name: return 400f;
			}
		}
	}
}
