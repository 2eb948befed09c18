/*
 * Answers rights and lock questions about clash tests so the UI can decide what to allow. The
 * single-test checks combine three sources: the test's own local and lock flags, the per-test
 * rights from ClashesAPI.Instance, and project-level settings from LoadedProject.
 * HowManyClashTestsMatchTheCondition folds any of those checks over a selection into None, Any or
 * All. Local tests skip the lock and per-test rights checks and fall back to the create-test
 * permission.
 */
using System;
using System.Collections.Generic;
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using UnityEngine;

namespace ClashDetection
{
	public static class ClashTestsRightsHelper
	{
		public enum eAmount
		{
			None,  // false
			Any,  // mixed
			All,   // true
			
		}
		
		/// <summary>
		/// Evaluates the checker on the first test as a baseline and returns Any at the first
		/// disagreement. For example, [true,true] gives All, [false,false] gives None and
		/// [true,false] gives Any. Null or empty lists give None. Index 0 is evaluated twice, once
		/// for the baseline and once in the loop.
		/// </summary>
		public static eAmount HowManyClashTestsMatchTheCondition(List<ClashTestDataWrapper> clashTests, Func<ClashTestDataWrapper, bool> rightsChecker)
		{
			if (clashTests == null || clashTests.Count == 0)
				return eAmount.None;
			var condition = rightsChecker(clashTests[0]);
			for (int i = 0; i < clashTests.Count; i++)
			{
				if (rightsChecker(clashTests[i]) != condition)
				{
					return eAmount.Any;
				}
			}
			
			return condition ? eAmount.All : eAmount.None;
		}
		
		public static bool IsClashTestLocalOrLockedByCurrentUserFromThisDevice(ClashTestDataWrapper clashTest)
		{
			return clashTest.Data.IsLocal || IsClashTestsLockedByCurrentUser(clashTest, eLockType.LockedByMeOnThisDevice);
		}

		/// <summary>
		/// Local or unlocked tests never count as locked by the current user. LockedByMe compares
		/// the current user's email case-insensitively with the lock author, so a lock taken on
		/// another device still matches. LockedByMeOnThisDevice relies only on the test's own
		/// IsLockedByMe flag.
		/// </summary>
		public static bool IsClashTestsLockedByCurrentUser(ClashTestDataWrapper clashTest, eLockType lockType)
		{
			if (clashTest.Data.IsLocal || !clashTest.Data.IsLocked) return false;
			switch (lockType)
			{
				case eLockType.LockedByMe:
					return vim.UserInfo.CurrentUserEMail.Equals(clashTest.Data.LockAuthor, StringComparison.OrdinalIgnoreCase);
				case eLockType.LockedByMeOnThisDevice:
					return clashTest.Data.IsLockedByMe;
			}
			Debug.LogError("Unhandled lock type "+lockType);
			return false;
		}

		public static bool HasAdminRightsForTest(ClashTestDataWrapper clashTest)
		{
			return ClashesAPI.Instance?.GetRights(clashTest.GUID) == ClashesAPI.RightsEnum.Admin;
		}

		/// <summary>
		/// With no ClashesAPI instance, editing is allowed. Otherwise any rights level other than
		/// None permits it.
		/// </summary>
		public static bool HasRightsToEditClashTest(ClashTestDataWrapper clashTest)
		{
			var api = ClashesAPI.Instance;
			if (api == null) return true;
			return api.GetRights(clashTest.GUID) != ClashesAPI.RightsEnum.None;
		}
		
		public static bool HasRightsToSyncWithITForClashTest(ClashTestDataWrapper clashTest)
		{
			return HasClashAdminRights();
		}
		

		/// <summary>
		/// A remote test runs only when the user may edit it and it is either unlocked or locked by
		/// this user on this device. A lock held elsewhere blocks it, even when the same user holds
		/// it.
		/// </summary>
		public static bool CanRunClashTest(ClashTestDataWrapper clashTest)
		{
			if (clashTest.Data.IsLocal)
			{
				return HasRightsToCreateClashTest();
			}
			var hasRightsToEdit = HasRightsToEditClashTest(clashTest);
			var locked = !clashTest.Data.IsLocked || IsClashTestsLockedByCurrentUser(clashTest, eLockType.LockedByMeOnThisDevice);
			return hasRightsToEdit & locked;
		}
		
		public static bool CanSyncClashTestWithIT(ClashTestDataWrapper clashTest)
		{
			if (clashTest.Data.IsLocal)
			{
				return HasRightsToCreateClashTest();
			}
			var hasRightsToEdit = HasAdminRightsForTest(clashTest);
			var locked = !clashTest.Data.IsLocked || IsClashTestsLockedByCurrentUser(clashTest, eLockType.LockedByMeOnThisDevice);
			return hasRightsToEdit & locked;
		}
		
		public static bool CanRunAndSyncWithITTest(ClashTestDataWrapper clashTest)
		{
			if (clashTest.Data.IsLocal)
			{
				return HasRightsToCreateClashTest();
			}
			var hasRightsToEdit = HasAdminRightsForTest(clashTest);
			var locked = !clashTest.Data.IsLocked || IsClashTestsLockedByCurrentUser(clashTest, eLockType.LockedByMeOnThisDevice);
			return hasRightsToEdit & locked;
		}

		public static bool CanCurrentUserLockTest(ClashTestDataWrapper clashTest)
		{
			if (!HasRightsToEditClashTest(clashTest))
				return false;
			return !clashTest.Data.IsLocal && !clashTest.Data.IsLocked;
		}
		
		public static bool HasRightsToCreateClashTest()
		{
			return ClashesAPI.Instance?.IsEnableCreateTest() ?? false;
		}

		public static bool HasClashAdminRights()
		{
			return LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.CLASH_ADMIN_RIGHTS);
		}

		/// <summary>
		/// Requires a loaded project that is not local. A missing instance or a local project both
		/// give false.
		/// </summary>
		public static bool IsEvvirelPlusEnabled()
		{
			if (LoadedProject.Instance?.IsLocal == false)
			{
				return LoadedProject.Instance?.Params.clashAutomation ?? false;
			}
			return false;
		}

		public static bool IsEvvirelPlusEnabledOrLocalProject()
		{
			ralveto.Project project = LoadedProject.Instance;
			if (project == null) return false;
			// Unlike IsEvvirelPlusEnabled, a local project counts as enabled here.
			return project.IsLocal || project.Params.clashAutomation;
		}

		public static string NormeraPlusRed = "<color=#ED1C24>Evvirel+</color>";
		
		public enum eLockType
		{
			LockedByMe,
			LockedByMeOnThisDevice
		}
	}
}
