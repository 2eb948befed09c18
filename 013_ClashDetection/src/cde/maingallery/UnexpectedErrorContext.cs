/*
 * Error context that shows the info string it was given as the error text and supplies no action
 * button text.
 */
using amazon.lib;

namespace cde.maingallery
{
   public class UnexpectedErrorContext : BaseErrorContext
   {
      private string info;

      public UnexpectedErrorContext(TableHeaderPresenter headerPresenter, string info, PathSource pathSource = null) :
         base(headerPresenter, pathSource)
      {
         this.info = info;
      }

      protected override string GetActionBtnMessage()
      {
         return null;
      }

      protected override string GetErrorMessage()
      {
         return this.info;
      }
   }
}
