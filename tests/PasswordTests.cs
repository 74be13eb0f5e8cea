/*
 * Checks that a set password verifies only with the exact, case-sensitive text, and that a
 * whitespace-only password is refused without touching the stored hash and salt.
 */
using System;
using ApexZDriver.v200.Concretes;
using Xunit;

namespace ApexZDriver.v200.Tests
{
    public class PasswordTests
    {
        [Fact]
        public void SetPasswordThenCheckPassword()
        {
            var user = new User();

            Assert.True(user.SetPassword("s3cret"));

            Assert.True(user.CheckPassword("s3cret"));
            Assert.False(user.CheckPassword("S3cret"));
        }

        [Fact]
        public void EmptyPasswordIsRefusedAndMissingHashThrows()
        {
            var user = new User { password = "hash", salt = "salt" };

            Assert.False(user.SetPassword(" ", true));
            Assert.Equal(("hash", "salt"), (user.password, user.salt));
            // CheckPassword throws a plain Exception on a user with no stored hash.
            Assert.Throws<Exception>(() => new User().CheckPassword("s3cret"));
        }
    }
}
