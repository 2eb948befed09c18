/*
 * Represents a user as a full name and an email for selection lists. Lists are built from the
 * account service's users. An email not found there becomes an entry whose name comes from the
 * account service's lookup for unknown users. The collection helpers append such entries to the
 * caller's collection, so later lookups find and reuse them. Compare orders users by full name.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project;
using aux;
using services;

namespace info
{	
	public class UserSelectableData
	{
		public string FullName { get; private set; }
		public string Email { get; private set; }

		private UserSelectableData(string email)
		{
			AccountController accountService = Singleton<AccountController>.Instance;
			// Used for emails that have no matching team user; the name comes from the account
			// service's unknown-user lookup.
			FullName = accountService.TryResolveNotFoundUserName(email);
			Email = email;
		}

		private UserSelectableData(TeamUser sourceUser)
		{
			FullName = sourceUser.FullName;
			Email = sourceUser.EMail;
		}

		/// <summary>
		/// If email is not a member, create fake data from email 
		/// </summary>
		public static UserSelectableData GetByEmail(string email)
		{
			if(string.IsNullOrEmpty(email))
			{
				return null;
			}

			// if not found - it's ok, because email may be unknown
			TeamUser member = Singleton<AccountController>.Instance.FindUser(email);
			// A null or empty email returns null. Any other email returns an entry even when no
			// member matches.
			return (member != null) ? new UserSelectableData(member) : new UserSelectableData(email);
			
		}

		public static List<UserSelectableData> TryFindOrAddInCollection(IEnumerable<string> emails, ICollection<UserSelectableData> userDatas)
		{
			List<UserSelectableData> res = new List<UserSelectableData>();
			if(emails != null)
			{
				// The order of emails is kept and null or empty ones are skipped. A repeated email
				// adds the same instance to res twice.
				foreach(string member in emails)
				{
					UserSelectableData resolved = TryFindOrAddInCollection(member, userDatas);
					if(resolved != null)
					{
						res.Add(resolved);
					}
				}
			}
			return res;
		}

		public static UserSelectableData TryFindOrAddInCollection(string email, ICollection<UserSelectableData> userDatas)
		{
			if(string.IsNullOrEmpty(email))
			{
				return null;
			}

			// Emails are compared exactly and case-sensitively, so "Ann" and "ann" would give two
			// separate entries.
			foreach (var item in userDatas)
			{
				if (item.Email == email)
				{
					return item;
				}
			}

			// if not found - it's ok, because email may be unknown
			UserSelectableData res = new UserSelectableData(email);
			// The new entry is appended to the caller's collection, so later calls with the same
			// email return this instance.
			userDatas.Add(res);
			return res;
		}

		public static List<UserSelectableData> GetListFromAccountService()
		{
			return Singleton<AccountController>.Instance.Users.ConvertAll((x) => new UserSelectableData(x)); 
		}

		public static int Compare(UserSelectableData left, UserSelectableData right)
		{
			bool leftIsNotEmpty = left != null && !string.IsNullOrEmpty(left.FullName);
			bool rightIsNotEmpty = right != null && !string.IsNullOrEmpty(right.FullName);
			if(leftIsNotEmpty && rightIsNotEmpty)
			{
				// When both users have names, the result is the ordinary string order of FullName.
				return left.FullName.CompareTo(right.FullName);
			}

			// Named users sort after users with no name or null, so (named, null) gives 1 and
			// (null, named) gives -1.
			if(leftIsNotEmpty)
			{
				return 1;
			}

			if(rightIsNotEmpty)
			{
				return -1;
			}

			// Both empty - no need to compare
			return 0;
		}
	}
}
