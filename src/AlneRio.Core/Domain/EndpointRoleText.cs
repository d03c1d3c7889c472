using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// Interface text naming an endpoint's role, without changing the role's public .NET identifier.
/// </summary>
public static class EndpointRoleText
{
    /// <summary>
    /// Any role other than Source is named as the destination.
    /// </summary>
    public static string InlineName(this EndpointRole role) => role == EndpointRole.Source
        ? Strings.Role_Source
        : Strings.Role_Destination;
}
