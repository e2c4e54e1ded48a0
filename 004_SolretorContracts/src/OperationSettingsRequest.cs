using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>Body for PUT <c>.../settings/operation</c> — the whole settings slice.</summary>
public sealed record OperationSettingsRequest(
    [property: Required] [property: Range(1, 240)] int? ProductionSlaMinutes,
    [property: Required] bool? ShowTableValues,
    [property: MaxLength(10)] [property: WireValues(typeof(KitchenNotices))] string? KitchenNotice = null,
    [property: Range(typeof(decimal), "0", "1")] decimal? ServiceFeeRate = null);
