/*
 * Session for one Vision organisation that turns staff directory entries into users.
 */
namespace VisionRestApiAdapter
{
    using Common;

    public class VisionSession : ClinicalSystemSession
    {
        /// <summary>
        /// Only the organisation code is known here. It fills the identifier and national code,
        /// while the name and address use placeholder text; code "A1" gives "Organisation A1".
        /// </summary>
        public VisionSession(string odsCode)
        {
            ThisOrganisation.Identifier = odsCode;
            ThisOrganisation.NationalCode = odsCode;
            ThisOrganisation.Name = $"Organisation {odsCode}";
            ThisOrganisation.HouseNameOrFlat = "Unknown";
        }

        /// <summary>
        /// Returns null for null staff; the title takes the first display value when a title is
        /// present.
        /// </summary>
        public User ToUser(Staff staff)
        {
            if (staff == null) return null;
            var user = new User
            {
                Id = staff.id,
                Title = staff.title?.FirstDisplayValue,
                Forenames = staff.forename,
                Surname = staff.surname,
            };
            CopyIdentifiers(staff, user);
            SetRole(user, staff.role);
            return user;
        }

        private static void CopyIdentifiers(VisionBase staff, User user)
        {
            if (staff.identifiers.IsNullOrEmpty()) return;
            foreach (var identifier in staff.identifiers)
            {
                user.AddIdentifier(identifier.system, identifier.value);
            }
        }

        /// <summary>
        /// An empty role leaves the user's role unchanged. Otherwise the raw role and its Role
        /// picklist lookup are recorded, and the role maps to Doctor if it is a DoctorRole key,
        /// else Nurse if it is a NurseRole key, else None.
        /// </summary>
        private static void SetRole(User user, string role)
        {
            if (string.IsNullOrEmpty(role)) return;
            user.SetRole(role, Picklist.Get(Picklist.LookupType.Role, role));
            if (Picklist.KeyExists(Picklist.LookupType.DoctorRole, role)) user.Role = PractitionerRole.Doctor;
            else if (Picklist.KeyExists(Picklist.LookupType.NurseRole, role)) user.Role = PractitionerRole.Nurse;
            else user.Role = PractitionerRole.None;
        }
    }
}
