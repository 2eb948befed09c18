/*
 * Wraps an access role header (ed) with an editable name. Id, Name and IsAssignable come from ed,
 * or 0, empty and false when there is none. IsChanged compares the edited name with ed.Name, so it
 * is false without ed. ApplyChanges returns an already-finished Ok process without writing
 * anything, and Revert restores ed's name.
 */
using amazon.lib;
using System;

namespace project.settings
{
	public class RightLevelDescriptor : IRightLevelDescriptor
	{
		private string name;

		public amazon.lib.RevisionControl.EdAccessRoleHeader ed
		{
			get; private set;
		}

		public int Id {
			get
			{
				if (ed != null)
					return ed.Id;

				return 0;
			}
		}

		public string Name {
			get
			{
				if (ed != null)
					return ed.Name;

				return string.Empty;
			}
		}

		public bool IsAssignable {
			get 
			{
				if (ed != null)
					return ed.IsAssignable();

				return false;
			}
		}

		public string ModifieredName
		{
			get
			{
				return name;
			}
			// Raises OnWasChanged on every assignment, even when the value is the same.
			set
			{
				this.name = value;
				checkChanged();
			}
		}

		#region IChangeable

		public bool IsChanged
		{
			get
			{
				if (ed == null)
					return false;

				// Case-sensitive comparison; a null edited name differs from a non-null role name.
				bool changed = (string.Compare(name, ed.Name) != 0);
				return changed;
			}
		}

		public void set(amazon.lib.RevisionControl.EdAccessRoleHeader ed)
		{
			// Replaces the role but keeps the edited name, so IsChanged can turn true afterwards.
			this.ed = ed;
		}

		public event Action OnWasChanged;

		private void onWasChanged()
		{
			if (OnWasChanged != null)
				OnWasChanged();
		}

		private void checkChanged()
		{
			onWasChanged();
		}

		public async.IAsyncProcess ApplyChanges()
		{
			var proc = new AsyncProcessRight();
			proc.setResult(ResultInfo.Ok);
			return proc;
		}

		public void Revert()
		{
			if (!IsChanged) return;

			name = ed.Name;
			onWasChanged();
		}

		#endregion IChangeable

		public RightLevelDescriptor(string Name)
		{
			this.name = Name;
		}

		public RightLevelDescriptor(amazon.lib.RevisionControl.EdAccessRoleHeader ed)
		{
			this.ed = ed;
			this.name = ed.Name;
		}

		/// <summary>
		/// Checks reference, then type, then Id, Name and ModifieredName. Two descriptors built
		/// from names alone (Id 0, empty Name) are equal exactly when their edited names match.
		/// </summary>
		public bool Equals(IRightLevelDescriptor other)
		{
			if (this == other)
			{
				return true;
			}

			if (!(other is RightLevelDescriptor))
				return false;

			if (Id != other.Id)
				return false;

			if (Name != other.Name)
				return false;

			if (ModifieredName != other.ModifieredName)
				return false;

			return true;
		}
	}
}
