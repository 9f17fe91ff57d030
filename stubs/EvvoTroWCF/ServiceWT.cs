// Stand-in for the maker's web service proxy (version, notification and licence checks); see
// README.md. It holds no licences: CheckUserLicence always refuses, and there is never a newer
// version or a notification.
namespace OBRETIX.Core.EvvoTroWCF
{
    public class ServiceWT
    {
        /// <summary>
        /// No newer version: null.
        /// </summary>
        public VersionResult CheckVersionWhiteLabel()
        {
            return null;
        }

        /// <summary>
        /// No notification: null.
        /// </summary>
        public NotificationResult CheckNotification()
        {
            return null;
        }

        /// <summary>
        /// Always refuses: no profile id and no renewal date.
        /// </summary>
        public LicenceResult CheckUserLicence(string vendorClientId)
        {
            return new LicenceResult();
        }
    }
}
