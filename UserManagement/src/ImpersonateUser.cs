/*
 * Logs on to Windows with the given credentials and makes the current thread act as that account
 * until the object is disposed, so it is meant to wrap code in a using block. LogonUser yields a
 * token, DuplicateToken copies it at impersonation level, and a WindowsIdentity built from the
 * copy starts impersonation. The returned context is kept in LastContext, and Dispose undoes it. A
 * blank username or password skips all of this, and Dispose then does nothing. A failed logon or
 * duplication throws Win32Exception.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using UMS.Common.Impersonation;

namespace UserManagement
{
    public class ImpersonateUser : IDisposable
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(int Token);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr token, int impersonationLevel, ref IntPtr duplication);
        [DllImport("kernel32.dll")]
        public extern static bool CloseHandle(IntPtr hObject);


        /// <summary>
        /// Set once in the constructor and reverted in Dispose; it stays null when the credentials
        /// were blank.
        /// </summary>
        private readonly WindowsImpersonationContext LastContext;
        public ImpersonateUser(string username, string password, string domainOrComputerName, LogonType nm = LogonType.NewCredentials)
        {
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                #region Impersonate Region
                #region Initialize variables
                WindowsImpersonationContext impersonatedUser = null;
                var tokenHandle = IntPtr.Zero;
                var dupeTokenHandle = IntPtr.Zero;
                int securityImpersonate = (int)SecurityImpersonationLevel.Impersonation;

                if (domainOrComputerName == null) domainOrComputerName = Environment.UserDomainName; // if Domain not supplied, use the current user's domain
                #endregion Initialize variables

                bool returnValue;
                // ToLower makes the match case-insensitive. Accounts in this domain log on with
                // the Service logon type, and the caller's nm is ignored for them.
                if (domainOrComputerName.ToLower() == "nt authority")
                {
                    returnValue = LogonUser(username, domainOrComputerName, password, (int)LogonType.Service, 0, ref tokenHandle);
                }
                else
                {
                    returnValue = LogonUser(username, domainOrComputerName, password, (int)nm, 0, ref tokenHandle);
                }

                if (returnValue)
                {
                    try
                    {
                        // A WindowsIdentity is built from the duplicated token, and the duplicate,
                        // like the original, is closed in the finally block below.
                        if (DuplicateToken(tokenHandle, securityImpersonate, ref dupeTokenHandle))
                        {
                            // Only the identity object is disposed here. The context returned by
                            // Impersonate stays active until Dispose calls Undo.
                            using (var NewIdentity = new WindowsIdentity(dupeTokenHandle))
                                impersonatedUser = NewIdentity.Impersonate();
                        }
                        else
                        {
                            // The parameterless Win32Exception reads the last Win32 error code,
                            // which is why the imports set SetLastError = true.
                            throw new System.ComponentModel.Win32Exception();
                        }
                    }
                    finally
                    {
                        // Handles are closed whether duplication succeeded or threw, and each is
                        // zeroed so it is never closed twice.
                        if (!dupeTokenHandle.Equals(IntPtr.Zero))
                        {
                            CloseHandle(dupeTokenHandle);
                            dupeTokenHandle = IntPtr.Zero;
                        }
                        if (!tokenHandle.Equals(IntPtr.Zero))
                        {
                            CloseHandle(tokenHandle);
                            tokenHandle = IntPtr.Zero;
                        }
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                // LastContext is always null at this point in the constructor, so this is the
                // single assignment of the context.
                if (LastContext == null)
                    LastContext = impersonatedUser;

                #endregion
            }

        }

        public void Dispose()
        {
            // Undo returns the thread to the identity it had before the constructor ran; a null
            // context means no impersonation was started.
            if (LastContext != null)
            {
                LastContext.Undo();
                LastContext.Dispose();
            }
        }

    }
}
