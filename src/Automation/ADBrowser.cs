using System;
using System.Collections.Generic;
using System.Text;

namespace Automation {
    using System.DirectoryServices;
    using System.Security.Principal;

    public static class ADBrowser {
        /// <summary>
        /// Get user profile for the name of the current user.
        /// </summary>
        public static ActiveDirectoryObject GetUser() {
            return GetUser(Environment.UserName);
        }

        /// <summary>
        /// Get user profile object for given username.
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static ActiveDirectoryObject GetUser(string username) {
            try {
                // Any failure, including an empty result making the index throw, is reported as
                // this single generic exception; the original cause is discarded.
                return FindObjects("sAMAccountName=" + EscapeFilterValue(username))[0];
            } catch {
                throw new Exception("Unable to find that account or unable to access Active Directory");
            }
        }
        /// <summary>
        /// Escape a value so it can be placed safely inside an LDAP search filter
        /// </summary>
        private static string EscapeFilterValue(string value) {
            // A null username passes through unchanged, so the filter becomes "sAMAccountName="
            // and the search is left to fail inside FindObjects.
            if (value == null) return value;
            // Backslash, asterisk, parentheses and NUL are replaced by their hex escapes, so a
            // name like "a*b" matches literally as "a\2ab" rather than acting as a wildcard.
            StringBuilder ret = new StringBuilder();
            foreach (char ch in value) {
                switch (ch) {
                    case '\\': ret.Append("\\5c"); break;
                    case '*': ret.Append("\\2a"); break;
                    case '(': ret.Append("\\28"); break;
                    case ')': ret.Append("\\29"); break;
                    case '\0': ret.Append("\\00"); break;
                    default: ret.Append(ch); break;
                }
            }
            return ret.ToString();
        }
        /// <summary>
        /// Return the specified object, it can be a computer, user, group, whatever...
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static ActiveDirectoryObject GetObject(string address) {
            // A group met again while its own memberships are still being resolved, as groups
            // nested in a circle are, is not followed a second time.
            if (resolving == null) resolving = new List<string>();
            if (resolving.Contains(address)) return null;
            resolving.Add(address);
            try {
                // The address is cut at ",OU=", or where it has none at its first comma that is not
                // escaped. The part before it becomes the filter and the rest becomes the search root.
                int ou = address.IndexOf(",OU=");
                if (ou == -1) ou = address.IndexOf(',');
                while (ou > 0 && address[ou - 1] == '\\') ou = address.IndexOf(',', ou + 1);
                string c = address.Substring(0, ou);
                // The name loses its address escapes and takes the filter's.
                int eq = c.IndexOf('=') + 1;
                c = c.Substring(0, eq) + EscapeFilterValue(c.Substring(eq).Replace("\\,", ","));
                string s = "LDAP://" + address.Substring(ou + 1);
                // Each call builds a full ActiveDirectoryObject, which in turn resolves its own
                // memberof entries, so group lookups recurse through nested groups.
                List<ActiveDirectoryObject> obj = FindObjects(c, s, 1);
                if (obj.Count > 0) return obj[0];
                return null;
            } finally {
                resolving.Remove(address);
            }
        }
        [ThreadStatic]
        private static List<string> resolving;

        #region Find Objects
        /// <summary>
        /// Find all objects on the Active Directory where the details match the filter
        /// </summary>
        /// <param name="filter">Search Filter in Active Directory Text</param>
        /// <returns></returns>
        public static List<ActiveDirectoryObject> FindObjects(string filter, int records) {
            return FindObjects(filter, "", records);
        }
        /// <summary>
        /// Find all objects on the Active Directory where the details match the filter
        /// </summary>
        /// <param name="filter">Search Filter in Active Directory Text</param>
        /// <returns></returns>
        public static List<ActiveDirectoryObject> FindObjects(string filter) {
            return FindObjects(filter, "", -1);
        }
        public static List<ActiveDirectoryObject> FindObjects(string filter, string location) {
            return FindObjects(filter, location, -1);
        }
        /// <summary>
        /// Find all objects on ANY active directory where the details match the filter
        /// </summary>
        /// <param name="filter">Search Filter in Active Directory Text</param>
        /// <param name="location">The location to search, blank means all</param>
        /// <returns></returns>
        public static List<ActiveDirectoryObject> FindObjects(string filter, string location, int records) {
            List<ActiveDirectoryObject> ret = new List<ActiveDirectoryObject>();
            // An empty location binds to the default directory root, so the search covers the
            // whole default domain.
            DirectoryEntry dEntry = new DirectoryEntry(location);
            dEntry.AuthenticationType = AuthenticationTypes.Secure;
            DirectorySearcher dSearcher = null;
            try {
                // apply our LDAP query
                dSearcher = new DirectorySearcher(dEntry, filter);
                dSearcher.SearchScope = SearchScope.Subtree;

                // query Active Directory using FindAll - searching the ENTIRE Active Directory forest
                using (SearchResultCollection sResults = dSearcher.FindAll()) {
                    // The counter is compared before each result is kept, so at most records are kept.
                    int recordCount = 0;
                    foreach (SearchResult sr in sResults) {
                        if (records != -1) {
                            if (recordCount++ == records) break;
                        }
                        ret.Add(new ActiveDirectoryObject(sr.Properties));
                    }
                }
            } catch { } finally {
                // Dispose of DirectorySearcher object
                if (dSearcher != null) dSearcher.Dispose();
                // Close and Dispose of DirectoryEntry object
                dEntry.Close();
                dEntry.Dispose();
            }
            return ret;
        }
        #endregion
    }    

    #region Active Directory Object and Associated Member Objects
    public class ActiveDirectoryObject {
        public System.Collections.Generic.SortedDictionary<string, string> Properties = new System.Collections.Generic.SortedDictionary<string, string>();
        public List<ActiveDirectoryObject> MemberOf = new List<ActiveDirectoryObject>();
        private List<string> mail = new List<string>();
        private int uac;

        /// <summary>
        /// Only the first value of each property is kept, under a lower-cased key, so multi-valued
        /// attributes other than memberof and mail lose their other values here.
        /// </summary>
        public ActiveDirectoryObject(ResultPropertyCollection pc) {
            foreach (string adObject in pc.PropertyNames)
                if (pc[adObject] != null && pc[adObject].Count > 0) Properties.Add(adObject.ToLower(), pc[adObject][0].ToString());

            if (pc.Contains("memberof")) {
                ResultPropertyValueCollection rpvc = pc["memberof"];
                foreach (object o in rpvc) {
                    // Each membership triggers its own directory search, so building an object
                    // costs one extra query per group, repeated recursively.
                    ActiveDirectoryObject ADO = ADBrowser.GetObject(o.ToString());
                    if (ADO != null) MemberOf.Add(ADO);
                }
            }
            if (pc.Contains("mail")) {
                ResultPropertyValueCollection rpvc = pc["mail"];
                foreach (object o in rpvc) {
                    mail.Add(o.ToString());
                }
            }
            if (pc.Contains("userAccountControl")) {
                // The value may come boxed as an int or as a string; when the attribute is
                // absent, uac stays 0 and both flags read false.
                uac = Convert.ToInt32(pc["userAccountControl"][0]);
            }
        }
        /// <summary>
        /// Common name
        /// </summary>
        public string cn { get { return Properties["cn"]; } }
        /// <summary>
        /// Display name
        /// </summary>
        public string DisplayName { get { return Properties["displayname"]; } }
        /// <summary>
        /// Distinguished name
        /// </summary>
        public string DistinguishedName { get { return Properties["distinguishedname"]; } }
        /// <summary>
        /// First name of the user
        /// </summary>
        public string GivenName { get { return Properties["givenname"]; } }
        /// <summary>
        /// Last name of the user
        /// </summary>
        public string Surname { get { return Properties["sn"]; } }
        /// <summary>
        /// The username used for the logon
        /// </summary>
        public string Username { get { return Properties["samaccountname"]; } }
        /// <summary>
        /// Check if this user is a member of the Active Directory group specified
        /// </summary>
        public bool IsMemberOf(string groupName) {
            // Only the direct memberships are checked, by exact, case-sensitive common name.
            foreach (ActiveDirectoryObject o in MemberOf) if (o.cn == groupName) return true;
            return false;
        }
        /// <summary>
        /// The primary email address of the user
        /// </summary>
        public string EmailAddress {
            get {
                if (mail != null && mail.Count > 0) return mail[0];
                return null;
            }
        }
        /// <summary>
        /// All email addresses of the user
        /// </summary>
        public List<string> EmailAddresses {
            get {
                return mail;
            }
        }
        /// <summary>
        /// Is the user account disabled AD FLAG
        /// </summary>
        public bool Disabled {
            get { return Convert.ToBoolean(uac & 0x2); }
        }
        /// <summary>
        /// Is the user account locked AD FLAG
        /// </summary>
        public bool Locked {
            get { return Convert.ToBoolean(uac & 0x10); }
        }
        /// <summary>
        /// The property getters throw KeyNotFoundException when an attribute is missing, which is
        /// what moves this method on to the next name.
        /// </summary>
        public override string ToString() {
            try { 
                return DistinguishedName; 
            } catch { 
                try { 
                    return DisplayName; 
                } catch { 
                    return cn; 
                } 
            }
        }
        public string PropertiesToString() {
            StringBuilder ret = new StringBuilder();
            foreach (string key in Properties.Keys) ret.Append(key + "=" + Properties[key] + "\r\n");
            return ret.ToString();
        }
    }
    #endregion
}
