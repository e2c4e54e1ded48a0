/*
 * Defines the platform's domain exceptions. Each one pairs a machine-readable Code with an
 * HTTP-style Status number that the abstract base exposes. Each subclass fixes its own status,
 * from 400 to 423, and supplies a default code where one makes sense.
 */
using System.Collections.Generic;
using Solretor.Contracts;

namespace Solretor.ServiceDefaults;

// Catálogo de erros de domínio da plataforma.
public abstract class DomainException : Exception
{
    protected DomainException(string code, string message, int status) : base(message)
    {
        Code = code;
        Status = status;
    }

    public string Code { get; }
    public int Status { get; }
}

// Regras de negócio que cruzam campos: erro de domínio 422.
public sealed class BusinessRuleException(string code, string message)
    : DomainException(code, message, 422)
{
    public BusinessRuleException(string message) : this("business_rule_violation", message) { }
}

public sealed class NotFoundException : DomainException
{
    public NotFoundException(string code, string message) : base(code, message, 404) { }
    public NotFoundException(string message) : this("not_found", message) { }
    /// <summary>
    /// For example, Of("Order", 7) gives the message "Order não encontrado: 7" with code
    /// "not_found" and status 404.
    /// </summary>
    public static NotFoundException Of(string entity, object id) => new($"{entity} não encontrado: {id}");
}

public sealed class ConflictException : DomainException
{
    public ConflictException(string code, string message) : base(code, message, 409) { }
    public ConflictException(string message) : this("conflict", message) { }
}

/// <summary>
/// Access denial always uses the code "access_denied". ForbiddenOperationException shares status
/// 403 but lets the caller choose the code.
/// </summary>
public sealed class AccessDeniedException(string message) : DomainException("access_denied", message, 403);

/// <summary>
/// The code defaults to "unauthenticated" when omitted. The status is 401 either way.
/// </summary>
public sealed class UnauthorizedException(string message, string code = "unauthenticated")
    : DomainException(code, message, 401);

public sealed class ForbiddenOperationException(string code, string message)
    : DomainException(code, message, 403);

/// <summary>
/// Status 423, with a code supplied by the caller.
/// </summary>
public sealed class LockedException(string code, string message) : DomainException(code, message, 423);

// Validação de FORMA na borda (campo obrigatório ausente, tipo errado) — 400.
public sealed class RequestValidationException(IReadOnlyList<FieldViolation> violations)
    : DomainException("validation_failed", "A requisição tem campos inválidos.", 400)
{
    /// <summary>
    /// Carries the per-field details. The code "validation_failed" and the message are the same for
    /// every instance.
    /// </summary>
    public IReadOnlyList<FieldViolation> Violations { get; } = violations;
}
