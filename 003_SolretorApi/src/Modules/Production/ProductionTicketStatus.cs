/*
 * Enum for the production ticket states, from pending through ready or cancelled.
 */
namespace Solretor.Api.Modules.Production;

public enum ProductionTicketStatus { Pending, InPreparation, Ready, Cancelled }
