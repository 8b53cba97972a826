/*
 * Enumerations for button styles and for handling file name conflicts.
 */
namespace LanTransfer
{
    public enum BtnKind { Secondary, Primary, Danger, Ghost }

    public enum ConflictAction { Overwrite, Skip, Rename }
}
