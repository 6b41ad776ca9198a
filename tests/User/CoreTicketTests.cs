using System;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    public class CoreTicketTests
    {
        public CoreTicketTests()
        {
            CoreTestEnvironment.Init();
        }

        static string Change(string ticket)
        {
            char[] c = ticket.ToCharArray();
            c[ticket.Length / 2] = c[ticket.Length / 2] == 'A' ? 'B' : 'A';
            return new string(c);
        }

        [Fact]
        public void IdentityTicketNamesItsUserAndRefusesChanges()
        {
            Guid user = Guid.NewGuid();
            string ticket = AccessTicket.GetIdentityTicket(0, user);

            GuidResult read = AccessTicket.GetUserGuidByIdentityTicket(ticket);
            Assert.True(read.Success);
            Assert.Equal(user, read.Guid);
            Assert.InRange(read.LapseSeconds, 0, 60);
            Assert.Equal(user, AccessTicket.GetUserGuidByIdentityTicket(AccessTicket.GetIdentityTicketToken(0, user)).Guid);

            GuidResult changed = AccessTicket.GetUserGuidByIdentityTicket(Change(ticket));
            Assert.False(changed.Success);
            Assert.Equal(Guid.Empty, changed.Guid);
            Assert.False(AccessTicket.GetUserGuidByIdentityTicket(AccessTicket.Encrypt(user.ToString(), 1)).Success);
        }

        [Fact]
        public void EncryptIsRepeatableAndAnyOptionDecrypts()
        {
            string name = AccessTicket.Encrypt("AwsAccessKeyId", EncryptOption.IncludeTrailingNull);
            Assert.Equal(name, AccessTicket.Encrypt("AwsAccessKeyId", EncryptOption.IncludeTrailingNull));
            Assert.Equal("AwsAccessKeyId\0", AccessTicket.Decrypt(name, 1));

            string stored = AccessTicket.Encrypt("user\npassword\nx", 1);
            Assert.Equal("user\npassword\nx", AccessTicket.Decrypt(stored, 0));
            Assert.Equal("cfg", AccessTicket.Decrypt(AccessTicket.Encrypt("cfg", (int)ACCESS_TICKET_TIMEOUT.SIXTY_MIN), 1));
            Assert.Equal("", AccessTicket.Decrypt(Change(stored), 1));
            Assert.Equal("", AccessTicket.Decrypt("not base64!", 1));
        }

        [Fact]
        public void SystemTokenIsCheckedForKindAndAge()
        {
            Assert.True(AccessTicket.CheckSystemToken(AccessTicket.GetSystemToken("user_registeradmin")));
            Assert.False(AccessTicket.CheckSystemToken(AccessTicket.GetIdentityTicket(0, Guid.NewGuid())));
            Assert.False(AccessTicket.CheckSystemToken(AccessTicket.Encrypt("GSYS\nx\n" + DateTime.UtcNow.AddHours(-13).Ticks, 1)));
            Assert.False(AccessTicket.CheckSystemToken(null));
        }

        [Fact]
        public void PeerShareTicketGivesItsShareUntilItExpires()
        {
            Guid acl = Guid.NewGuid();
            DateTime expires;
            Assert.Equal(acl, AccessTicket.GetShareInfoByTicket(AccessTicket.GetPeerShareTicket(acl, DateTime.Now), out expires));
            Assert.InRange(expires, DateTime.Now.AddDays(29), DateTime.Now.AddDays(31));
            Assert.Equal(Guid.Empty, AccessTicket.GetShareInfoByTicket(AccessTicket.GetPeerShareTicket(acl, DateTime.Now.AddDays(-31)), out expires));
        }

        [Fact]
        public void PasswordHashesAsStored()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", AccessTicket.HashPasswordForStoringInConfigFile("abc", "md5"));
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", AccessTicket.HashPasswordForStoringInConfigFile("abc", "SHA1"));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", AccessTicket.GetSha1Hash("abc"));
            Assert.Throws<ArgumentException>(() => AccessTicket.HashPasswordForStoringInConfigFile("abc", "ll"));
        }
    }
}
