/*
 * Routes relative URIs to handlers registered by resource name. AddCommand fills a
 * case-insensitive table. ExecuteThreadSafe validates and trims the URI, splits it into resource,
 * query and optional operation, builds an AdapterRequest from the parsed pairs and calls the
 * handler. Registration and execution both lock the table and the handler runs inside that lock,
 * so one parser serves one command at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace ClinicalSystemWrapper
{
	public class UriCommandParser
	{
		private readonly Dictionary<string, AdapterRequestHandler> _commands;

		public UriCommandParser()
		{
			_commands = new Dictionary<string, AdapterRequestHandler>();
		}

		public int Count
		{
			get { return _commands.Count; }
		}

		/// <summary>
		/// Compares the key exactly as given while stored names are lower-case, so a mixed-case
		/// name reports false even though it would execute.
		/// </summary>
		public bool IsValidCommand(string key)
		{
			return _commands.ContainsKey(key);
		}

		public void AddCommand(string command, AdapterRequestHandler commandFunction)
		{
			lock (_commands)
			{
				if (string.IsNullOrEmpty(command))
				{
					throw new ArgumentException("A command name must be provided");
				}
				if (commandFunction == null)
				{
					throw new ArgumentNullException("commandFunction");
				}

				// Only one leading slash is removed, and the lower-cased name serves as both the
				// duplicate check and the stored key.
				if (command.StartsWith("/"))
				{
					command = command.Remove(0, 1);
				}

				if (_commands.ContainsKey(command.ToLowerInvariant()))
				{
					throw new ArgumentException(string.Format("This command has already been added ({0})", command));
				}

				_commands.Add(command.ToLowerInvariant(), commandFunction);
			}
		}

		public string ExecuteThreadSafe(string uriString, NameValueCollection headers)
		{
			return ExecuteThreadSafe(uriString, null, headers);
		}

		public string ExecuteThreadSafe(string uriString, string additionalData, NameValueCollection headers)
		{
			lock (_commands)
			{
				CheckUri(uriString);

				if (uriString.StartsWith("/"))
				{
					uriString = uriString.Remove(0, 1);
				}
				if (uriString.EndsWith("/"))
				{
					uriString = uriString.TrimEnd('/');
				}

				// A slash takes precedence, so Patient/123?_include=* leaves the question mark for
				// the query parser; Patient?family=Smith splits on the question mark; a bare
				// Patient gets an empty query.
				if (uriString.Contains("/"))
				{
					return RunCommandUsingSeparatorChar(uriString, '/', additionalData, headers);
				}

				return uriString.Contains("?")
					? RunCommandUsingSeparatorChar(uriString, '?', additionalData, headers)
					: RunCommand(uriString, string.Empty, null, additionalData, headers);
			}
		}

		private static void CheckUri(string uri)
		{
			if (Uri.IsWellFormedUriString(uri, UriKind.Relative))
			{
				return;
			}

			// A second attempt with bars and spaces percent-escaped lets values such as NHS|123
			// pass.
			if (Uri.IsWellFormedUriString(uri.Replace("|", Uri.HexEscape('|')).Replace(" ", Uri.HexEscape(' ')), UriKind.Relative))
			{
				return;
			}

			throw new ArgumentException(string.Format("Command URI is not well formed ({0})", uri));
		}

		private string RunCommandUsingSeparatorChar(string uriString, char separator, string additionalData, NameValueCollection headers)
		{
			var segments = uriString.Split(separator);
			// The third segment becomes the operation only when there are exactly three; two
			// segments give none.
			var operation = (segments.Length == 3) ? segments[2] : null;
			return RunCommand(segments[0], segments[1], operation, additionalData, headers);
		}

		private string RunCommand(string resource, string query, string operation, string additionalData, NameValueCollection headers)
		{
			AdapterRequestHandler executionMethod;
			if (!_commands.TryGetValue(resource.ToLowerInvariant(), out executionMethod))
			{
				throw new ArgumentException(string.Format("Unknown resource ({0})", resource));
			}

			var request = new AdapterRequest(ExtractParametersFromQuery(query, operation), additionalData, headers);
			return executionMethod(request);
		}

		private static KeyValuePair<string, string>[] ExtractParametersFromQuery(string query, string operation)
		{
			if (string.IsNullOrWhiteSpace(query))
			{
				return new KeyValuePair<string, string>[0];
			}

			var output = new List<KeyValuePair<string, string>>();
			var split = query.Split('?');
			// A question mark inside the query marks a leading bare id, so 123?_include=* gives
			// (123, empty) then _include=*.
			if (split.Length == 2)
			{
				output.Add(new KeyValuePair<string, string>(split[0], string.Empty));
				query = split[1];
			}

			foreach (var kvpString in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// The split limit keeps any further equals signs in the value; a term without one
				// gets an empty value, and the outer split drops empty terms.
				split = kvpString.Split(new[] { '=' }, 2);
				var value = (split.Length == 2) ? split[1] : string.Empty;
				output.Add(new KeyValuePair<string, string>(split[0], value));
			}

			if (operation != null)
			{
				output.Add(new KeyValuePair<string, string>(operation, string.Empty));
			}

			return output.ToArray();
		}
	}
}
