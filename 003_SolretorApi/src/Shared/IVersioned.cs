namespace Solretor.Api.Shared;

/// <summary>Entidade com versão para controle de concorrência.</summary>
public interface IVersioned
{
    /// <summary>
    /// Concurrency token: an update is expected to check the stored version and move it forward, so
    /// two edits to the same entity cannot both win.
    /// </summary>
    long Version { get; set; }
}
