/*
 * Groups application settings into product identity, user contact, preferences, update state and
 * debug details, each held in its own class referenced from SettingsDto. Preferences keeps
 * version, last-scan and last-update values as strings or int codes rather than typed values.
 * Debug repeats several product fields and adds runtime versions and flags, and can render itself
 * as indented text for logging.
 */
using System;

namespace PRIBETIX.Domain.Dto;

public class SettingsDto
{
    public Product Product { get; set; }
    public User User { get; set; }
    public Preferences Preferences { get; set; }
    public Update Update { get; set; }
    public Debug Debug { get; set; }
}

public class Product
{
    public int ProductId { get; set; }
    public int PartnerId { get; set; }
    public string Cuid { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

public class User
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string Phone { get; set; }
}

public class Preferences
{
    public string Language { get; set; }
    public string Theme { get; set; }
    public bool DisplayNotification { get; set; }
    public bool DisplayPromo { get; set; }
    public bool AutoLaunch { get; set; }
    public bool Realtime { get; set; }
    public bool CloudScanner { get; set; }
    public bool WebProtection { get; set; }
    public bool AutoUpload { get; set; }
    public bool AutoUpdate { get; set; }
    public int ScheduledScan { get; set; }
    public int DetectionAction { get; set; }
    public string AppVersion { get; set; }
    public string SdkVersion { get; set; }
    public string LastScan { get; set; }
    public string LastUpdateText { get; set; }
    public int LastUpdateDigit { get; set; }
}

public class Update
{
    public string LatestVersion { get; set; }
    public string Status { get; set; }
}

public class Debug
{
    public string ProductName { get; set; }
    public int ProductId { get; set; }
    public int PartnerId { get; set; }
    public string Cuid { get; set; }
    public string AppVersion { get; set; }
    public string SdkVersion { get; set; }
    public string SciterVersion { get; set; }
    public string DriverVersion { get; set; }
    public DateTime LastScan { get; set; }
    public bool IsDebugMode { get; set; }
    public bool IsDebugDb { get; set; }

    /// <summary>
    /// Builds a block that opens with a line break and puts each field on its own
    /// two-space-indented CRLF line, so it can follow a log message directly. SdkVersion is printed
    /// under the label WSDKVersion and SciterVersion under SSDKVersion. IsDebugDb is not printed.
    /// LastScan uses the current culture's default DateTime format.
    /// </summary>
    public override string ToString()
    {
        return
            $"\r\n" +
            $"  ProductName: {ProductName}\r\n" +
            $"  ProductId: {ProductId}\r\n" +
            $"  PartnerId: {PartnerId}\r\n" +
            $"  Cuid: {Cuid}\r\n" +
            $"  AppVersion: {AppVersion}\r\n" +
            $"  WSDKVersion: {SdkVersion}\r\n" +
            $"  SSDKVersion: {SciterVersion}\r\n" +
            $"  DriverVersion: {DriverVersion}\r\n" +
            $"  LastScan: {LastScan}\r\n" +
            $"  IsDebugMode: {IsDebugMode}";
    }
}
