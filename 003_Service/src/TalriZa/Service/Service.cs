using TalriZa.Core;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;

// --- JSON DTO'S ---
internal record AccountDto(string Mode, string Username, string Password, string Email);
/// <summary>
/// Key and Stamp are kept as plain strings with no parsing here, so any format check on them has to
/// happen where a restore is actually carried out.
/// </summary>
internal record RestoreDto(string Key, string Stamp, string Mode, string Folder);
/// <summary>
/// MemoryMb is given in megabytes, so 4096 asks for 4 GB.
/// </summary>
internal record VmExportDto(int Disk, string Folder, string Name, bool CreateInHyperV, int MemoryMb, int Cpus);
/// <summary>
/// Folders maps one string to another; because it is a Dictionary, JSON holding a repeated key
/// keeps the last value.
/// </summary>
internal record TrayUserDto(string User, string Home, Dictionary<string, string> Folders, DalnozoTransferInstall? Transfer);
internal record TransferResultDto(string Id, int Code);
internal record WebRestoreDto(string Username, string Password, string SourcePc, bool Replace);

namespace TalriZa.Service
{
  // ignore these warnings about null values, old web requests and platform checks
#pragma warning disable CS8603, CS8602, CS8600, SYSLIB0014, CA1416

  /// @brief      Background service with HTTP API
  /// @version    1.62
  /// @since      Mar 13, 2026

  /// @brief General notification item
  /// @param      utc           Time when alarm is raised
  /// @param      title         Short notification summary
  /// @param      text          Detailed description
  /// @param      jobId         Reference job id
  public sealed record AlarmInfo(DateTime Utc, string Title, string Text, string JobId);
}
