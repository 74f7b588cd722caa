/*
 * Declares a callback that receives the user's answer to an update check.
 */
using NetSparkleUpdater.Enums;

namespace VELLAREN.OSX.ViewControllers
{
    public interface IUserRespondedToUpdateCheck
    {
        void UserRespondedToUpdateCheck(UpdateAvailableResult response);
    }
}
