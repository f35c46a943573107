/*
 * The signature of every registered command; the returned string is the response body.
 */
namespace ClinicalSystemWrapper
{
	public delegate string AdapterRequestHandler(AdapterRequest request);
}
