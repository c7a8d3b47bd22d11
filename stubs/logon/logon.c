/* Stands in for the Windows logon calls (advapi32.dll LogonUser, DuplicateToken, RevertToSelf and
   kernel32.dll CloseHandle) that UserAccountMethods.ImpersonateUser P/Invokes. Mono finds this library
   through the dllmap in Evledex.ActiveDirectory.dll.config. LogonUser checks the password of the local
   Unix account of that name (getspnam + crypt, so it needs root) and hands back the account's uid as
   the token, which Mono's WindowsIdentity takes. A wrong name or password fails with last error 1326
   (ERROR_LOGON_FAILURE): Mono's SetLastError reads errno after the call. */
#include <crypt.h>
#include <errno.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <string.h>

#define ERROR_LOGON_FAILURE 1326

/* UTF-16 (as Mono marshals CharSet.Unicode strings) to UTF-8; returns 0 when it does not fit. */
static int utf8 (const uint16_t *s, char *out, size_t size)
{
  size_t n = 0;
  for (; s && *s; s++)
  {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (n + 5 > size)
      return 0;
    if (c < 0x80) out[n++] = (char) c;
    else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
  }
  out[n] = 0;
  return s != NULL;
}

int LogonUser (const uint16_t *user, const uint16_t *domain, const uint16_t *password,
               int logonType, int logonProvider, intptr_t *token)
{
  char name[256], pass[512];
  struct spwd *sp;
  struct passwd *pw;
  const char *hash;
  (void) domain; (void) logonType; (void) logonProvider;
  if (utf8 (user, name, sizeof name) && utf8 (password, pass, sizeof pass) &&
      (sp = getspnam (name)) != NULL && (pw = getpwnam (name)) != NULL &&
      (hash = crypt (pass, sp->sp_pwdp)) != NULL && strcmp (hash, sp->sp_pwdp) == 0)
  {
    *token = (intptr_t) pw->pw_uid;
    return 1;
  }
  errno = ERROR_LOGON_FAILURE;
  return 0;
}

int DuplicateToken (intptr_t token, int impersonationLevel, intptr_t *newToken)
{
  (void) impersonationLevel;
  *newToken = token;
  return 1;
}

int RevertToSelf (void) { return 1; }

int CloseHandle (intptr_t handle) { (void) handle; return 1; }
