namespace LanteLin.Contracts;

/// <summary>Marks a request record that carries the settings password.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AttachesAuthorizationPasswordAttribute : Attribute
{
}
