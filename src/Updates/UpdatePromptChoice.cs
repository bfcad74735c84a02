/*
 * Answers to an update prompt; Cancel is zero, so it is the default.
 */
namespace QuickPen.App.Updates;

public enum UpdatePromptChoice
{
    Cancel,
    Update,
    SeeChanges
}
