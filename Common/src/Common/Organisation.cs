/*
 * A settable record of an organisation's identifiers, postal address parts and contact details,
 * with one helper for the street field.
 */
namespace Common
{
    public class Organisation : IOrganisation
    {
        public string NationalCode { get; set; }
        public string Identifier { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string HouseNameOrFlat { get; set; }
        public string Street { get; set; }
        public string Locality { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string PostCode { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }

        /// <summary>
        /// Number and street are joined with a space and trimmed, so ("", "High St") gives "High
        /// St".
        /// </summary>
        public void SetHouseNumberAndSteet(string number, string street)
        {
            Street = string.Format("{0} {1}", number, street).Trim();
        }
    }
}
