#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Fenrania.Protocol {

  /// <summary>Holder for reflection information generated from fenrania/supervisor/v1/supervisor.proto</summary>
  public static partial class SupervisorReflection {

    #region Descriptor
    /// <summary>File descriptor for fenrania/supervisor/v1/supervisor.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field that the static constructor filled in. The runtime finishes that
      // constructor before this getter can run, so callers never see the field before assignment.
      // Every call returns the same instance, and the descriptors of individual messages and enums
      // are all reached through it. If the constructor threw, this getter is never reached and
      // each access raises TypeInitializationException instead.
      get { return descriptor; }
    }
    /// <summary>
    /// Holds the single descriptor for the whole file. Only the static constructor assigns it, and
    /// it does so exactly once, as that constructor's last step. No code shown here writes to it
    /// again. The instance is therefore shared by every reader for the lifetime of the type, and
    /// any lookups made through it stay consistent with one another.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs at most once per application domain, and the runtime makes it thread-safe. Any
    /// exception from the steps below is remembered by the runtime. Every later use of this type
    /// then fails with TypeInitializationException, not just the first one, so a bad descriptor
    /// stops all protocol reflection rather than producing a partially built result.
    /// </summary>
    static SupervisorReflection() {
      // The pieces are concatenated before decoding, so only the complete string has to be valid
      // base64. The individual fragments need not form valid base64 on their own, and padding
      // appears only at the very end. A single wrong character anywhere in the text makes
      // FromBase64String throw FormatException, which becomes the type-initialization failure
      // described above. The decoded bytes are a serialized file descriptor. Its enums, messages
      // and fields must line up with the CLR tables passed in the next statement.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiZ2YWVydW5lL3N1cGVydmlzb3IvdjEvc3VwZXJ2aXNvci5wcm90bxIVdmFl",
            "cnVuZS5zdXBlcnZpc29yLnYxIusNCgVGcmFtZRILCgNzZXEYASABKAQSEwoL",
            "aW5fcmVwbHlfdG8YAiABKAQSLQoFaGVsbG8YCiABKAsyHC52YWVydW5lLnN1",
            "cGVydmlzb3IudjEuSGVsbG9IABIxCgd3ZWxjb21lGAsgASgLMh4udmFlcnVu",
            "ZS5zdXBlcnZpc29yLnYxLldlbGNvbWVIABItCgVlcnJvchgMIAEoCzIcLnZh",
            "ZXJ1bmUuc3VwZXJ2aXNvci52MS5FcnJvckgAEjoKDGxpc3Rfc2VydmVycxgU",
            "IAEoCzIiLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5MaXN0U2VydmVyc0gAEjoK",
            "DHN0YXJ0X3NlcnZlchgVIAEoCzIiLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5T",
            "dGFydFNlcnZlckgAEjgKC3N0b3Bfc2VydmVyGBYgASgLMiEudmFlcnVuZS5z",
            "dXBlcnZpc29yLnYxLlN0b3BTZXJ2ZXJIABI4CgtzZXRfbWFuYWdlZBgXIAEo",
            "CzIhLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5TZXRNYW5hZ2VkSAASQwoRZ2V0",
            "X2NvbmZpZ19zY2hlbWEYGCABKAsyJi52YWVydW5lLnN1cGVydmlzb3IudjEu",
            "R2V0Q29uZmlnU2NoZW1hSAASNgoKZ2V0X2NvbmZpZxgZIAEoCzIgLnZhZXJ1",
            "bmUuc3VwZXJ2aXNvci52MS5HZXRDb25maWdIABI2CgpzZXRfY29uZmlnGBog",
            "ASgLMiAudmFlcnVuZS5zdXBlcnZpc29yLnYxLlNldENvbmZpZ0gAEj4KDnN1",
            "YnNjcmliZV9sb2dzGBsgASgLMiQudmFlcnVuZS5zdXBlcnZpc29yLnYxLlN1",
            "YnNjcmliZUxvZ3NIABI5Cgt1bnN1YnNjcmliZRgcIAEoCzIiLnZhZXJ1bmUu",
            "c3VwZXJ2aXNvci52MS5VbnN1YnNjcmliZUgAEjoKDGxpc3RfZGV2aWNlcxgd",
            "IAEoCzIiLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5MaXN0RGV2aWNlc0gAEjwK",
            "DXNlbGVjdF9kZXZpY2UYHiABKAsyIy52YWVydW5lLnN1cGVydmlzb3IudjEu",
            "U2VsZWN0RGV2aWNlSAASSQoUc2VuZF9jb25zb2xlX2NvbW1hbmQYHyABKAsy",
            "KS52YWVydW5lLnN1cGVydmlzb3IudjEuU2VuZENvbnNvbGVDb21tYW5kSAAS",
            "OAoLZW5hYmxlX3Jjb24YICABKAsyIS52YWVydW5lLnN1cGVydmlzb3IudjEu",
            "RW5hYmxlUmNvbkgAEkMKEXNldF9jb25zb2xlX3Rva2VuGCEgASgLMiYudmFl",
            "cnVuZS5zdXBlcnZpc29yLnYxLlNldENvbnNvbGVUb2tlbkgAEjgKC3NlcnZl",
            "cl9saXN0GCggASgLMiEudmFlcnVuZS5zdXBlcnZpc29yLnYxLlNlcnZlckxp",
            "c3RIABI8Cg1jb25maWdfc2NoZW1hGCkgASgLMiMudmFlcnVuZS5zdXBlcnZp",
            "c29yLnYxLkNvbmZpZ1NjaGVtYUgAEi8KBmNvbmZpZxgqIAEoCzIdLnZhZXJ1",
            "bmUuc3VwZXJ2aXNvci52MS5Db25maWdIABIpCgNhY2sYKyABKAsyGi52YWVy",
            "dW5lLnN1cGVydmlzb3IudjEuQWNrSAASOAoLZGV2aWNlX2xpc3QYLCABKAsy",
            "IS52YWVydW5lLnN1cGVydmlzb3IudjEuRGV2aWNlTGlzdEgAEj4KDmNvbnNv",
            "bGVfcmVzdWx0GC0gASgLMiQudmFlcnVuZS5zdXBlcnZpc29yLnYxLkNvbnNv",
            "bGVSZXN1bHRIABJEChFzdXBlcnZpc29yX3N0YXR1cxg8IAEoCzInLnZhZXJ1",
            "bmUuc3VwZXJ2aXNvci52MS5TdXBlcnZpc29yU3RhdHVzSAASSQoUc2VydmVy",
            "X3N0YXRlX2NoYW5nZWQYPSABKAsyKS52YWVydW5lLnN1cGVydmlzb3IudjEu",
            "U2VydmVyU3RhdGVDaGFuZ2VkSAASOgoMcGxheWVyX2NvdW50GD4gASgLMiIu",
            "dmFlcnVuZS5zdXBlcnZpc29yLnYxLlBsYXllckNvdW50SAASMgoIbG9nX2xp",
            "bmUYPyABKAsyHi52YWVydW5lLnN1cGVydmlzb3IudjEuTG9nTGluZUgAEjUK",
            "CWhlYXJ0YmVhdBhAIAEoCzIgLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5IZWFy",
            "dGJlYXRIABI+Cg5zZXJ2ZXJfbWV0cmljcxhBIAEoCzIkLnZhZXJ1bmUuc3Vw",
            "ZXJ2aXNvci52MS5TZXJ2ZXJNZXRyaWNzSABCCQoHcGF5bG9hZCKYAQoFSGVs",
            "bG8SGAoQcHJvdG9jb2xfdmVyc2lvbhgBIAEoCRI2CgtjbGllbnRfdHlwZRgC",
            "IAEoDjIhLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5DbGllbnRUeXBlEhQKDGNh",
            "cGFiaWxpdGllcxgDIAMoCRIRCglkZXZpY2VfaWQYBCABKAkSFAoMbWFjaGlu",
            "ZV9uYW1lGAUgASgJIjkKB1dlbGNvbWUSGAoQcHJvdG9jb2xfdmVyc2lvbhgB",
            "IAEoCRIUCgxjYXBhYmlsaXRpZXMYAiADKAkiSAoFRXJyb3ISLgoEY29kZRgB",
            "IAEoDjIgLnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5FcnJvckNvZGUSDwoHbWVz",
            "c2FnZRgCIAEoCSINCgtMaXN0U2VydmVycyIZCgtTdGFydFNlcnZlchIKCgJp",
            "ZBgBIAEoCSIYCgpTdG9wU2VydmVyEgoKAmlkGAEgASgJIikKClNldE1hbmFn",
            "ZWQSCgoCaWQYASABKAkSDwoHbWFuYWdlZBgCIAEoCCIdCg9HZXRDb25maWdT",
            "Y2hlbWESCgoCaWQYASABKAkiFwoJR2V0Q29uZmlnEgoKAmlkGAEgASgJIiwK",
            "CVNldENvbmZpZxIKCgJpZBgBIAEoCRITCgt2YWx1ZXNfanNvbhgCIAEoCSIb",
            "Cg1TdWJzY3JpYmVMb2dzEgoKAmlkGAEgASgJIhkKC1Vuc3Vic2NyaWJlEgoK",
            "AmlkGAEgASgJIpUDCg1TZXJ2ZXJTdW1tYXJ5EgoKAmlkGAEgASgJEgwKBGdh",
            "bWUYAiABKAkSDAoEbmFtZRgDIAEoCRIRCglpbnN0YWxsZWQYBCABKAgSDwoH",
            "cnVubmluZxgFIAEoCBITCgtsYW5fYWRkcmVzcxgGIAEoCRIWCg5wdWJsaWNf",
            "YWRkcmVzcxgHIAEoCRITCgtkbnNfYWRkcmVzcxgIIAEoCRIMCgRwb3J0GAkg",
            "ASgNEhoKEmluc3RhbGxlZF9idWlsZF9pZBgKIAEoCRIXCg9sYXRlc3RfYnVp",
            "bGRfaWQYCyABKAkSGAoQdXBkYXRlX2F2YWlsYWJsZRgMIAEoCBIaChJzdGFy",
            "dGVkX2F0X3VuaXhfbXMYDSABKAMSEwoLaWNvbl9hcHBfaWQYDiABKAUSEAoI",
            "aWNvbl91cmwYDyABKAkSEAoIaGVyb191cmwYECABKAkSRAoSY29uc29sZV9j",
            "YXBhYmlsaXR5GBEgASgOMigudmFlcnVuZS5zdXBlcnZpc29yLnYxLkNvbnNv",
            "bGVDYXBhYmlsaXR5IkMKClNlcnZlckxpc3QSNQoHc2VydmVycxgBIAMoCzIk",
            "LnZhZXJ1bmUuc3VwZXJ2aXNvci52MS5TZXJ2ZXJTdW1tYXJ5Ig0KC0xpc3RE",
            "ZXZpY2VzIiEKDFNlbGVjdERldmljZRIRCglkZXZpY2VfaWQYASABKAkiYAoK",
            "RGV2aWNlSW5mbxIRCglkZXZpY2VfaWQYASABKAkSFAoMbWFjaGluZV9uYW1l",
            "GAIgASgJEg4KBm9ubGluZRgDIAEoCBIZChFsYXN0X3NlZW5fdW5peF9tcxgE",
            "IAEoAyJACgpEZXZpY2VMaXN0EjIKB2RldmljZXMYASADKAsyIS52YWVydW5l",
            "LnN1cGVydmlzb3IudjEuRGV2aWNlSW5mbyIvCgxDb25maWdTY2hlbWESCgoC",
            "aWQYASABKAkSEwoLc2NoZW1hX2pzb24YAiABKAkiKQoGQ29uZmlnEgoKAmlk",
            "GAEgASgJEhMKC3ZhbHVlc19qc29uGAIgASgJIiIKA0FjaxIKCgJvaxgBIAEo",
            "CBIPCgdtZXNzYWdlGAIgASgJInQKEFN1cGVydmlzb3JTdGF0dXMSCgoCaWQY",
            "ASABKAkSDwoHbWFuYWdlZBgCIAEoCBIPCgdmYXVsdGVkGAMgASgIEhMKC2Ny",
            "YXNoX2NvdW50GAQgASgFEh0KFXNlY29uZHNfdW50aWxfcmVzdGFydBgFIAEo",
            "ASIxChJTZXJ2ZXJTdGF0ZUNoYW5nZWQSCgoCaWQYASABKAkSDwoHcnVubmlu",
            "ZxgCIAEoCCJHCgtQbGF5ZXJDb3VudBIKCgJpZBgBIAEoCRIPCgdjdXJyZW50",
            "GAIgASgFEgsKA21heBgDIAEoBRIOCgZzb3VyY2UYBCABKAkiQwoNU2VydmVy",
            "TWV0cmljcxIKCgJpZBgBIAEoCRITCgtjcHVfcGVyY2VudBgCIAEoARIRCgly",
            "YW1fYnl0ZXMYAyABKAMiZwoHTG9nTGluZRIKCgJpZBgBIAEoCRISCgp0c191",
            "bml4X21zGAIgASgDEi4KBWxldmVsGAMgASgOMh8udmFlcnVuZS5zdXBlcnZp",
            "c29yLnYxLkxvZ0xldmVsEgwKBHRleHQYBCABKAkiHwoJSGVhcnRiZWF0EhIK",
            "CnRzX3VuaXhfbXMYASABKAMiLgoSU2VuZENvbnNvbGVDb21tYW5kEgoKAmlk",
            "GAEgASgJEgwKBHRleHQYAiABKAkiRAoNQ29uc29sZVJlc3VsdBIKCgJpZBgB",
            "IAEoCRIMCgR0ZXh0GAIgASgJEgoKAm9rGAMgASgIEg0KBWVycm9yGAQgASgJ",
            "IhgKCkVuYWJsZVJjb24SCgoCaWQYASABKAkiLAoPU2V0Q29uc29sZVRva2Vu",
            "EgoKAmlkGAEgASgJEg0KBXRva2VuGAIgASgJKpMBCgpDbGllbnRUeXBlEhsK",
            "F0NMSUVOVF9UWVBFX1VOU1BFQ0lGSUVEEAASEwoPQ0xJRU5UX1RZUEVfV0VC",
            "EAESFgoSQ0xJRU5UX1RZUEVfTU9CSUxFEAISHQoZQ0xJRU5UX1RZUEVfREVT",
            "S1RPUF9BR0VOVBADEhwKGENMSUVOVF9UWVBFX1JFTlRBTF9BR0VOVBAEKrEB",
            "CglFcnJvckNvZGUSGgoWRVJST1JfQ09ERV9VTlNQRUNJRklFRBAAEhoKFkVS",
            "Uk9SX0NPREVfVU5TVVBQT1JURUQQARIbChdFUlJPUl9DT0RFX1VOQVVUSE9S",
            "SVpFRBACEhgKFEVSUk9SX0NPREVfTk9UX0ZPVU5EEAMSHAoYRVJST1JfQ09E",
            "RV9BR0VOVF9PRkZMSU5FEAQSFwoTRVJST1JfQ09ERV9JTlRFUk5BTBAFKncK",
            "CExvZ0xldmVsEhkKFUxPR19MRVZFTF9VTlNQRUNJRklFRBAAEhMKD0xPR19M",
            "RVZFTF9ERUJVRxABEhIKDkxPR19MRVZFTF9JTkZPEAISEgoOTE9HX0xFVkVM",
            "X1dBUk4QAxITCg9MT0dfTEVWRUxfRVJST1IQBCruAQoRQ29uc29sZUNhcGFi",
            "aWxpdHkSIgoeQ09OU09MRV9DQVBBQklMSVRZX1VOU1BFQ0lGSUVEEAASGwoX",
            "Q09OU09MRV9DQVBBQklMSVRZX05PTkUQARIcChhDT05TT0xFX0NBUEFCSUxJ",
            "VFlfU1RESU4QAhIdChlDT05TT0xFX0NBUEFCSUxJVFlfUkVNT1RFEAMSLQop",
            "Q09OU09MRV9DQVBBQklMSVRZX1NFVFVQX0VOQUJMRV9JTl9DT05GSUcQBBIs",
            "CihDT05TT0xFX0NBUEFCSUxJVFlfU0VUVVBfVE9LRU5fRlJPTV9HQU1FEAVC",
            "E6oCEFZhZXJ1bmUuUHJvdG9jb2xiBnByb3RvMw=="));
      // The empty FileDescriptor array means this file is built with no imported dependency
      // descriptors, so every type it refers to must be defined in these same bytes. The first
      // GeneratedClrTypeInfo array lists four enum types: ClientType, ErrorCode, LogLevel and
      // ConsoleCapability. The null that follows means the file registers no extensions. The
      // nested array holds 32 message entries. Each entry gives the message's CLR type, its static
      // Parser, its property names in field order, and its oneof names. The library matches these
      // entries to the descriptor's messages by position, not by name. Inserting, removing or
      // reordering an entry without making the same change in the serialized bytes binds
      // properties to the wrong fields. It can also fail outright while the type is being
      // initialized.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Fenrania.Protocol.ClientType), typeof(global::Fenrania.Protocol.ErrorCode), typeof(global::Fenrania.Protocol.LogLevel), typeof(global::Fenrania.Protocol.ConsoleCapability), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Frame), global::Fenrania.Protocol.Frame.Parser, new[]{ "Seq", "InReplyTo", "Hello", "Welcome", "Error", "ListServers", "StartServer", "StopServer", "SetManaged", "GetConfigSchema", "GetConfig", "SetConfig", "SubscribeLogs", "Unsubscribe", "ListDevices", "SelectDevice", "SendConsoleCommand", "EnableRcon", "SetConsoleToken", "ServerList", "ConfigSchema", "Config", "Ack", "DeviceList", "ConsoleResult", "SupervisorStatus", "ServerStateChanged", "PlayerCount", "LogLine", "Heartbeat", "ServerMetrics" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Hello), global::Fenrania.Protocol.Hello.Parser, new[]{ "ProtocolVersion", "ClientType", "Capabilities", "DeviceId", "MachineName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Welcome), global::Fenrania.Protocol.Welcome.Parser, new[]{ "ProtocolVersion", "Capabilities" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Error), global::Fenrania.Protocol.Error.Parser, new[]{ "Code", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ListServers), global::Fenrania.Protocol.ListServers.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.StartServer), global::Fenrania.Protocol.StartServer.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.StopServer), global::Fenrania.Protocol.StopServer.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SetManaged), global::Fenrania.Protocol.SetManaged.Parser, new[]{ "Id", "Managed" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.GetConfigSchema), global::Fenrania.Protocol.GetConfigSchema.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.GetConfig), global::Fenrania.Protocol.GetConfig.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SetConfig), global::Fenrania.Protocol.SetConfig.Parser, new[]{ "Id", "ValuesJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SubscribeLogs), global::Fenrania.Protocol.SubscribeLogs.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Unsubscribe), global::Fenrania.Protocol.Unsubscribe.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ServerSummary), global::Fenrania.Protocol.ServerSummary.Parser, new[]{ "Id", "Game", "Name", "Installed", "Running", "LanAddress", "PublicAddress", "DnsAddress", "Port", "InstalledBuildId", "LatestBuildId", "UpdateAvailable", "StartedAtUnixMs", "IconAppId", "IconUrl", "HeroUrl", "ConsoleCapability" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ServerList), global::Fenrania.Protocol.ServerList.Parser, new[]{ "Servers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ListDevices), global::Fenrania.Protocol.ListDevices.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SelectDevice), global::Fenrania.Protocol.SelectDevice.Parser, new[]{ "DeviceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.DeviceInfo), global::Fenrania.Protocol.DeviceInfo.Parser, new[]{ "DeviceId", "MachineName", "Online", "LastSeenUnixMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.DeviceList), global::Fenrania.Protocol.DeviceList.Parser, new[]{ "Devices" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ConfigSchema), global::Fenrania.Protocol.ConfigSchema.Parser, new[]{ "Id", "SchemaJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Config), global::Fenrania.Protocol.Config.Parser, new[]{ "Id", "ValuesJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Ack), global::Fenrania.Protocol.Ack.Parser, new[]{ "Ok", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SupervisorStatus), global::Fenrania.Protocol.SupervisorStatus.Parser, new[]{ "Id", "Managed", "Faulted", "CrashCount", "SecondsUntilRestart" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ServerStateChanged), global::Fenrania.Protocol.ServerStateChanged.Parser, new[]{ "Id", "Running" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.PlayerCount), global::Fenrania.Protocol.PlayerCount.Parser, new[]{ "Id", "Current", "Max", "Source" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ServerMetrics), global::Fenrania.Protocol.ServerMetrics.Parser, new[]{ "Id", "CpuPercent", "RamBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.LogLine), global::Fenrania.Protocol.LogLine.Parser, new[]{ "Id", "TsUnixMs", "Level", "Text" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.Heartbeat), global::Fenrania.Protocol.Heartbeat.Parser, new[]{ "TsUnixMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SendConsoleCommand), global::Fenrania.Protocol.SendConsoleCommand.Parser, new[]{ "Id", "Text" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.ConsoleResult), global::Fenrania.Protocol.ConsoleResult.Parser, new[]{ "Id", "Text", "Ok", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.EnableRcon), global::Fenrania.Protocol.EnableRcon.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Fenrania.Protocol.SetConsoleToken), global::Fenrania.Protocol.SetConsoleToken.Parser, new[]{ "Id", "Token" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
