/*
 * Holds an organisation location's contact and address fields. AddressToString joins the address
 * lines with ", ", then joins that result with town, county and postcode using the same separator.
 * When Lines is null, null is passed in its place.
 */
namespace Common
{
    public class OrgLocation : IOrgLocation
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string[] Lines { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }

        public string AddressToString()
        {
            var address = Lines == null ? null : Utils.SeparatedStrings(", ", Lines);
            return Utils.SeparatedStrings(", ", address, Town, County, Postcode);
        }
    }
}
