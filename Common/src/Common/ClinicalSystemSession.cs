/*
 * Tracks per-session context for a clinical system: the current user and patient, the
 * organisation, and caches of known users and locations keyed by id. Setting CurrentUser records
 * the id and caches the user, and later lookups go through the caches. Reset clears the current
 * user, patient and organisation but keeps cached users and locations. Subclasses turn on
 * SupportsPractitioner or SupportsLocation to allow lookups beyond the current user, and to allow
 * location lookups at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class ClinicalSystemSession : IClinicalSystemSession
    {
        private readonly Dictionary<string, User> _userCache;
        private readonly Dictionary<string, OrgLocation> _locationCache;
        private string _currentUserId;
        private string _currentPatientId;
        protected bool SupportsPractitioner;
        protected bool SupportsLocation;
        
        public ClinicalSystemSession()
        {
            ThisOrganisation = new Organisation();
            _userCache = new Dictionary<string, User>();
            _locationCache = new Dictionary<string, OrgLocation>();
            _currentUserId = null;
            SupportsPractitioner = false;
            SupportsLocation = false;
        }

        /// <summary>
        /// Empty rather than null when no user is set, so GetPractitioner's comparison against it
        /// never meets null.
        /// </summary>
        public string CurrentUserId => _currentUserId ?? string.Empty;

        public string CurrentPatientId
        {
            get => _currentPatientId ?? string.Empty;
            set => _currentPatientId = value;
        }

        /// <summary>
        /// Reset replaces ThisOrganisation, so this reflects whichever instance is current.
        /// </summary>
        public string OrganisationId => ThisOrganisation.Identifier ?? string.Empty;

        public Organisation ThisOrganisation { get; private set; }

        public object ThisOrganisationAsFhir { get; set; } = null;

        /// <summary>
        /// The GP Connect user that is interacting with this system
        /// </summary>
        public User CurrentUser
        {
            get => GetUser(_currentUserId);
            set
            {
                if (value == null)
                {
                    // Clearing the current user leaves the cached user entry in place.
                    _currentUserId = null;
                }
                else
                {
                    _currentUserId = value.Id;
                    // AddUser also stamps the user with ThisOrganisation. A user with an empty Id
                    // is not cached, and reading CurrentUser then throws ArgumentNullException.
                    AddUser(value);
                }
            }
        }

        public virtual void Reset()
        {
            _currentUserId = null;
            CurrentPatientId = null;
            // Users already cached keep their reference to the previous organisation object.
            ThisOrganisation = new Organisation();
        }

        public virtual void Initialize()
        {
            Reset();
        }

        public virtual User GetPractitioner(string identifier, bool suppressExceptions = false)
        {
            // Without practitioner support only the current user's id may be looked up. With
            // suppressExceptions a mismatch does not stop the cache lookup, so another cached user
            // can still be returned.
            if (!SupportsPractitioner && identifier != CurrentUserId)
            {
                if (!suppressExceptions) throw new ArgumentException("The provided identifier does not match the current user");
            }
            return GetUser(identifier, suppressExceptions);
        }

        public IEnumerable<User> GetKnownPractitioners(IEnumerable<string> userIds)
        {
            // Evaluated lazily: GetPractitioner runs for each id during enumeration, with
            // exceptions suppressed, so unknown or empty ids are skipped instead of throwing.
            return userIds == null ? new User[0] : userIds.Select(practitioner => GetPractitioner(practitioner, true)).Where(user => user != null);
        }

        public OrgLocation GetLocation(string identifier)
        {
            // The support check comes first, so an unsupported session throws
            // InvalidOperationException before the id is examined.
            if (!SupportsLocation) throw new InvalidOperationException("Locations not supported");
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentNullException(nameof(identifier));
            if (_locationCache.TryGetValue(identifier, out var location)) return location;
            throw new ArgumentException("The provided identifier was not found");
        }

        public bool IsKnownUser(string id)
        {
            return !string.IsNullOrEmpty(id) && _userCache.ContainsKey(id);
        }

        public void AddUser(User user)
        {
            if (string.IsNullOrEmpty(user?.Id)) return;
            // The organisation is assigned before the duplicate check. Re-adding an existing id
            // stamps the passed object but keeps the first cached instance.
            user.Organisation = ThisOrganisation;
            if (_userCache.ContainsKey(user.Id)) return;
            _userCache.Add(user.Id, user);
        }

        public void AddLocation(string id, OrgLocation location)
        {
            if (location == null || string.IsNullOrEmpty(id)) return;
            // The first location added for an id wins; later ones are ignored.
            if (_locationCache.ContainsKey(id)) return;
            _locationCache.Add(id, location);
        }

        private User GetUser(string identifier, bool suppressExceptions = false)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                if (!suppressExceptions) throw new ArgumentNullException(nameof(identifier));
                return null;
            }
            // An empty id throws ArgumentNullException and an unknown id throws ArgumentException;
            // with suppressExceptions both cases return null.
            if (_userCache.TryGetValue(identifier, out var user)) return user;
            if (suppressExceptions) return null;
            throw new ArgumentException("The provided identifier was not found");
        }
    }
}
