namespace Calsatix.Nori.Cli.Core.Sandbox;

internal enum HookListingKind
{
    Verified,
    Unreadable,
    NoriHookMissing,
    ForeignHooks,
}
