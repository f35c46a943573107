/*
 * Chooses the converter for a connection. As a side effect it sets public static coding values
 * shared across the process: the preferred and alternate scheme, the comment note codes and the
 * blood pressure coding.
 */
namespace VisionRestApiAdapter
{
    using Common;
    using Fhir1;
    using Fhir3;

    public class VisionConverter
    {
        public const string ProfileName = "Vision";
        public const string EpisodicityExtension = "http://extensions.example/vision#episodicity";
        public static string PreferredCoding = "SNOMED";
        public static string AlternateCoding = "READ2";
        public static string CommentNoteCode;
        public static string CommentNoteDescId;
        public static VisionCoding BpCoding;

        private const string BpText = "O/E - blood pressure reading";
        private static readonly VisionCoding BpSnomed = VisionCoding.Create(VisionCode.SnomedScheme, "163020007", BpText, "254063019");
        private static readonly VisionCoding BpRead2 = VisionCoding.Create(VisionCode.Read2Scheme, "246..00", BpText, null);

        public static IVisionConverter Create(ConnectionSettings connectionSettings)
        {
            PreferredCoding = connectionSettings.PreferredCoding;
            // Only the exact value "SNOMED" selects this branch. Any other value, including null,
            // makes READ2 preferred and SNOMED alternate, with no comment description id.
            if (PreferredCoding == "SNOMED")
            {
                AlternateCoding = "READ2";
                CommentNoteCode = "37331000000100";
                CommentNoteDescId = "87901000000115";
                BpCoding = BpSnomed;
            }
            else
            {
                AlternateCoding = "SNOMED";
                CommentNoteCode = "9b04.00";
                CommentNoteDescId = null;
                BpCoding = BpRead2;
            }
            // Stu3 settings get VisionConverter3; all others get VisionConverter1.
            if (!connectionSettings.IsStu3)
            {
                return VisionConverter1.Create();
            }
            return VisionConverter3.Create();
        }
    }
}
