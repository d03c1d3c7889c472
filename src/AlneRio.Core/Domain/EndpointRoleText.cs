using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>
/// Teksty interfejsu dopasowujące rolę endpointa bez zmieniania publicznego identyfikatora .NET.
/// </summary>
public static class EndpointRoleText
{
    public static string InlineName(this EndpointRole role) => role == EndpointRole.Source
        ? Strings.Role_Source
        : Strings.Role_Destination;
}
