/*
 * Turns a Result code into the text shown to the user, through an extension method on Result. Most
 * codes map to a fixed string passed through UserText.GetLocalizedString. A few put the caller's
 * paramerters into a localized template with string.Format, and ErrorWrongLocation also depends on
 * the running platform. Codes not listed fall back to a generic error line when negative and to an
 * empty string otherwise.
 */
using UnityEngine;
using amazon.lib;


namespace aux
{
    public static class NetworkHelper
    {
        /// <summary>
        /// paramerters are read only by ErrorWrongLocation, InternalError_WithErrorText and
        /// InternalError_With500; every other listed code ignores them.
        /// </summary>
        public static string ToMessage(this Result code, params object[] paramerters)
        {
            switch (code)
            {
                // The six license cases share the upload-failure prefix and differ only in the
                // stated reason.
                case Result.FailedLicenseSuspended :
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended.");

                case Result.FailedLicenseSuspendedExceedProjectLimit:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended because the limit of projects is exceeded.");
                case Result.FailedLicenseSuspendedExceedUsersLimit:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended because the limit of users is exceeded.");
                case Result.FailedLicenseNotAvailable:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is not available.");
                case Result.FailedLicenseExpired:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is expired.");
                case Result.FailedLicenseSuspendedExceedUsersAndProjectLimit:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. The license is suspended because the limit of users or projects is exceeded.");
                
                case Result.ErrorNotConfirmedRegistration :
                    return UserText.GetLocalizedString("Error: You have not confirmed your registration!\nPlease check your mailbox for the activation letter.");
                
                case Result.ErrorDocumentTooOld :
                    return UserText.GetLocalizedString("Warning: The project was created in a newer version of Evvirel and can't be opened here.\nPlease update to the latest version in order to open it");
                
                   case Result.ErrorWrongLocation :
                       // On Android and macOS players the message is a fixed notice and
                       // paramerters are not used.
                       if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.OSXPlayer)
                       {
                           return UserText.GetLocalizedString("Shared location projects currently can be opened only on Evvirel Viewer for Windows");
                       }
                       if (Application.platform == RuntimePlatform.IPhonePlayer)
                       {
                           // On iOS without the link connected, the user is told to connect to a
                           // PC instead of seeing the location details.
                           if (!Ipad2WindowsLink.IsConnected)
                           {
                               return UserText.GetLocalizedString("To open shared location project on the iPad, you should connect it with a cable to a PC and launch \"Evvirel Shared Location iPad connector\" app on that PC.");
                           }
                           // Once connected, iOS gets the same unreachable-location text as other
                           // platforms; paramerters must supply at least three values for {0}, {1}
                           // and {2}, or string.Format throws FormatException.
                           return string.Format(UserText.GetLocalizedString("The project '{0} cannot be opened because its location is unreachable at the moment: '{1}'\n{2}"), paramerters);
                       }
                       // Windows and every other platform reach this line, where a project name, a
                       // location and a detail line fill the three slots of the template.
                       return string.Format(UserText.GetLocalizedString("The project '{0} cannot be opened because its location is unreachable at the moment: '{1}'\n{2}"), paramerters);
                       
                   case Result.ErrorWrongCloud :
                       return UserText.GetLocalizedString("Warning: The project you are trying to open is located on another cloud storage!");
                       
                   case Result.ErrorBadRequest :
                       // This text and the marker-not-found text below are built with
                       // string.Concat and never go through localization, so they read the same in
                       // every language.
                       return string.Concat("Error: ", "<Request Entity Too Large>");

                   case Result.ErrorMobileNotCorrectDocVariant :
                       return UserText.GetLocalizedString("Warning: The project that you are trying to open doesn't allow opening in Editor.\nYou can open it only in Evvirel Viewer.\n\nIf you need to open the model in the Editor, you should ask its owner to go to \"Optimizations\", uncheck the option \"Upload scene only for the Viewer\" and sync the project.");
                
                case Result.ErrorNoInternetConnection :
                    return UserText.GetLocalizedString("Warning: Unable to connect to the Internet.\nCheck the network connection and try again.");
                
                case Result.ErrorOutOfMemory :
                    return UserText.GetLocalizedString("Error: Out of memory. The project is too big.");
                
                case Result.ErrorHashMismatch :
                    return UserText.GetLocalizedString("Warning: Your have changed project in Evvirel Editor. Synchronize it in Editor before open in Evvirel Viewer.");
                
                case Result.ErrorAnchorNotFound :
                    return string.Concat("Warning: ", "<Marker not found>");
                
                case Result.ErrorResNotFound :
                    return UserText.GetLocalizedString("Error: Required object not found on server");
                
                case Result.NotEnoughFreeSpace :
                    return UserText.GetLocalizedString("Error: There is not enough free space on your workspace!\nPlease delete some of your old projects from the cloud prior to uploading new ones.");
                
                case Result.ServerDown :
                    return UserText.GetLocalizedString("Server is down!");
                
                case Result.WrongVersion :
                    return UserText.GetLocalizedString("Warning: Wrong version. You must install the new version.");
                
                case Result.DbInternalError :
                    return UserText.GetLocalizedString("Error: Internal database error. Please try again later.");
                
                case Result.InvalidParams :
                    return UserText.GetLocalizedString("Error: Unexpected error. Wrong parameters.");
                
                case Result.ProjectLocked :
                    return UserText.GetLocalizedString("Error: Project locked. Try again later");
                
                case Result.IdentificationFailure :
                    return UserText.GetLocalizedString("Error: Identification Failure. Relogin needed.");
                
                case Result.AuthentificationFailure :
                    return UserText.GetLocalizedString("Error: Authentification Failure. Login or password incorrect");
                
                case Result.InternetConnectionFailure :
                    return UserText.GetLocalizedString("Error: Internet connection failure");
                
                case Result.No_Perm :
                    return UserText.GetLocalizedString("Warning: You have no permissions to access this project");
                
                case Result.InternalError :
                    return UserText.GetLocalizedString("Error: ServerError. Try again later.");
                
                case Result.InternalError_WithErrorText:
                    // The first parameter is placed into the localized template; extra ones are
                    // ignored and a missing one throws FormatException.
                    return string.Format(UserText.GetLocalizedString("Error: {0}\nPlease contact your system administrator."), paramerters);
                
                case Result.InternalError_With500:
                    // The format string is built at run time from UserText.Error, a space, the
                    // enum name InternalError_With500, a period and a newline, and then the first
                    // parameter replaces {0}. The enum name itself is not localized.
                    return string.Format(string.Concat(UserText.Error, " ", code, ".\n{0}"), paramerters);

                case Result.ProjectIsDeleted:
                    return UserText.GetLocalizedString("Warning: The project you are trying to open was deleted from the cloud!");                    
            }
            // Unlisted codes below zero are treated as errors and shown as UserText.Error followed
            // by the enum name, or by the number when the value has no name.
            if ((int)code < 0)
            {
                return string.Format("{0} {1}", UserText.Error, code);
            }
                
            // Unlisted codes of zero or above produce an empty string rather than null.
            return string.Empty;
        }
    }
}
