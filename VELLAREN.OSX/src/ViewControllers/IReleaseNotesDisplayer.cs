/*
 * Declares a callback that shows release note text to the user.
 */
using VELLAREN.Core.DataModels;

namespace VELLAREN.OSX.ViewControllers
{
    public interface IReleaseNotesDisplayer
    {
        void ShowReleaseNotes(string notes);
    }
}
