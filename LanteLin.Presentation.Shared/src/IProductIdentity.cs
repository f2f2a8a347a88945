namespace LanteLin.Presentation.Shared;

/// <summary>
/// Who the running desktop product is: a lowercase machine key and the name shown in titles.
/// </summary>
public interface IProductIdentity
{
    string ProductId { get; }

    string DisplayName { get; }
}
