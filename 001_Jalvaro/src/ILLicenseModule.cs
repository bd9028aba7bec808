#region Using Directives


#endregion Using Directives

/// <summary>
/// Declares no members.
/// </summary>
internal class ILLicenseModule
{
}
