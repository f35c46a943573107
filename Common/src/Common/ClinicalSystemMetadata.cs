/*
 * Holds the clinical system's name and version, reporting an empty string rather than null for any
 * value never set or set to null.
 */
namespace Common
{
    public class ClinicalSystemMetadata : IClinicalSystemMetadata
    {
        private string _clinicalSystemName = null;
        private string _clinicalSystemVersion = null;

        public string ClinicalSystemName
        {
            get { return _clinicalSystemName ?? string.Empty; }
            set { _clinicalSystemName = value; }
        }

        public string ClinicalSystemVersion
        {
            get { return _clinicalSystemVersion ?? string.Empty; }
            set { _clinicalSystemVersion = value; }
        }
    }

}
