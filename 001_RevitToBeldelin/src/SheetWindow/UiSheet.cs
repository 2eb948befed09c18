/*
 * View-model row that wraps a Revit sheet for a WPF list. It exposes the sheet's name and document
 * name, plus a selection flag that raises PropertyChanged only when its value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RevitToBeldelin.SheetWindow
{
	internal class UiSheet : INotifyPropertyChanged
	{
		private bool _isSelected;
		public ViewSheet Sheet { get; set; }
		/// <summary>
		/// Name and DocName read from Sheet on every access, so Sheet must be set before either is
		/// bound.
		/// </summary>
		public string Name => Sheet.UIName();

		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsSelected
		{
			get => _isSelected;
			set
			{
				if (_isSelected == value)
				{
					return;
				}
				else
				{
					_isSelected = value;
					NotifyPropertyChanged(nameof(IsSelected));
				}
			}
		}

		public string DocName => CommonUtils.GetDocName(Sheet.Document);

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
