// Stand-in for the plug-in host's contracts (com.mireto.pyrusium.contracts): the host program that loads
// ClinicalSystem can't be had here, so this holds only the members the back end and its host example use.
using System.Collections.Specialized;

namespace com.mireto.pyrusium.contracts
{
    public interface IPlugin
    {
        IPluginInvoker Invoker { set; }

        string Name { get; }

        string Version { get; }

        string Get(string relativeUri, NameValueCollection headers);

        string Post(string relativeUri, string data, NameValueCollection headers);

        void Put(string relativeUri, string data, NameValueCollection headers);

        void Delete(string relativeUrl, NameValueCollection headers);
    }

    public interface IPluginInvoker
    {
        LoginCredentials RequestLoginDetails(string message, string additionalInfoLabel, string[] infoItems);
    }

    public class LoginCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string AdditionalInfo { get; set; }
    }
}
