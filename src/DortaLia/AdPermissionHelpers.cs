/*
 * Gives the group whose SID is the domain SID plus relative identifier 515 an allow-read rule for
 * one property on one user object, found by sAMAccountName. The public method first finds the
 * user's distinguished name, then builds that group SID, and reads the user's access rules. It
 * adds and commits a new rule only when no existing rule already covers the read. Both lookups
 * bind to RootDSE on their own to learn the default naming context. The escaping helper keeps the
 * account name from changing the structure of the LDAP filter.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DortaLia
{
    internal class AdPermissionHelper
    {
        /// <summary>
        /// Used twice: as the ObjectType of the rule that gets added, and as the value matched
        /// against the ObjectType of existing rules.
        /// </summary>
        private static readonly Guid AltSecurityIdentitiesGuid = new Guid("00fbf30c-91fe-11d1-aebc-0000f80367c1");

        /// <summary>
        /// Throws ArgumentNullException for null, empty or whitespace input and a plain Exception
        /// when no user matches. It returns false when a matching rule already exists and true
        /// after a new rule is committed. Directory errors are not caught here.
        /// </summary>
        public static bool EnsureDomainComputersCanReadAltSecurityIdentitiesBySamAccountName(string samAccountName)
        {
            if (string.IsNullOrWhiteSpace(samAccountName))
            {
                throw new ArgumentNullException(nameof(samAccountName));
            }

            string userDn = FindUserDnBySamAccountName(samAccountName);

            if (string.IsNullOrWhiteSpace(userDn))
            {
                throw new Exception("User not found for sAMAccountName: " + samAccountName);
            }

            SecurityIdentifier domainComputersSid = GetDomainComputersSid();

            using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + userDn))
            {
                ActiveDirectorySecurity security = entry.ObjectSecurity;

                // Explicit and inherited rules are both read. Identities come back as
                // SecurityIdentifier so that the Equals check in RuleAlreadyGrantsReadAccess can
                // compare them with the group SID directly.
                AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

                foreach (ActiveDirectoryAccessRule existingRule in rules)
                {
                    // The method returns on the first covering rule, before anything is written,
                    // so repeated calls do not stack duplicate rules.
                    if (RuleAlreadyGrantsReadAccess(existingRule, domainComputersSid, AltSecurityIdentitiesGuid))
                    {
                        return false;
                    }
                }

                // The allow rule is limited to reading the single property named by the GUID.
                // Inheritance None applies it to this object only, not to child objects.
                ActiveDirectoryAccessRule rule = new ActiveDirectoryAccessRule(
                    domainComputersSid,
                    ActiveDirectoryRights.ReadProperty,
                    AccessControlType.Allow,
                    AltSecurityIdentitiesGuid,
                    ActiveDirectorySecurityInheritance.None);

                security.AddAccessRule(rule);
                // The modified descriptor is assigned back to the entry, and CommitChanges then
                // writes it to the directory.
                entry.ObjectSecurity = security;
                entry.CommitChanges();

                return true;
            }
        }

        /// <summary>
        /// Searches the whole default naming context for a person/user object with this
        /// sAMAccountName and takes the first hit. It returns "" when nothing matches or the hit
        /// has no distinguishedName, and the caller treats that as not found.
        /// </summary>
        private static string FindUserDnBySamAccountName(string samAccountName)
        {
            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE"))
            {
                string defaultNamingContext = Convert.ToString(
                    rootDse.Properties["defaultNamingContext"].Value);

                using (DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + defaultNamingContext))
                using (DirectorySearcher searcher = new DirectorySearcher(searchRoot))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    // A non-zero PageSize makes the searcher ask for paged results.
                    searcher.PageSize = 1000;

                    // Example: "j(doe" gives the filter
                    // "(&(objectCategory=person)(objectClass=user)(sAMAccountName=j\28doe))".
                    searcher.Filter =
                        "(&(objectCategory=person)(objectClass=user)(sAMAccountName=" +
                        EscapeLdapFilterValue(samAccountName) +
                        "))";

                    // Only distinguishedName is requested, which keeps the result small.
                    searcher.PropertiesToLoad.Clear();
                    searcher.PropertiesToLoad.Add("distinguishedName");

                    SearchResult result = searcher.FindOne();

                    if (result == null)
                    {
                        return "";
                    }

                    if (result.Properties["distinguishedName"] != null &&
                        result.Properties["distinguishedName"].Count > 0)
                    {
                        return Convert.ToString(
                            result.Properties["distinguishedName"][0]);
                    }

                    return "";
                }
            }
        }

        /// <summary>
        /// Reads the binary objectSid of the domain head object and turns it into string form. It
        /// then appends "-515", so "S-1-5-21-1-2-3" becomes "S-1-5-21-1-2-3-515".
        /// </summary>
        private static SecurityIdentifier GetDomainComputersSid()
        {
            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE"))
            {
                string defaultNamingContext = Convert.ToString(
                    rootDse.Properties["defaultNamingContext"].Value);

                using (DirectoryEntry domain = new DirectoryEntry("LDAP://" + defaultNamingContext))
                {
                    byte[] domainSidBytes = (byte[])domain.Properties["objectSid"].Value;

                    SecurityIdentifier domainSid = new SecurityIdentifier(domainSidBytes, 0);

                    return new SecurityIdentifier(domainSid.Value + "-515");
                }
            }
        }

        /// <summary>
        /// Returns true only for an Allow rule on exactly the target SID that carries read rights.
        /// The rule must also apply to all properties (empty ObjectType) or to the given attribute.
        /// Deny rules and null inputs never count as granting.
        /// </summary>
        private static bool RuleAlreadyGrantsReadAccess(
            ActiveDirectoryAccessRule rule,
            SecurityIdentifier targetSid,
            Guid attributeGuid)
        {
            if (rule is null)
            {
                return false;
            }

            if (targetSid is null)
            {
                return false;
            }

            if (!rule.IdentityReference.Equals(targetSid))
            {
                return false;
            }

            if (rule.AccessControlType != AccessControlType.Allow)
            {
                return false;
            }

            ActiveDirectoryRights rights = rule.ActiveDirectoryRights;

            // Each right is tested with a full-mask comparison, so a composite right such as
            // GenericRead matches only when all of its bits are set.
            bool hasReadRight =
                (rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty ||
                (rights & ActiveDirectoryRights.GenericRead) == ActiveDirectoryRights.GenericRead ||
                (rights & ActiveDirectoryRights.GenericAll) == ActiveDirectoryRights.GenericAll;

            if (!hasReadRight)
            {
                return false;
            }

            // An empty ObjectType means the rule is not limited to one property, so it covers this
            // attribute too.
            if (rule.ObjectType == Guid.Empty)
            {
                return true;
            }

            if (rule.ObjectType == attributeGuid)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and two hex
        /// digits, and copies every other character unchanged. Null gives "". Example: "a*b"
        /// becomes "a\2ab".
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (value is null)
            {
                return "";
            }

            System.Text.StringBuilder escaped = new System.Text.StringBuilder();

            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }

            return escaped.ToString();
        }

    }
}
