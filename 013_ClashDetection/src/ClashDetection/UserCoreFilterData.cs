/*
 * Plain data for a user filter entry; the two constants are reserved id values.
 */
using input2;

namespace ClashDetection
{
	public class UserCoreFilterData
	{
		public const string currentUserId = "_Current_User_Key_";
		public const string notSetUserId = "_NotSet_User_Key_";

		public string id;
		public string order;
		public string caption;
		public bool localizable;
	}
}
