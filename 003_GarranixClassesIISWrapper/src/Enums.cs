/*
 * IIS setting values for authentication, access, SSL, pools and WebDAV, plus RuleSet, which
 * Tools.CreateRuleSet turns into IP rules. The Flags enums combine by bitwise OR.
 * WaVirtualDir.SetAccess tests AuthFlags bit by bit and writes AccessFlags to IIS as its int.
 */
using System;

namespace Garranix.Classes.IIS.Wrapper
{
    // Numbered as IIS numbers them, because setup scripts pass them to RSDIIS as plain ints.

    [Flags]
    public enum AuthFlags
    {
        Anonymous = 1,
        Basic = 2
    }

    [Flags]
    public enum AccessFlags
    {
        AccessRead = 1,
        AccessWrite = 2,
        AccessScript = 0x200
    }

    [Flags]
    public enum AccessSSLFlagsEnum
    {
        None = 0,
        Ssl = 8
    }

    public enum AppIsolated
    {
        PooledProcess = 2
    }

    public enum AppPoolIdentity
    {
        LocalSystem = 0,
        ApplicationPoolIdentity = 4
    }

    public enum ManagedPipelineMode
    {
        Integrated = 0
    }

    [Flags]
    public enum WebDAVAccess
    {
        Read = 1,
        Write = 2,
        Source = 16
    }

    public enum RuleSet
    {
        AllowOnlyLan,
        AllowWan
    }
}
