/* Stand-in (test double) for advapi32 LogonUser/DuplicateToken and kernel32 CloseHandle under Mono on Linux:
   a token is the local account's uid, which Mono's WindowsIdentity impersonates with setresuid. */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    struct passwd *pw = user ? getpwnam(user) : 0;
    if (!pw) { errno = 1326; return 0; } /* ERROR_LOGON_FAILURE, read by Mono as the last Win32 error */
    *token = pw->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *duplicate)
{
    *duplicate = token;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
