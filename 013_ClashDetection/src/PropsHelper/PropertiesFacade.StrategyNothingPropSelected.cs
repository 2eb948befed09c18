/*
 * Boolean evented property that stays true while either the normal flag or the forced flag is set.
 */
namespace PropsHelper
{
	class NothigSelectedState : EventedProperty<bool>
	{
		private bool isOn = false;
		private bool forceEnabled = false;

		public void SetState(bool value)
		{
			isOn = value;
			Refresh();
		}

		public void SetForcedState(bool value)
		{
			forceEnabled = value;
			Refresh();
		}

		private void Refresh()
		{
			Value = isOn || forceEnabled;
		}
	}
}
