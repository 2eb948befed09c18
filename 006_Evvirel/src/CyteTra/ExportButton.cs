/*
 * A ribbon button whose click asks the service client's master app, viewed as an
 * AppCadMasterClient, to run its export command with a null argument.
 */
using System.Drawing;
using System;
using Inventor;
using DorviLin;

namespace CyteTra
{
    class ExportButton : Button
    {

        public ExportButton(string displayName, string internalName, CommandTypesEnum commandType,
                               string clientId, string description, string tooltip,
                                    Image standardIcon, Image largeIcon, ButtonDisplayEnum buttonDisplayType)
            : base(displayName, internalName, commandType, clientId, description, tooltip, standardIcon,
                      largeIcon, buttonDisplayType)
        {
        }

        /// <summary>
        /// If appMaster is not an AppCadMasterClient, the as cast yields null and the call throws.
        /// That exception, like any other from CmdExport, is caught and written to the log instead
        /// of reaching Inventor.
        /// </summary>
        protected override void ButtonDefinition_OnExecute(NameValueMap context)
        {
            try
            {
                ((ServiceClient.Singleton.appMaster) as AppCadMasterClient).CmdExport(null);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured during ExportButton creation: ", ex.ToString());
            }
        }
    }
}
