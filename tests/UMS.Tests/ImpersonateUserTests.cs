/*
 * Checks that ImpersonateUser switches the identity reported by WindowsIdentity.GetCurrent while
 * it lives and restores it on Dispose, that an unknown account throws Win32Exception, and that a
 * blank password changes nothing.
 */
using System.ComponentModel;
using System.Security.Principal;
using UserManagement;
using Xunit;

namespace UMS.Tests
{
    // Impersonation changes the effective user of the whole process, so these run alone.
    [CollectionDefinition(nameof(ImpersonateUserTests), DisableParallelization = true)]
    public class ImpersonationCollection { }

    [Collection(nameof(ImpersonateUserTests))]
    public class ImpersonateUserTests
    {
        static string Current => WindowsIdentity.GetCurrent().Name;

        [Fact]
        public void ImpersonatesUntilDisposed()
        {
            string before = Current;
            using (new ImpersonateUser("nobody", "pw", "localhost"))
                Assert.Equal("nobody", Current);
            Assert.Equal(before, Current);
        }

        [Fact]
        public void UnknownAccountThrows_BlankPasswordDoesNothing()
        {
            // The constructor throws immediately, so no using block is needed, and the native
            // error code is asserted.
            Assert.Equal(1326, Assert.Throws<Win32Exception>(() => new ImpersonateUser("no-such-user", "pw", "localhost")).NativeErrorCode);
            string before = Current;
            // A password of one space counts as blank, so no switch takes place.
            using (new ImpersonateUser("nobody", " ", "localhost"))
                Assert.Equal(before, Current);
        }
    }
}
