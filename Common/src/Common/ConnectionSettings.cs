/*
 * Lets per-request JSON in the ellera-override-settings HTTP header change selected
 * connection-string values, and reports which kind of change happened.
 * OverrideableConnectionSettings is the JSON shape and turns itself into key/value pairs, with the
 * set of keys depending on the system type. ConnectionSettings records the starting values of
 * those keys at construction. Whenever the header text differs from the last one seen,
 * CheckHeaders writes supplied values into the connection string, restores defaults for keys the
 * header omits, and calls either the change handler or the FHIR-version handler. The builder is
 * changed in place, so the caller that passed it in sees every update.
 */
using System;
using System.Collections.Specialized;
using System.Data.Common;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// Deserialized from the override header JSON; a property absent from the JSON leaves its field
    /// null.
    /// </summary>
    public class OverrideableConnectionSettings
    {
        public const string EmisWebHost = "emisWebHost";
        public const string EmisProductId = "productId";
        public const string ApiKey = "Key";
        public const string Nonce = "nonce";
        public const string FhirVersion = "fhir";
        public const string PreferredCoding = "useCodingScheme";

        public string emisWebHost;
        public string productId;
        public string key;
        public string nonce;
        public string fhir;
        public string useCodingScheme;

        /// <summary>
        /// With all false, null fields are skipped, so only settings the header actually supplied
        /// appear. With all true every applicable key appears, null or not, which is how the
        /// defaults snapshot is built. Example: for Emis the keys are emisWebHost, productId,
        /// nonce, fhir and useCodingScheme; for Tpp or VisionRestApi, Key replaces the two Emis
        /// keys.
        /// </summary>
        public NameValueCollection GetSettingsList(SystemType systemType, bool all = false)
        {
            var result = new NameValueCollection();
            if (systemType == SystemType.Emis)
            {
                AddToList(result, EmisWebHost, emisWebHost, all);
                AddToList(result, EmisProductId, productId, all);
            }
            // Only Tpp have been updated to support Null key when not using an end-point that needs this value
            if (systemType == SystemType.Tpp || systemType == SystemType.VisionRestApi)
            {
                AddToList(result, ApiKey, key, all);
            }
            AddToList(result, Nonce, nonce, all);
            AddToList(result, FhirVersion, fhir, all);
            AddToList(result, PreferredCoding, useCodingScheme, all);
            return result;
        }

        private static void AddToList(NameValueCollection list, string key, string value, bool allowNull)
        {
            if (null == value && !allowNull) return;
            list.Add(key, value);
        }
    }

    public class ConnectionSettings
    {
        private readonly DbConnectionStringBuilder _connectionStringBuilder;
        private string _lastHeader;
        private const string OverrideHeader = "ellera-override-settings";
        private event Action OnChangeHandler;
        private event Action OnFhirVersionChangeHandler;
        private NameValueCollection _defaultValues;
        private readonly SystemType _systemType;

        public ConnectionSettings(DbConnectionStringBuilder connectionStringBuilder, Action onChangeHandler, Action onFhirChangeHandler, SystemType systemType)
        {
            _systemType = systemType;
            _connectionStringBuilder = connectionStringBuilder ?? new DbConnectionStringBuilder();
            OnChangeHandler = onChangeHandler;
            OnFhirVersionChangeHandler = onFhirChangeHandler;
            // Must run after the builder is assigned, since defaults are read from it; they are
            // captured once and never refreshed.
            SetDefaultValues();
        }

        private void SetDefaultValues()
        {
            var values = new OverrideableConnectionSettings
            {
                fhir = GetItem(OverrideableConnectionSettings.FhirVersion),
                useCodingScheme = GetItem(OverrideableConnectionSettings.PreferredCoding),
                nonce = GetItem(OverrideableConnectionSettings.Nonce),
            };
            if (_systemType == SystemType.Emis)
            {
                values.emisWebHost = GetItem(OverrideableConnectionSettings.EmisWebHost);
                values.productId = GetItem(OverrideableConnectionSettings.EmisProductId);
            }
            // Only Tpp have been updated to support Null key when not using an end-point that needs this value
            if (_systemType == SystemType.Tpp || _systemType == SystemType.VisionRestApi)
            {
                values.key = GetItem(OverrideableConnectionSettings.ApiKey);
            }
            // GetItem returns empty for absent keys, so defaults hold empty strings rather than
            // nulls, and all keeps every applicable key.
            _defaultValues = values.GetSettingsList(_systemType, true);
        }
        
        public string GetItem(string name, string defaultValue = null)
        {
            // An absent key gives defaultValue, or empty when none is passed; a present key is
            // converted with ToString.
            return !_connectionStringBuilder.ContainsKey(name) ? (defaultValue ?? string.Empty) : _connectionStringBuilder[name].ToString();
        }

        public int GetIntegerItem(string name, int defaultValue = 0)
        {
            // Missing, empty or non-numeric values fall back to defaultValue.
            return int.TryParse(GetItem(name), out int result) ? result : defaultValue;
        }

        public override string ToString()
        {
            return _connectionStringBuilder.ToString();
        }

        public void CheckHeaders(NameValueCollection headers)
        {
            if (IsOverridden(headers, out var onlyFhirVersionChanged))
            {
                OnChangeHandler?.Invoke();
            }
            // IsOverridden sets this even when it returns false, so a header that changes only
            // fhir, possibly together with useCodingScheme, triggers just the FHIR handler.
            if (onlyFhirVersionChanged)
            {
                OnFhirVersionChangeHandler?.Invoke();
            }
        }
        
        /// <summary>
        /// SNOMED is used only when the key is absent; a present but empty value stays empty.
        /// </summary>
        public string PreferredCoding => GetItem(OverrideableConnectionSettings.PreferredCoding, CodeScheme.CodingSystemSnomed);

        /// <summary>
        /// The comparison ignores case, so Stu3 or STU3 also count.
        /// </summary>
        public bool IsStu3 => GetItem(OverrideableConnectionSettings.FhirVersion)?.ToLowerInvariant() == "stu3";

        private bool IsOverridden(NameValueCollection headers, out bool onlyFhirVersionChanged)
        {
            onlyFhirVersionChanged = false;
            bool connectionSettingsChanged = false;
            
            // Update the connection string for any settings supplied in the HTTP header
            if (!GetNewOverrideHeader(headers, out var settings)) return false;
            // Contains only the keys the header set to non-null values.
            var supplied = settings.GetSettingsList(_systemType);
            CheckSettings(supplied, ref onlyFhirVersionChanged, ref connectionSettingsChanged);

            // Keys the header omits revert to their construction-time values, so an override lasts
            // only while the header keeps sending it. Example: a previous header set nonce, and a
            // new header carries only fhir; nonce is restored to its default, and that counts as a
            // connection change if the values differ.
            var missingDefaults = MissingDefaults(supplied);
            CheckSettings(missingDefaults, ref onlyFhirVersionChanged, ref connectionSettingsChanged);
            // A connection change takes precedence, so the FHIR handler is not also called.
            if (connectionSettingsChanged) onlyFhirVersionChanged = false;
            return connectionSettingsChanged;
        }

        private void CheckSettings(NameValueCollection settings, ref bool fhirVersionChanged, ref bool connectionChanged)
        {
            foreach (var key in settings.AllKeys)
            {
                var newValue = CheckForEmpty(settings[key]);
                var oldValue = CheckForEmpty(GetItem(key));
                // Empty and null compare equal after CheckForEmpty, so clearing an already empty
                // setting is not a change.
                if (newValue == oldValue) continue;
                // fhir flags only the FHIR handler, and useCodingScheme is written but flags
                // neither handler. Any other key flags a connection change.
                if (key == OverrideableConnectionSettings.FhirVersion) fhirVersionChanged = true;
                else if (key != OverrideableConnectionSettings.PreferredCoding) connectionChanged = true;
                // Assigning null to a DbConnectionStringBuilder key removes it, after which
                // GetItem reports it as empty.
                _connectionStringBuilder[key] = newValue;
            }
        }

        private static string CheckForEmpty(string value)
        {
            // Treat an empty HTTP header as we don't see null header values, though they might be allowed
            return value == string.Empty ? null : value;
        }

        private NameValueCollection MissingDefaults(NameValueCollection newSettings)
        {
            var result = new NameValueCollection();
            foreach (var key in _defaultValues.AllKeys)
            {
                // A case-sensitive, linear search of the supplied keys.
                if (!Array.Exists(newSettings.AllKeys, k => k == key))
                {
                    result.Add(key, _defaultValues[key]);
                }
            }
            return result;
        }

        private bool GetNewOverrideHeader(NameValueCollection headers, out OverrideableConnectionSettings settings)
        {
            settings = null;
            var header = headers?[OverrideHeader];
            // An unchanged header is skipped, including two requests in a row with no header, so
            // settings are re-applied only when the text changes.
            if (header == _lastHeader) return false;
            _lastHeader = header;
            // A missing or empty header after a non-empty one yields an empty settings object, so
            // every key reverts to its default. Malformed JSON throws from the deserializer, and
            // because _lastHeader is already updated, the same text is skipped if it arrives
            // again.
            settings = string.IsNullOrEmpty(header) ? new OverrideableConnectionSettings() : JsonConvert.DeserializeObject<OverrideableConnectionSettings>(header);
            return true;
        }
    }
}
