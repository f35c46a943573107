/*
 * Reads the gateway's connection settings by key from the supplied connection string and passes
 * SystemType.Vision to the base settings class. ServiceName and Address are required; the other
 * values may come back empty.
 */
using System;
using System.Data.Common;
using Common;

namespace TaldaLix
{
    public class GatewayConnectionStringBuilder : ConnectionSettings
    {
        private const SystemType InpsType = SystemType.Vision;

        public GatewayConnectionStringBuilder(DbConnectionStringBuilder connectionStringBuilder, Action onChangeHandler, Action onFhirChangeHandler)
            : base(connectionStringBuilder, onChangeHandler, onFhirChangeHandler, InpsType)
        {
        }


        public string ServiceName =>
                GetMandatoryStringValue("Name");

        public string Address =>
            GetMandatoryStringValue("Address");


        public int MaxReceivedMessageSize =>
                GetIntegerItem("MaxReceivedMessageSize");


        public string User =>
                    GetItem("User");

        public string Password =>
                    GetItem("Password");

        public string ServiceContextId =>
                    GetItem("ServiceContextId");


        public string Fhir =>
            GetItem("fhir");


        /// <summary>
        /// Throws ArgumentException naming the key when the value is null or empty. An incomplete
        /// connection string therefore fails when ServiceName or Address is read, not when the
        /// builder is constructed.
        /// </summary>
        private string GetMandatoryStringValue(string key)
        {
            var value = GetItem(key);
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(KeyError(key));
            }
            return value;
        }

        private static string KeyError(string key) =>
            $"Connection string must contain a value for '{key}'";
    }
}
