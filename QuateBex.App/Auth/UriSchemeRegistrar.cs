/*
 * Writes per-user registry keys under Software\Classes so that the shell opens quatebex links by
 * starting this executable with the link as its argument. Each call overwrites the values, so the
 * scheme points at whichever executable called it last.
 */
using System;
using Microsoft.Win32;
using QuateBex.App.Diagnostics;

namespace QuateBex.App.Auth;

/// <summary>
/// Registers the quatebex:// URI scheme handler in the current user's registry hive
/// so the OS hands clicks on quatebex://... links to this process.
///
/// This writes to HKEY_CURRENT_USER\Software\Classes — NOT HKEY_CLASSES_ROOT — so no admin
/// rights are needed and the registration is scoped to the currently signed-in Windows user.
/// </summary>
public static class UriSchemeRegistrar
{
    public const string SchemeName = "quatebex";

    public static void RegisterCurrentExecutable()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            // ProcessPath can be null when the path of the running executable cannot be
            // determined.
            if (string.IsNullOrEmpty(executablePath))
            {
                Logger.Log("UriSchemeRegistrar: Environment.ProcessPath was empty; skipping scheme registration");
                return;
            }

            using var schemeKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{SchemeName}");
            schemeKey.SetValue(null, $"URL:{SchemeName}");
            // This empty "URL Protocol" value is what marks the key as a link scheme to the shell.
            schemeKey.SetValue("URL Protocol", string.Empty);

            using var commandKey = schemeKey.CreateSubKey(@"shell\open\command");
            commandKey.SetValue(null, $"\"{executablePath}\" \"%1\"");

            Logger.Log($"UriSchemeRegistrar: registered {SchemeName}:// → {executablePath}");
        }
        catch (Exception ex)
        {
            Logger.LogException("UriSchemeRegistrar.RegisterCurrentExecutable", ex);
        }
    }
}
