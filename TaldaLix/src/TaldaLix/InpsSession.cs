/*
 * Holds the signed-in gateway user as the session's current user and organisation, and keeps one
 * patient in memory for reuse. The constructor throws for an unauthenticated user, listing the
 * service contexts that user may retry with. Otherwise it copies the user's name, role and service
 * context into the session.
 */
using System;
using System.Linq;
using Common;
using PatientGateway;
using IUser = PatientGateway.IUser;

namespace TaldaLix
{
    public class InpsSession : ClinicalSystemSession
    {
        private IPatient _cachedPatient;

        /// <summary>
        /// A null user leaves the session untouched; Reset is reached only through SetCurrentUser.
        /// </summary>
        public InpsSession(IUser user)
        {
            if (user == null)
            {
                return;
            }

            if (!user.IsAuthenticated)
            {
                ThrowServiceContextWarning(user);
            }

            SetCurrentUser(user);
        }

        private static void ThrowServiceContextWarning(IUser user)
        {
            // With no service contexts there is nothing to offer, so a generic message is thrown;
            // otherwise each context appears on its own line as "Id (Name)".
            if (user.ServiceContexts == null || user.ServiceContexts.Length == 0)
            {
                throw new InvalidOperationException("User was not authenticated");
            }

            var options = string.Join(Environment.NewLine, ServiceContextArray(user));
            throw new InvalidOperationException($"Please try again with a valid service ID:{Environment.NewLine}{options}");
        }

        private static string[] ServiceContextArray(IUser user) =>
            user?.ServiceContexts?.Select(ContextToString).ToArray() ?? new string[0];

        private static string ContextToString(ServiceContext context) =>
            $"{context.Id} ({context.Name})";

        public void SetCurrentUser(IUser user)
        {
            if (user == null)
            {
                Reset();
                return;
            }

            SetOrganisation(user);
            // Only a user who is both clinician and prescriber gets the Doctor role; everyone else
            // gets None.
            CurrentUser = new User
            {
                Id = user.UserName,
                Title = user.Title,
                Forenames = user.Forenames,
                Surname = user.Surname,
                Role = (user.IsClinician && user.IsPrescriber) ? PractitionerRole.Doctor : PractitionerRole.None
            };
        }

        /// <summary>
        /// Holds a single patient: a new one replaces the previous one, and null keeps the existing
        /// patient.
        /// </summary>
        public void SetCachedPatient(IPatient patient)
        {
            if (patient == null)
            {
                return;
            }
            _cachedPatient = patient;
        }

        public IPatient GetCachedPatient(string nhsNumber)
        {
            if (!IsCachedPatient(nhsNumber))
            {
                return null;
            }
            return _cachedPatient;
        }

        /// <summary>
        /// Requires an exact match on NhsNumber; an empty or null number never matches.
        /// </summary>
        private bool IsCachedPatient(string nhsNumber) =>
            !string.IsNullOrEmpty(nhsNumber) && _cachedPatient != null && _cachedPatient.NhsNumber == nhsNumber;

        /// <summary>
        /// For a service context id of "ABC_1", the Identifier becomes "ABC-1" and the NationalCode
        /// "ABC". A null id gives a null Identifier but an empty NationalCode.
        /// </summary>
        private void SetOrganisation(IUser user)
        {
            ThisOrganisation.Identifier = user.ServiceContextId?.Replace('_', '-');
            ThisOrganisation.NationalCode = FixOdsCode(user.ServiceContextId);
            ThisOrganisation.Name = user.ServiceContextName;
        }

        private static string FixOdsCode(string serviceContextId)
        {
            if (string.IsNullOrWhiteSpace(serviceContextId))
            {
                return string.Empty;
            }
            var splitPosn = serviceContextId.IndexOf('_');
            if (splitPosn != -1)
            {
                return serviceContextId.Substring(0, splitPosn);
            }
            return serviceContextId;
        }
    }
}
