/*
 * Internal toolbar mode whose visibility is set through SetIsVisible.
 */
namespace Measurements2D
{
	internal interface IToolbarMode
	{
		void				SetIsVisible			( bool value );
	}
}
