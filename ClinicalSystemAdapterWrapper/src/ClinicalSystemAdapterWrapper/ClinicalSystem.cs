/*
 * Exposes an IClinicalSystemAdapter as a plugin that answers GET and POST calls on relative URIs.
 * The constructor fills two UriCommandParser tables, one per verb, that map resource names to the
 * private handlers below. Get and Post pass the URI to the matching table, which parses it into an
 * AdapterRequest and calls the handler. Each handler checks the parsed parameters and throws
 * ArgumentException on shapes it does not accept. It then forwards to either the original adapter
 * methods or, when _v2Interface is set, the overloads that take headers, and passes the adapter's
 * string through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using Common;
using com.mireto.pyrusium.contracts;
using IPlugin = com.mireto.pyrusium.contracts.IPlugin;

namespace ClinicalSystemWrapper
{
	public class ClinicalSystem : IPlugin
	{
		private readonly IClinicalSystemAdapter _clinicalSystemAdapter;
		private readonly IClinicalSystemAdapter2 _clinicalSystemAdapter2;
		/// <summary>
		/// True only when the adapter implements both IClinicalSystemAdapter2 and
		/// IAppointmentAdapter2; an adapter with just one of them is driven entirely through the
		/// original interfaces and never receives headers.
		/// </summary>
		private readonly bool _v2Interface;
		private readonly UriCommandParser _getCommands;
		private readonly UriCommandParser _postCommands;
		/// <summary>
		/// Set, together with _appointmentAdapter2, only when the adapter implements
		/// IAppointmentAdapter; otherwise the appointment commands are never registered, so no
		/// handler reads these fields.
		/// </summary>
		private IAppointmentAdapter _appointmentAdapter;
		private IAppointmentAdapter2 _appointmentAdapter2;

		public ClinicalSystem(IClinicalSystemAdapter clinicalSystemAdapter)
		{
			_clinicalSystemAdapter = clinicalSystemAdapter;
			_v2Interface = clinicalSystemAdapter is IClinicalSystemAdapter2 && clinicalSystemAdapter is IAppointmentAdapter2;
			_clinicalSystemAdapter2 = clinicalSystemAdapter as IClinicalSystemAdapter2;
			_getCommands = new UriCommandParser();
			_postCommands = new UriCommandParser();
			// Must run before any Get or Post, since the parsers start empty and an unregistered
			// resource throws.
			ConfigureAvailableCommands();
			Utils.AsMainProfile(Assembly.GetExecutingAssembly().GetName());
		}

		/// <summary>
		/// Each non-null assignment adds another subscription to the adapter's RequestLoginDetails
		/// event without removing earlier ones, and null is ignored; the explicit interface setter
		/// below does the same.
		/// </summary>
		public IPluginInvoker Invoker
		{
			set
			{
				if (value != null)
				{
					_clinicalSystemAdapter.RequestLoginDetails += value.RequestLoginDetails;
				}
			}
		}

		IPluginInvoker IPlugin.Invoker
		{
			set
			{
				if (value != null)
				{
					_clinicalSystemAdapter.RequestLoginDetails += value.RequestLoginDetails;
				}
			}
		}
		public string Name
		{
			// Includes the adapter's runtime type, so each wrapped implementation reports a
			// distinct name.
			get { return string.Format("Clinical System Wrapper ({0})", _clinicalSystemAdapter.GetType()); }
		}

		public string Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
		}

		public string Get(string relativeUri, NameValueCollection headers)
		{
			return _getCommands.ExecuteThreadSafe(relativeUri, headers);
		}

		public string Post(string relativeUri, string data, NameValueCollection headers)
		{
			return _postCommands.ExecuteThreadSafe(relativeUri, data, headers);
		}

		public void Put(string relativeUri, string data, NameValueCollection headers)
		{
			throw new NotImplementedException();
		}

		public void Delete(string relativeUrl, NameValueCollection headers)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// UriCommandParser stores resource names lower-cased, so Patient, patient and PATIENT all
		/// match; registering a name twice throws.
		/// </summary>
		private void ConfigureAvailableCommands()
		{
			_getCommands.AddCommand("Metadata", GetMetadata);
			_getCommands.AddCommand("Other", ResolveOtherQuery);
			_getCommands.AddCommand("Organization", GetOrganisation);
			_getCommands.AddCommand("Practitioner", GetPractitioner);
			_getCommands.AddCommand("Location", GetLocation);
			_getCommands.AddCommand("Patient", ResolvePatientQuery);
			_getCommands.AddCommand("ValueSet", ResolveValueSetQuery);
			_getCommands.AddCommand("Binary", GetBinary);
			_postCommands.AddCommand("Patient", PostPatientData);

			// Appointment routes exist only for adapters that also implement IAppointmentAdapter;
			// otherwise requests for them fail as unknown resources.
			if (!(_clinicalSystemAdapter is IAppointmentAdapter))
			{
				return;
			}

			_appointmentAdapter = _clinicalSystemAdapter as IAppointmentAdapter;
			_getCommands.AddCommand("Schedule", GetSchedule);
			_getCommands.AddCommand("Slot", GetSlot);
			_getCommands.AddCommand("Appointment", ResolveAppointmentQuery);
			_postCommands.AddCommand("Appointment", PostAppointment);
			_postCommands.AddCommand("Slot", PostSlot);
			_appointmentAdapter2 = _clinicalSystemAdapter as IAppointmentAdapter2;
		}
		private string GetMetadata(AdapterRequest request)
		{
			if (!_v2Interface)
			{
                return _clinicalSystemAdapter.Metadata;
			}

            return _clinicalSystemAdapter2.GetMetadata(request.Headers);
        }

		private string ResolveOtherQuery(AdapterRequest request)
		{
			// Accepts exactly Other?code.coding.code=ACTIVESESSION; a single parameter with any
			// other key yields null from GetParameterValue and falls through to the final throw.
			if (request.Parameters.Length != 1)
			{
				throw new ArgumentException("Unknown parameter for \"Other\" query");
			}

			if (GetParameterValue(request.Parameters, "code.coding.code") == "ACTIVESESSION")
			{
				if (!_v2Interface)
				{
                    return _clinicalSystemAdapter.CurrentSession;
				}

				return _clinicalSystemAdapter2.GetCurrentSession(request.Headers);
			}

			throw new ArgumentException("Unknown parameter for \"Other\" query");
		}

		private string ResolveValueSetQuery(AdapterRequest request)
		{
			// Needs exactly one pair keyed identifier with a non-empty value, e.g.
			// ValueSet?identifier=abc passes abc.
			if (request.Parameters.Length != 1 || request.Parameters[0].Key != "identifier" || string.IsNullOrEmpty(request.Parameters[0].Value))
			{
				throw new ArgumentException("Unknown parameter for \"ValueSet\" query, expected ValueSet?identifier=id");
			}

			if (!_v2Interface)
			{
				return _clinicalSystemAdapter.GetValueSet(request.Parameters[0].Value);
			}

			return _clinicalSystemAdapter2.GetValueSet(request.Parameters[0].Value, request.Headers);
		}

		private string GetOrganisation(AdapterRequest request)
		{
			// A bare path segment such as Organization/ABC parses to the pair (ABC, empty), so the
			// identifier is the key, not the value.
			if (!ArgumentIsSimpleString(request.Parameters))
			{
				throw new ArgumentException("Invalid identifier for \"Organization\" resource");
			}

			if (!_v2Interface)
			{
				return _clinicalSystemAdapter.GetOrganisation(request.Parameters[0].Key);
			}

			return _clinicalSystemAdapter2.GetOrganisation(request.Parameters[0].Key, request.Headers);
		}

		/// <summary>
		/// True when there is at least one pair, exactly one unless multipleArgs is set, and every
		/// pair has an empty value, which is how the parser delivers bare path segments.
		/// </summary>
		private static bool ArgumentIsSimpleString(KeyValuePair<string, string>[] args, bool multipleArgs = false)
		{
			if (args == null || args.Length == 0)
			{
				return false;
			}
			if (!multipleArgs && args.Length != 1)
			{
				return false;
			}

			return args.All(kvp => string.IsNullOrEmpty(kvp.Value));
		}

		private string GetPractitioner(AdapterRequest request)
		{
			if (!ArgumentIsSimpleString(request.Parameters))
			{
				throw new ArgumentException("Invalid identifier for \"Practitioner\" resource");
			}

			if (!_v2Interface)
			{
				return _clinicalSystemAdapter.GetUser(request.Parameters[0].Key);
			}

            return _clinicalSystemAdapter2.GetUser(request.Parameters[0].Key, request.Headers);
        }

		private string GetBinary(AdapterRequest request)
		{
			if (!ArgumentIsSimpleString(request.Parameters))
			{
				throw new ArgumentException("Invalid identifier for \"Binary\" resource");
			}

			if (!_v2Interface)
			{
				return _clinicalSystemAdapter.GetAttachment(request.Parameters[0].Key);
			}

            return _clinicalSystemAdapter2.GetAttachment(request.Parameters[0].Key, request.Headers);
        }

		private string GetLocation(AdapterRequest request)
		{
			if (!ArgumentIsSimpleString(request.Parameters))
			{
				throw new ArgumentException("Invalid identifier for \"Location\" resource");
			}

			if (!_v2Interface)
			{
				return _clinicalSystemAdapter.GetLocation(request.Parameters[0].Key);
			}

			return _clinicalSystemAdapter2.GetLocation(request.Parameters[0].Key, request.Headers);
		}

		private string GetSchedule(AdapterRequest request)
		{
			// Requires exactly one pair keyed date; its value is passed on as given, with no check
			// of the yyyy-mm-dd shape.
			if (request.Parameters.Length != 1)
			{
				throw new ArgumentException("Expected Schedule?date=yyyy-mm-dd");
			}

			var param = request.Parameters[0];

			if (param.Key != "date")
			{
				throw new ArgumentException("Expected Schedule?date=yyyy-mm-dd");
			}

			if (!_v2Interface)
			{
				return _appointmentAdapter.GetSchedule(param.Value);
			}

			return _appointmentAdapter2.GetSchedule(param.Value, request.Headers);
		}

		private string GetSlot(AdapterRequest request)
		{
			// Up to two pairs are allowed, but with none GetParameterValue throws its
			// missing-parameter error; schedule is required, while a missing date is passed as
			// null.
			if (request.Parameters.Length > 2)
			{
				throw new ArgumentException("Unknown parameter for \"Slot\" query");
			}

			var schedule = GetParameterValue(request.Parameters, "schedule");
			var date = GetParameterValue(request.Parameters, "date");
			if (!string.IsNullOrEmpty(schedule))
			{
				if (!_v2Interface)
				{
					return _appointmentAdapter.GetSlot(schedule, date);
				}

				return _appointmentAdapter2.GetSlot(schedule, date, request.Headers);
			}

			throw new ArgumentException("Unknown parameter for \"Slot\" query");
		}

		private string ResolveAppointmentQuery(AdapterRequest request)
		{
			if (request.Parameters.Length > 2)
			{
				throw new ArgumentException("Unknown parameter for \"Appointment\" query");
			}

			// A patient parameter takes precedence over schedule and date, and only the v2
			// interface serves it.
			var patient = GetParameterValue(request.Parameters, "patient");
			if (!string.IsNullOrEmpty(patient))
			{
				if (!_v2Interface)
				{
					throw new NotSupportedException();
				}

				return _appointmentAdapter2.GetAppointments(patient, request.Headers);
			}

			var schedule = GetParameterValue(request.Parameters, "schedule");
			var date = GetParameterValue(request.Parameters, "date");
			if (!string.IsNullOrEmpty(schedule))
			{
				if (!_v2Interface)
				{
					return _appointmentAdapter.GetAppointment(schedule, date);
				}

				return _appointmentAdapter2.GetAppointment(schedule, date, request.Headers);
			}

			throw new ArgumentException("Unknown parameter for \"Appointment\" query");
		}

		private string ResolvePatientQuery(AdapterRequest request)
		{
			// Checks run in a fixed order and the first match wins: name, identifier, birth date,
			// _lastUpdated, _lastUpdatedMR, a bare id for demographics, then an id with _include=*
			// for the full record. An empty parameter list throws from GetParameterValue at the
			// first lookup.
			if (request.Parameters.Length > 2)
			{
				throw new ArgumentException("Unknown parameter for \"Patient\" query");
				
			}

			
			// Either the short or the dotted key is accepted, and the short one is preferred; a
			// search needs only one of surname or forenames, and the other is passed as null.
			var surname = GetParameterValue(request.Parameters, "family", "name.family");
			var forenames = GetParameterValue(request.Parameters, "given", "name.given");
			if (!string.IsNullOrEmpty(surname) || !string.IsNullOrEmpty(forenames))
			{
				if (!_v2Interface)
				{
					return _clinicalSystemAdapter.FindPatientByName(surname, forenames);
				}

				return _clinicalSystemAdapter2.FindPatientByName(surname, forenames, request.Headers);
			}

			var identifier = GetParameterValue(request.Parameters, "identifier");
			if (!string.IsNullOrEmpty(identifier))
			{
				return FindPatientByIdentifier(identifier, request);
			}

			var birthDate = GetParameterValue(request.Parameters, "birthdate");
			if (!string.IsNullOrEmpty(birthDate))
			{
				if (!_v2Interface)
				{
					return _clinicalSystemAdapter.FindPatientByBirthDate(birthDate);
				}

				return _clinicalSystemAdapter2.FindPatientByBirthDate(birthDate, request.Headers);
			}

			var modifiedFrom = GetParameterValue(request.Parameters, "_lastUpdated");
			if (!string.IsNullOrEmpty(modifiedFrom))
			{
				if (!_v2Interface)
				{
					throw new NotSupportedException();
				}

				// The boolean is the only difference between _lastUpdated (true) and
				// _lastUpdatedMR (false) searches.
				return _clinicalSystemAdapter2.GetChangedPatients(modifiedFrom, true, request.Headers);
			}

            modifiedFrom = GetParameterValue(request.Parameters, "_lastUpdatedMR");
			if (!string.IsNullOrEmpty(modifiedFrom))
			{
			    if (!_v2Interface)
			    {
			        throw new NotSupportedException();
			    }

			    return _clinicalSystemAdapter2.GetChangedPatients(modifiedFrom, false, request.Headers);
			}

			// Patient/123 gives the single pair (123, empty) and returns demographics.
			if (ArgumentIsSimpleString(request.Parameters))
			{
				if (!_v2Interface)
				{
					return _clinicalSystemAdapter.GetPatientDemographics(request.Parameters[0].Key);
				}

				return _clinicalSystemAdapter2.GetPatientDemographics(request.Parameters[0].Key, request.Headers);
			}

			// Patient/123?_include=* parses to (123, empty) then (_include, *); with two pairs the
			// bare-id check above fails, and this branch passes 123 to GetPatientRecord.
			if (GetParameterValue(request.Parameters, "_include") == "*" && string.IsNullOrEmpty(request.Parameters[0].Value))
			{
				if (!_v2Interface)
				{
					return _clinicalSystemAdapter.GetPatientRecord(request.Parameters[0].Key);
				}

				return _clinicalSystemAdapter2.GetPatientRecord(request.Parameters[0].Key, request.Headers);
			}

			throw new ArgumentException("Unknown parameter for \"Patient\" query");
		}

		private string PostPatientData(AdapterRequest request)
		{
			// multipleArgs allows several bare segments; Patient/123/X arrives as (123, empty) and
			// (X, empty) because the parser appends the third path segment as an operation.
			if (!ArgumentIsSimpleString(request.Parameters, true))
			{
				throw new ArgumentException("Invalid parameter for Post \"Patient\"");
			}

			// The second segment becomes the component only when there are exactly two pairs; any
			// other count sends null.
			var component = (request.Parameters.Length == 2) ? request.Parameters[1].Key : null;
			
			if (_v2Interface)
			{
				_clinicalSystemAdapter2.AddToPatientRecord(request.Parameters[0].Key, request.AdditionalData, component, request.Headers);
			}
			else
			{
				_clinicalSystemAdapter.AddToPatientRecord(request.Parameters[0].Key, request.AdditionalData, component);
			}

			// Posting patient data never returns a body.
			return null;
		}

		private string PostAppointment(AdapterRequest request)
		{
			// Only the v2 overload returns a response; the original one yields null.
			if (_v2Interface)
			{
				return _appointmentAdapter2.PostAppointment(request.AdditionalData, request.Headers);
			}

			_appointmentAdapter.PostAppointment(request.AdditionalData);
			return null;
		}

		private string PostSlot(AdapterRequest request)
		{
			if (_v2Interface)
			{
				_appointmentAdapter2.PostSlot(request.AdditionalData, request.Headers);
			}
			else
			{
				_appointmentAdapter.PostSlot(request.AdditionalData);
			}

			return null;
		}

		private string FindPatientByIdentifier(string parameter, AdapterRequest request)
		{
			// identifier=NHS|123 splits into system NHS and value 123; a value without a bar has a
			// null system and is rejected below.
			var element = SplitQueryParameter(parameter);
			if (element.Key == "NHS")
			{
				if (!_v2Interface)
				{
					return _clinicalSystemAdapter.FindPatientByIdentifier(element.Value);
				}

				return _clinicalSystemAdapter2.FindPatientByIdentifier(element.Value, request.Headers);
			}

			throw new ArgumentException(string.Format("Invalid identifier type for Patient query ({0})", element.Key));
		}

		/// <summary>
		/// With more than one bar only the first two parts are kept, so A|B|C reads as system A,
		/// value B.
		/// </summary>
		private static KeyValuePair<string, string> SplitQueryParameter(string queryParameter)
		{
			var split = queryParameter.Split('|');
			return split.Length == 1
				? new KeyValuePair<string, string>(null, split[0])
				: new KeyValuePair<string, string>(split[0], split[1]);
		}

		private static string GetParameterValue(KeyValuePair<string, string>[] args, string key1, string key2)
		{
			// The first key wins; the second is consulted only when the first is absent.
			return GetParameterValue(args, key1) ?? GetParameterValue(args, key2);
		}

		private static string GetParameterValue(KeyValuePair<string, string>[] args, string requiredKey)
		{
			if (args == null || args.Length == 0)
			{
				throw new ArgumentException("Query parameter missing from uri");
			}

			// A missing key yields the default pair, whose Value is null, rather than an
			// exception; when keys repeat, the first is used.
			return args.FirstOrDefault(kvp => kvp.Key == requiredKey).Value;
		}
	}
}
