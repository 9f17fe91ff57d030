/*
 * Holds one version record as a plain property bag: a number string, feature text in three fields,
 * a download URL string and a creation date.
 */
using System;

namespace OBRETIX.Core.TO {
    public class Version {
        #region Private Datamembers

        private string number;
        private string features;
        private string downloadUrl;
        /// <summary>
        /// Left unset, CreationDate reads as DateTime.MinValue, since DateTime is a value type and
        /// cannot be null.
        /// </summary>
        private DateTime creationDate;
        private string featuresPT;
        private string featuresES;

        #endregion

        #region Properties

        /// <summary>
        /// The empty constructor leaves every string null; callers fill the fields through the
        /// setters, which store values unchecked.
        /// </summary>
        public Version() {
        }

        public string Number {
            get {
                return number;
            }
            set {
                number = value;
            }
        }

        public string Features {
            get {
                return features;
            }
            set {
                features = value;
            }
        }

        public string DownloadUrl {
            get {
                return downloadUrl;
            }
            set {
                downloadUrl = value;
            }
        }

        public DateTime CreationDate {
            get {
                return creationDate;
            }
            set {
                creationDate = value;
            }
        }

        /// <summary>
        /// FeaturesPT and FeaturesES are separate text fields kept beside Features, and nothing
        /// here keeps the three in step.
        /// </summary>
        public string FeaturesPT {
            get {
                return featuresPT;
            }
            set {
                featuresPT = value;
            }
        }

        public string FeaturesES {
            get {
                return featuresES;
            }
            set {
                featuresES = value;
            }
        }
        #endregion

    }
}
