/*
 * Keeps the kiosk's registration data (access token, company id and company name) in the Windows
 * user's local application data folder, each file encrypted with DPAPI in CurrentUser scope, plus
 * a machine identifier kept as plain text. Each Save method creates the folder and then overwrites
 * its whole file. Each Read method returns null when its file is absent, so callers can treat null
 * as "not registered". ClearToken removes the three registration files together but leaves the
 * machine id, so the same id is reported after the kiosk registers again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ponto.Kiosk.Services;

public static class KioskCredentialStore
{
    /// <summary>
    /// All four files share this folder under the current user's profile, which matches the
    /// CurrentUser encryption scope used below.
    /// </summary>
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PontoEletronico");
    private static readonly string TokenPath = Path.Combine(DirectoryPath, "kiosk-token.bin");
    private static readonly string CompanyIdPath = Path.Combine(DirectoryPath, "company-id");
    private static readonly string CompanyNamePath = Path.Combine(DirectoryPath, "company-name");
    /// <summary>
    /// Unlike the other three files, this one is stored as plain text and is not removed by
    /// ClearToken.
    /// </summary>
    private static readonly string MachineIdPath = Path.Combine(DirectoryPath, "machine-id");

    public static string? ReadToken()
    {
        if (!File.Exists(TokenPath))
        {
            return null;
        }

        // Only a missing file yields null; Unprotect throws instead when the file was written
        // under another Windows account or its contents are damaged.
        var protectedBytes = File.ReadAllBytes(TokenPath);
        // CurrentUser só permite ler no mesmo usuário/perfil que registrou o totem.
        var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(raw);
    }

    public static void SaveToken(string token)
    {
        // CreateDirectory has no effect when the folder already exists, so it can run before every
        // write; WriteAllBytes replaces any earlier token.
        Directory.CreateDirectory(DirectoryPath);
        var raw = Encoding.UTF8.GetBytes(token);
        var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, protectedBytes);
    }

    public static Guid? ReadCompanyId()
    {
        if (!File.Exists(CompanyIdPath))
        {
            return null;
        }

        var protectedBytes = File.ReadAllBytes(CompanyIdPath);
        var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        var value = Encoding.UTF8.GetString(raw);
        // Content that does not parse as a Guid gives null, the same result as a missing file.
        return Guid.TryParse(value, out var companyId) ? companyId : null;
    }

    public static void SaveCompanyId(Guid companyId)
    {
        Directory.CreateDirectory(DirectoryPath);
        // Stored in the default hyphenated form, which Guid.TryParse in ReadCompanyId accepts.
        var raw = Encoding.UTF8.GetBytes(companyId.ToString());
        var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CompanyIdPath, protectedBytes);
    }

    public static string? ReadCompanyName()
    {
        if (!File.Exists(CompanyNamePath))
        {
            return null;
        }

        var protectedBytes = File.ReadAllBytes(CompanyNamePath);
        var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(raw);
    }

    public static void SaveCompanyName(string companyName)
    {
        Directory.CreateDirectory(DirectoryPath);
        var raw = Encoding.UTF8.GetBytes(companyName);
        var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CompanyNamePath, protectedBytes);
    }

    public static void ClearToken()
    {
        // Limpa os três para evitar que uma empresa antiga seja lida depois.
        if (File.Exists(TokenPath))
        {
            File.Delete(TokenPath);
        }

        if (File.Exists(CompanyIdPath))
        {
            File.Delete(CompanyIdPath);
        }

        if (File.Exists(CompanyNamePath))
        {
            File.Delete(CompanyNamePath);
        }
    }

    public static string GetMachineId()
    {
        Directory.CreateDirectory(DirectoryPath);

        if (File.Exists(MachineIdPath))
        {
            // Trim removes surrounding whitespace, so a trailing newline in the file does not
            // change the id.
            return File.ReadAllText(MachineIdPath).Trim();
        }

        // Generated on the first call and reused on every later call, so this computer keeps one
        // id across registrations.
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(MachineIdPath, id);
        return id;
    }
}
