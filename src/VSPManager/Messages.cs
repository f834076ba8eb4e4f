/*
 * Static helpers: a modal warning or error box that reports whether OK was chosen, and two log
 * writers that each check a flag first. The user-log writer uses the public static fields here for
 * its on/off switch, folder and file base name.
 */
using System;
using KUtilities;
using System.Windows;

namespace VSPManager
{
    static class Messages
    {
        /// <summary>
        /// Read on each call to writeToUserLog, so changes take effect on the next message.
        /// </summary>
        public static Boolean writeUserLog = false;
        public static String userLogPath = "";
        public static String userLogBaseName = "my_log_";
        public static Boolean writeTelvilorLog = false;

        public static Boolean showMessageBox(Window dlgOwner, Boolean isError, String message)
        {
            return showMessageBox(dlgOwner, isError, message, false);
        }
        /// <summary>
        /// isError picks the title and icon, and cancelButton picks OK or OK_CANCEL, for four
        /// possible layouts. Only an OK result returns true; any other result gives false.
        /// </summary>
        public static Boolean showMessageBox(Window dlgOwner, Boolean isError, String message, Boolean cancelButton)
        {
            KMessageBox theDialog;
            if (isError)
                if (cancelButton)
                    theDialog = new KMessageBox(KMessageBox.DialogType.OK_CANCEL, "ERROR", message, KMessageBox.IconType.ERROR);
                else
                    theDialog = new KMessageBox(KMessageBox.DialogType.OK, "ERROR", message, KMessageBox.IconType.ERROR);
            else
                if (cancelButton)
                    theDialog = new KMessageBox(KMessageBox.DialogType.OK_CANCEL, "WARNING", message, KMessageBox.IconType.WARNING);
                else
                    theDialog = new KMessageBox(KMessageBox.DialogType.OK, "WARNING", message, KMessageBox.IconType.WARNING);

            // The owner window must be set before ShowDialog, which blocks until the box closes.
            theDialog.Owner = dlgOwner;
            theDialog.ShowDialog();
            return theDialog.DialogResult == KMessageBox.Result.OK;
        }
        public static void writeToUserLog(String message)
        {
            if (Messages.writeUserLog)
            {
                // LogByDate receives the folder and base name together with the message.
                Logger.LogByDate(userLogPath, userLogBaseName, message);
            }
        }
        /// <summary>
        /// Gated by a flag on Logger, not by the static fields of this class.
        /// </summary>
        public static void writeToTelvilorLog(String message)
        {
            if (Logger.EnableTelvilorLog)
            {
                Logger.Log(message);
            }
        }

    }
}
