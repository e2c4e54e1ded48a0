/*
 * Read-only record returning a floor level's id, name, sort position and active flag.
 */
namespace Solretor.Contracts;

public sealed record FloorLevelResponse(Guid Id, string Name, int DisplayOrder, bool Active);
