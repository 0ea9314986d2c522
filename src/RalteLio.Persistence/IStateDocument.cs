namespace RalteLio.Persistence;

/// <summary>A document kept by <see cref="StateStore"/>; checked on every load and save.</summary>
public interface IStateDocument
{
    /// <summary>Throws when the document must not be loaded or saved.</summary>
    void Validate();
}
