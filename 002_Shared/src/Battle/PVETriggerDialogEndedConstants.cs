/*
 * Key for the dialog id that a dialog-ended trigger watches.
 */
namespace Shared.Battle
{
    public static class PVETriggerDialogEndedConstants
    {
        public const string DIALOG_ID = "DialogID";
    }
}
