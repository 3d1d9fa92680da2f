/*
 * Checks directory lookups against a local LDAP server seeded with known accounts. It covers one
 * user's attributes read through typed properties and the disabled and locked flags. It also
 * covers matching a name full of filter metacharacters, the error for unknown or wildcard names,
 * and searches limited by filter, result count or base path.
 */
using System;
using System.Linq;
using Automation;
using Xunit;

namespace Tests
{
    /// <summary>Searches the stand-in directory (stubs/slapd) that tests/run starts on 127.0.0.1:389.</summary>
    public class DirectoryTests
    {
        [Fact]
        public void GetUserReadsTheAccount()
        {
            var alice = ADBrowser.GetUser("alice");
            Assert.Equal("Alice Smith", alice.cn);
            Assert.Equal("Alice Smith", alice.DisplayName);
            Assert.Equal("Alice", alice.GivenName);
            Assert.Equal("Smith", alice.Surname);
            Assert.Equal("alice", alice.Username);
            Assert.Equal("CN=Alice Smith,OU=Users,DC=example,DC=com", alice.DistinguishedName);
            // ToString gives the distinguished name for alice but only the common name for carol
            // below, and both outcomes are pinned.
            Assert.Equal("CN=Alice Smith,OU=Users,DC=example,DC=com", alice.ToString());
            Assert.Equal("alice@example.com", alice.EmailAddress);
            Assert.Equal(new[] { "alice@example.com", "a.smith@example.com" }, alice.EmailAddresses);
            Assert.False(alice.Disabled);
            Assert.False(alice.Locked);
            // Attribute names come out lower-cased, and each name=value pair ends with CRLF.
            Assert.Contains("samaccountname=alice\r\n", alice.PropertiesToString());
            Assert.Contains("sn=Smith\r\n", alice.PropertiesToString());

            var bob = ADBrowser.GetUser("bob");
            Assert.True(bob.Disabled);
            Assert.False(bob.Locked);
            Assert.False(bob.IsMemberOf("Staff"));
            var carol = ADBrowser.GetUser("carol");
            Assert.True(carol.Locked);
            Assert.False(carol.Disabled);
            Assert.Equal("Carol White", carol.ToString());
            Assert.Equal("Dave Brown", ADBrowser.GetUser("dave").cn);
            // A name containing *, (, ) and \ must match exactly its own entry, which has no mail
            // address.
            Assert.Null(ADBrowser.GetUser("od*d(1)\\x").EmailAddress);
        }

        [Fact]
        public void UnknownOrWildcardNamesAreNotFound()
        {
            Assert.Equal("Unable to find that account or unable to access Active Directory", Assert.Throws<Exception>(() => ADBrowser.GetUser("nobody")).Message);
            // Asterisks are matched literally, so a* and od* find nothing even though alice and
            // the od* entry exist.
            Assert.Throws<Exception>(() => ADBrowser.GetUser("a*"));
            Assert.Throws<Exception>(() => ADBrowser.GetUser("od*"));
        }

        [Fact]
        public void FindObjectsWithFilterCountAndLocation()
        {
            Assert.Equal(new[] { "alice", "bob", "carol", "dave", "od*d(1)\\x" }, ADBrowser.FindObjects("(objectClass=inetOrgPerson)").Select(o => o.Username).OrderBy(n => n));
            Assert.Single(ADBrowser.FindObjects("(objectClass=inetOrgPerson)", 1));
            // A base path under OU=Groups limits the search to that subtree, where only the Staff
            // group has an account name.
            Assert.Equal(new[] { "Staff" }, ADBrowser.FindObjects("(sAMAccountName=*)", "LDAP://127.0.0.1/OU=Groups,DC=example,DC=com").Select(o => o.cn));
        }
    }
}
