/*
 * Tracks which profile fields of a network user have changed since the previous call and packs
 * only those into a JSON object. `update` compares each inherited `NetworkUser` property with a
 * cached copy in the matching underscore field. For every difference it refreshes the cache and
 * writes the new value under the matching key constant, so the next call reports only later
 * changes. Because the cache is overwritten on every call, each change is reported once.
 */
using amazon;
using amazon.lib.Notifier;
using LitJson;
using System.Linq;

namespace DorviLin
{
	/// <summary>
	/// Inharited from library class
	/// </summary>
	internal class NetworkUserExt : NetworkUser
	{
		/// <summary>
		/// JSON key names for the emitted change set; `userId` and `cameraShare_State` are public
		/// so code outside the class can read those entries.
		/// </summary>
		public const string userId = "userId";
		private const string isLocal = "isLocal";
		private const string firstName = "firstName";
		private const string lastName = "lastName";
		private const string cameraShare_StatePrev = "cameraShare_StatePrev";
		public const string cameraShare_State = "cameraShare_State";
		private const string cameraShare_Master = "cameraShare_Master";
		private const string cameraShare_JoinRequests = "cameraShare_JoinRequests";
		private const string cameraShare_Slaves = "cameraShare_Slaves";
		private const string cameraShare_SwapRequest = "cameraShare_SwapRequest";

		/// <summary>
		/// Last values already reported by `update`. They start at null, false, Off or 0, so the
		/// first call reports every property that differs from these starting values.
		/// </summary>
		public string _UserId = null;
		public bool _IsLocal = false;
		public string _FirstName = null;
		public string _LastName = null;
		public NetworkUser.CameraShareState _CameraShare_StatePrev = NetworkUser.CameraShareState.Off;
		public NetworkUser.CameraShareState _CameraShare_State = NetworkUser.CameraShareState.Off;
		public NetworkUser _CameraShare_Master = null;
		public int _CameraShare_JoinRequests = 0;
		public int _CameraShare_Slaves = 0;
		public bool _CameraShare_SwapRequest = false;

		/// <summary>
		/// Calculate changes ot user's profile and fill json node with them.
		/// Returns true if there is any changes
		/// </summary>
		public bool update(out JsonData data)
		{
			bool isAnyChange = false;

			data = new JsonData();

			// Without a user id nothing is compared or cached; the caller gets an empty `data` and
			// false, and every change is still pending for a later call.
			if (string.IsNullOrEmpty(UserId))
				return false;

			// Each line follows the same pattern: refresh the cache, write the value under its
			// key, and flag a change. For example, if only `LastName` changed, `data` holds just
			// the `lastName` key and the method returns true.
			if (this._UserId != UserId) { _UserId = UserId; data[userId] = UserId; isAnyChange = true; }
			if (this._IsLocal != IsLocal) { _IsLocal = IsLocal; data[isLocal] = IsLocal; isAnyChange = true; }
			if (this._FirstName != FirstName) { _FirstName = FirstName; data[firstName] = FirstName; isAnyChange = true; }
			if (this._LastName != LastName) { _LastName = LastName; data[lastName] = LastName; isAnyChange = true; }
			// Enum states are written as their integer values rather than names.
			if (this._CameraShare_StatePrev != CameraShare_StatePrev) { _CameraShare_StatePrev = CameraShare_StatePrev; data[cameraShare_StatePrev] = (int)CameraShare_StatePrev; isAnyChange = true; }
			if (this._CameraShare_State != CameraShare_State) { _CameraShare_State = CameraShare_State; data[cameraShare_State] = (int)CameraShare_State; isAnyChange = true; }
			// The master user is sent as its `UserId`, or as an empty string when there is no
			// master.
			if (this._CameraShare_Master != CameraShare_Master) { _CameraShare_Master = CameraShare_Master; data[cameraShare_Master] = CameraShare_Master == null ? "" : CameraShare_Master.UserId; isAnyChange = true; }
			if (this._CameraShare_JoinRequests != CameraShare_JoinRequests) { _CameraShare_JoinRequests = CameraShare_JoinRequests; data[cameraShare_JoinRequests] = CameraShare_JoinRequests; isAnyChange = true; }
			if (this._CameraShare_Slaves != CameraShare_Slaves) { _CameraShare_Slaves = CameraShare_Slaves; data[cameraShare_Slaves] = CameraShare_Slaves; isAnyChange = true; }
			if (this._CameraShare_SwapRequest != CameraShare_SwapRequest) { _CameraShare_SwapRequest = CameraShare_SwapRequest; data[cameraShare_SwapRequest] = CameraShare_SwapRequest; isAnyChange = true; }

			return isAnyChange;
		}
		/// <summary>
		/// Passes every argument straight to the base `NetworkUser` constructor. The cache fields
		/// keep their starting values until the first `update`.
		/// </summary>
		public NetworkUserExt(
			string userId,
			string firstName,
			string lastName,
			string avatarUrl,
			string eMail
			) : base(userId,
			firstName,
			lastName,
			avatarUrl,
			eMail
			)
		{
		}
	}
}
