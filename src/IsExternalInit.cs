namespace System.Runtime.CompilerServices;

/// <summary>Lets records and init accessors compile for net48, which lacks this marker type.</summary>
internal static class IsExternalInit { }
