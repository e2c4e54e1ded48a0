/*
 * Enums for whether a tab is individual or group, and open or closed.
 */
namespace Solretor.Api.Modules.Service;

public enum TabKind { Individual, Group }

public enum TabStatus { Open, Closed }
