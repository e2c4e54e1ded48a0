namespace Solretor.Api.Modules.Ordering;

/// <summary>Status do pedido.</summary>
public enum OrderStatus { Draft, Submitted, InPreparation, Ready, Delivered, Cancelled }
