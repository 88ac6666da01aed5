/*
 * Keeps the signed-in session between runs: the session as JSON, protected with DPAPI for the
 * current Windows user, in one file under local app data. Every failure is logged and swallowed,
 * so where DPAPI is missing sign-in still works for the life of the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using QuateBex.App.Diagnostics;

namespace QuateBex.App.Auth;

public sealed class DpapiTokenStore
{
    private static readonly string SessionFilePath = Path.Combine(Logger.AppDataDirectory, "session.dat");

    public StoredAuthSession? Load()
    {
        try
        {
            if (!File.Exists(SessionFilePath))
            {
                return null;
            }

            var sessionJson = ProtectedData.Unprotect(File.ReadAllBytes(SessionFilePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredAuthSession>(sessionJson);
        }
        catch (Exception ex)
        {
            Logger.LogException("DpapiTokenStore.Load", ex);
            return null;
        }
    }

    public void Save(StoredAuthSession session)
    {
        try
        {
            var protectedJson = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Logger.AppDataDirectory);
            File.WriteAllBytes(SessionFilePath, protectedJson);
        }
        catch (Exception ex)
        {
            Logger.LogException("DpapiTokenStore.Save", ex);
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(SessionFilePath);
        }
        catch (Exception ex)
        {
            Logger.LogException("DpapiTokenStore.Clear", ex);
        }
    }
}
