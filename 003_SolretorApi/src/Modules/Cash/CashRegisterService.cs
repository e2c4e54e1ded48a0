using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Backup;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Cash;

/// <summary>
/// The cash workflow: registers, openings, movements, counts and closings.
///
/// A session is opened with a float. Every later movement is recorded with its sign applied
/// once, at the door, so the drawer balance is a sum of the ledger rather than a mutable total.
/// Closing records what each payment method was actually worth, compares it against the
/// expected total and refuses a divergent close that carries no justification.
/// </summary>
public sealed class CashRegisterService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    OutboxWriter outbox,
    AuditWriter audit,
    PrintQueue print,
    LicenseGate license,
    PaymentCategoryService categories,
    BackupService backups,
    TimeProvider time)
{
    public const string Aggregate = "CashSession";

    private const string ForUpdate = "for update";
    private const string ForShare = "for share";

    public async Task<IReadOnlyList<CashRegisterResponse>> ListRegistersAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var registers = await db.CashRegisters
            .AsNoTracking()
            .Where(r => r.RestaurantUnitId == unitId)
            .OrderBy(r => r.Code)
            .ToListAsync(ct);

        // The session open on each register, if any. There is at most one; read it in a single
        // query rather than once per register.
        var open = await db.CashSessions
            .AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId && s.Status == CashSessionStatus.Open)
            .ToDictionaryAsync(s => s.CashRegisterId, s => s.Id, ct);

        return registers
            .Select(r => new CashRegisterResponse(
                r.Id, r.Code, r.Name, r.Active,
                open.TryGetValue(r.Id, out var sessionId) ? sessionId : null))
            .ToList();
    }

    public Task<CashRegisterResponse> CreateRegisterAsync(CashRegisterRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var register = new CashRegister
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId,
                Code = request.Code.Trim(),
                Name = request.Name.Trim(),
                CreatedAt = time.GetUtcNow()
            };
            db.CashRegisters.Add(register);
            audit.Record("CREATE", "CashRegister", register.Id, after: new
            {
                register.Code,
                register.Name
            });
            await db.SaveChangesAsync(token);
            return new CashRegisterResponse(register.Id, register.Code, register.Name, register.Active, null);
        }, ct);

    public Task<CashSessionResponse> OpenSessionAsync(OpenCashSessionRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            license.EnsureCanStartNewWork();

            var register = await db.CashRegisters.FirstOrDefaultAsync(r => r.Id == request.CashRegisterId!.Value, token)
                           ?? throw NotFoundException.Of("Caixa", request.CashRegisterId!.Value);
            tenant.RequireSameOrganization(register.OrganizationId);
            tenant.RequireSameUnit(register.RestaurantUnitId);

            if (!register.Active)
            {
                throw new BusinessRuleException($"O caixa {register.Name} está inativo.");
            }

            // Only one turn per register may be open. Without this guard a cashier could open
            // a second drawer over the first and the two would settle against one another.
            var alreadyOpen = await db.CashSessions
                .AnyAsync(s => s.CashRegisterId == register.Id && s.Status == CashSessionStatus.Open, token);
            if (alreadyOpen)
            {
                throw new ConflictException("cash_session_already_open", "Já existe um turno aberto neste caixa.");
            }

            var session = new CashSession
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = register.OrganizationId,
                RestaurantUnitId = register.RestaurantUnitId,
                CashRegisterId = register.Id,
                OpeningBalanceCents = request.OpeningBalanceCents,
                OpenedByUserId = tenant.UserId,
                OpenedAt = time.GetUtcNow(),
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
            };
            db.CashSessions.Add(session);

            // A zero float writes no movement, so an empty drawer starts with an empty ledger and
            // still sums to 0.
            if (request.OpeningBalanceCents > 0)
            {
                AddMovement(session, CashMovementKind.Opening, request.OpeningBalanceCents, null, "Saldo inicial");
            }

            audit.Record("CASH_MOVEMENT", Aggregate, session.Id, reason: "open",
                after: new { session.OpeningBalanceCents });
            Publish(session, "cash_session.opened");

            await db.SaveChangesAsync(token);
            return await ToResponseAsync(session, token);
        }, ct);

    public Task<CashSessionResponse> MovementAsync(Guid sessionId, CashMovementRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var kind = WireEnum.Parse<CashMovementKind>(request.Kind);
            // These kinds are written only by the payment flow through AddMovement with a payment
            // id; letting them through here would add cash with no payment behind it.
            if (kind is CashMovementKind.Payment or CashMovementKind.Refund or CashMovementKind.ServiceFee)
            {
                throw new BusinessRuleException("Pagamentos, estornos e acertos de taxa geram seus próprios movimentos.");
            }

            // A share lock lets several movements run at once on the same session while still
            // blocking the update lock a close takes, so no movement lands after the expected
            // balance was summed.
            var session = await LoadOpenAsync(sessionId, ForShare, token);
            // The sign is applied here and only here: a withdrawal of 500 is stored as -500, every
            // other manual kind keeps its positive amount, and balances are plain sums of
            // AmountCents.
            var signed = kind == CashMovementKind.Withdrawal
                ? -request.AmountCents
                : request.AmountCents;
            var reason = request.Reason.Trim();

            AddMovement(session, kind, signed, null, reason);
            audit.Record("CASH_MOVEMENT", Aggregate, session.Id, reason: reason,
                after: new { Kind = WireEnum.ToWire(kind), AmountCents = signed });
            Publish(session, "cash_session.movement");

            // Saved before the response reads the ledger back, so it includes this movement.
            await db.SaveChangesAsync(token);
            return await ToResponseAsync(session, token);
        }, ct);

    public async Task<CashSessionResponse> CloseAsync(Guid sessionId, CloseCashSessionRequest request, CancellationToken ct)
    {
        var response = await CloseCommittedAsync(sessionId, request, ct);
        // Requested only after the close transaction has returned, so a failing close never
        // triggers a backup, and a backup request cannot roll the close back.
        backups.Request("fechamento-caixa");
        return response;
    }

    private Task<CashSessionResponse> CloseCommittedAsync(Guid sessionId, CloseCashSessionRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var session = await LoadOpenAsync(sessionId, ForUpdate, token);
            // The session row is locked for update before the ledger is summed, so a movement
            // taken under the share lock in MovementAsync has to wait for this close and then
            // finds the session closed.
            var expected = await ExpectedBalanceAsync(session.Id, token);
            var conference = await ExpectedConferenceAsync(session, expected, token);

            // Index every counted amount by the category it belongs to. Two methods can accept
            // the same category (one bank machine, two aliases), so the key is the row, not the
            // wire method. A repeated count for a category replaces the earlier one.
            var counted = new Dictionary<Guid, (PaymentCategory Category, long CountedCents)>();
            foreach (var entry in request.Counts ?? [])
            {
                var method = WireEnum.Parse<PaymentMethod>(entry.Method);
                // Courtesy is never counted; any amount sent for it is dropped and it gets no row.
                if (PaymentMethodRules.IsCourtesy(method))
                {
                    continue;
                }

                // An explicit category must be one of the unit's; without one the count falls to
                // the seeded category of its method, which must exist or SystemOf throws.
                var category = entry.CategoryId is { } id
                    ? conference.Categories.FirstOrDefault(c => c.Id == id)
                      ?? throw NotFoundException.Of("Forma de pagamento", id)
                    : conference.SystemOf(method);
                // A category picked by id can belong to another method; counting card money
                // against a cash category would move money between methods in the report.
                if (category.Method != method)
                {
                    throw new BusinessRuleException("payment_category_mismatch",
                        $"{category.Name} não é uma forma de pagamento deste tipo.");
                }

                // Keyed by category id, so a category sent twice keeps only its last count, and
                // one row per category is ever written.
                counted[category.Id] = (category, entry.CountedCents);
            }

            // The drawer is what the cashier handed over.
            var cash = conference.SystemOf(PaymentMethod.Cash);
            // Assigned after the loop, so a Cash entry in request.Counts is always replaced by
            // CountedBalanceCents; the drawer figure is the only cash count that reaches a row.
            counted[cash.Id] = (cash, request.CountedBalanceCents);

            // One row per counted category, so a closing report shows exactly what was expected,
            // what was counted and why the two differ.
            var rows = counted.Values
                .OrderBy(c => c.Category.DisplayOrder)
                .ThenBy(c => c.Category.Name)
                .Select(c =>
                {
                    var expectedCents = conference.ExpectedOf(c.Category.Id);
                    return new CashSessionCount
                    {
                        Id = Guid.CreateVersion7(),
                        OrganizationId = session.OrganizationId,
                        CashSessionId = session.Id,
                        Method = c.Category.Method,
                        PaymentCategoryId = c.Category.Id,
                        ExpectedCents = expectedCents,
                        CountedCents = c.CountedCents,
                        DifferenceCents = Money.OfCents(c.CountedCents).Minus(Money.OfCents(expectedCents)).Cents
                    };
                })
                .ToList();

            var notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
            if (rows.Any(r => r.DifferenceCents != 0) && notes is null)
            {
                // Any non-zero row blocks the close without notes, not only a drawer mismatch: a
                // card category counted 100 short needs a justification even when the cash drawer
                // matches exactly.
                throw new BusinessRuleException(
                    "divergence_requires_justification",
                    "O caixa tem divergência: informe a justificativa antes de fechar.");
            }

            db.CashSessionCounts.AddRange(rows);

            // Sum of every row's difference, drawer included. Example: drawer short 200 and a card
            // category over 50 gives -150, while session.DifferenceCents holds only the drawer's
            // -200.
            var total = rows.Aggregate(Money.Zero, (total, r) => total.Plus(Money.OfCents(r.DifferenceCents)));

            // The drawer still keeps its own expected and counted balances, so reports that are
            // about the drawer and nothing else read exactly as they always did.
            session.ExpectedBalanceCents = expected;
            session.CountedBalanceCents = request.CountedBalanceCents;
            // Counted minus expected: counting 9 800 against an expected 10 000 stores -200, so a
            // shortfall is negative and a surplus positive.
            session.DifferenceCents = Money.OfCents(request.CountedBalanceCents).Minus(Money.OfCents(expected)).Cents;
            session.Status = CashSessionStatus.Closed;
            session.ClosedAt = time.GetUtcNow();
            session.ClosedByUserId = tenant.UserId;
            if (notes is not null)
            {
                session.Notes = notes;
            }
            var after = new Dictionary<string, object?>
            {
                ["countedBalanceCents"] = session.CountedBalanceCents,
                ["differenceCents"] = session.DifferenceCents,
                ["totalDifferenceCents"] = total.Cents
            };
            foreach (var row in rows)
            {
                // Every row came from a value of counted, so its category id is always a key
                // there; the key names method and category so two categories of one method get
                // separate entries.
                var name = counted[row.PaymentCategoryId!.Value].Category.Name;
                after[$"difference.{WireEnum.ToWire(row.Method)}.{name}"] = row.DifferenceCents;
            }

            audit.Record("CLOSE", Aggregate, session.Id, reason: notes, before: new { ExpectedBalanceCents = expected },
                after: after);
            Publish(session, "cash_session.closed");

            // Saved before the response reads the counts back, so the conference holds them.
            await db.SaveChangesAsync(token);
            var response = await ToResponseAsync(session, token);

            // The cashier gets a copy of the count at the moment the turn closes, in the same
            // transaction as the close itself — a print that cannot be queued does not leave a
            // closed drawer with no record of it.
            await print.EnqueueAsync(
                session.OrganizationId,
                session.RestaurantUnitId,
                PrintDocumentType.CashReport,
                stationCode: null,
                Aggregate,
                session.Id,
                new
                {
                    CashRegisterName = response.CashRegisterName,
                    OpenedAt = response.OpenedAt,
                    ClosedAt = response.ClosedAt,
                    OpeningBalanceCents = response.OpeningBalanceCents,
                    ExpectedBalanceCents = response.ExpectedBalanceCents,
                    CountedBalanceCents = response.CountedBalanceCents,
                    DifferenceCents = response.DifferenceCents,
                    TotalDifferenceCents = response.TotalDifferenceCents,
                    SalesCents = response.SalesCents,
                    ClosedBillsCount = response.ClosedBillsCount,
                    Conference = response.Conference,
                    Notes = response.Notes
                },
                token,
                session.CashRegisterId);

            Telemetry.CashSessionsClosed.Add(1);
            return response;
        }, ct);

    /// <summary>
    /// The business's own conference against one session: the methods it accepts, what it expects
    /// each to be worth and what was courtesy. Built once per close rather than loaded again per
    /// counted method.
    /// </summary>
    private sealed record ExpectedConference(
        IReadOnlyList<PaymentCategory> Categories,
        IReadOnlyDictionary<Guid, long> Expected,
        long CourtesyCents)
    {
        public long ExpectedOf(Guid categoryId) => Expected.GetValueOrDefault(categoryId);

        public PaymentCategory SystemOf(PaymentMethod method) =>
            Categories.Single(c => c.System && c.Method == method);

        /// Every category worth putting on the close screen: everything that is active, plus
        /// anything carrying money this session so a deactivated method is still answered for.
        public IEnumerable<ConferenceLine> OpenLines() =>
            Categories
                .Where(c => !PaymentMethodRules.IsCourtesy(c.Method)
                            && (c.Active || ExpectedOf(c.Id) != 0))
                .Select(c => new ConferenceLine(
                    WireEnum.ToWire(c.Method), ExpectedOf(c.Id), null, null,
                    c.Id, c.Name, true));

        /// Courtesy is reported but never asked for.
        public ConferenceLine CourtesyLine() => new(
            WireEnum.ToWire(PaymentMethod.Courtesy), CourtesyCents, null, null,
            SystemOf(PaymentMethod.Courtesy).Id, SystemOf(PaymentMethod.Courtesy).Name, Countable: false);
    }

    /// <summary>
    /// Resolves which session a request acts on: the given one, which must be open, or else the
    /// unit's single open session.
    /// </summary>
    public async Task<CashSession> RequireOpenSessionAsync(Guid? cashSessionId, CancellationToken ct)
    {
        // With an id, that exact session is locked and must belong to this tenant; without one,
        // the unit's earliest open session is used or the request fails.
        var session = cashSessionId is { } id
            ? await LockAsync(id, ForShare, ct) ?? throw NotFoundException.Of("Turno de caixa", id)
            : await LockOpenOfUnitAsync(ct) ?? throw new BusinessRuleException(
                "no_open_cash_session", "Esta operação exige um turno de caixa aberto.");

        tenant.RequireSameOrganization(session.OrganizationId);
        tenant.RequireSameUnit(session.RestaurantUnitId);

        if (session.Status != CashSessionStatus.Open)
        {
            throw new ConflictException("O turno de caixa está fechado.");
        }

        return session;
    }

    /// <summary>
    /// The unit's open session when there is one, without requiring one. Used where a movement
    /// may or may not belong to a session.
    /// </summary>
    public async Task<CashSession?> FindOpenSessionAsync(Guid? cashSessionId, CancellationToken ct) =>
        cashSessionId is null ? await LockOpenOfUnitAsync(ct) : (await RequireOpenSessionAsync(cashSessionId, ct));

    public Task<CashSession?> OpenOfUnitAsync(Guid unitId, CancellationToken ct) =>
        db.CashSessions.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId && s.Status == CashSessionStatus.Open)
            .OrderBy(s => s.OpenedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The register a cash movement belongs to, when it belongs to a session.
    /// </summary>
    public Task<Guid?> RegisterOfSessionAsync(Guid? cashSessionId, CancellationToken ct)
    {
        if (cashSessionId is not { } id)
        {
            return Task.FromResult<Guid?>(null);
        }

        return db.CashSessions.AsNoTracking()
            .Where(s => s.Id == id)
            .Select(s => (Guid?)s.CashRegisterId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// The register of the newest open session the current operator opened in the unit, for a
    /// movement that has no session.
    /// </summary>
    public Task<Guid?> RegisterOfCurrentOperatorAsync(CancellationToken ct) =>
        db.CashSessions.AsNoTracking()
            .Where(s => s.RestaurantUnitId == tenant.UnitId
                        && s.Status == CashSessionStatus.Open
                        && s.OpenedByUserId == tenant.UserId)
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => (Guid?)s.CashRegisterId)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Only adds to the change tracker; the caller's save writes it. signedAmount must already
    /// carry its sign.
    /// </summary>
    public void AddMovement(CashSession session, CashMovementKind kind, long signedAmount, Guid? paymentId,
        string? reason) => db.CashMovements.Add(new CashMovement
    {
        Id = Guid.CreateVersion7(),
        OrganizationId = session.OrganizationId,
        CashSessionId = session.Id,
        Kind = kind,
        AmountCents = signedAmount,
        PaymentId = paymentId,
        Reason = reason,
        CreatedByUserId = tenant.UserId,
        CreatedAt = time.GetUtcNow()
    });

    public async Task<CashSessionResponse> GetAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await db.CashSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct)
                      ?? throw NotFoundException.Of("Turno de caixa", sessionId);
        tenant.RequireSameOrganization(session.OrganizationId);
        tenant.RequireSameUnit(session.RestaurantUnitId);

        return await ToResponseAsync(session, ct);
    }

    public async Task<CashSessionResponse> CurrentAsync(CancellationToken ct)
    {
        var session = await OpenOfUnitAsync(tenant.UnitId, ct)
                      ?? throw new NotFoundException("Nenhum turno de caixa aberto nesta unidade.");
        return await ToResponseAsync(session, ct);
    }

    private async Task<CashSession> LoadOpenAsync(Guid sessionId, string lockClause, CancellationToken ct)
    {
        var session = await LockAsync(sessionId, lockClause, ct)
                      ?? throw NotFoundException.Of("Turno de caixa", sessionId);
        tenant.RequireSameOrganization(session.OrganizationId);
        tenant.RequireSameUnit(session.RestaurantUnitId);

        if (session.Status != CashSessionStatus.Open)
        {
            throw new ConflictException("O turno de caixa está fechado.");
        }

        return session;
    }

    private async Task<CashSession?> LockAsync(Guid sessionId, string lockClause, CancellationToken ct)
    {
        // Both branches are written out in full because the lock clause cannot be a FromSql
        // parameter; interpolated values become parameters, keywords would not.
        var rows = lockClause == ForUpdate
            ? await db.CashSessions.FromSql($"select * from cash_session where id = {sessionId} for update").ToListAsync(ct)
            : await db.CashSessions.FromSql($"select * from cash_session where id = {sessionId} for share").ToListAsync(ct);
        return rows.SingleOrDefault();
    }

    private async Task<CashSession?> LockOpenOfUnitAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;

        // Takes the earliest open session of the unit when several are open, matching
        // OpenOfUnitAsync, and share-locks it for the caller's transaction.
        var rows = await db.CashSessions
            .FromSql($"select * from cash_session where restaurant_unit_id = {unitId} and status = 'OPEN' order by opened_at limit 1 for share")
            .ToListAsync(ct);
        return rows.SingleOrDefault();
    }

    /// <summary>
    /// The drawer the session settles against: the sum of every signed cash movement. The balance
    /// is recomputed from the ledger rather than read back from the session, so it is
    /// authoritative in the moment the cashier confirms.
    /// </summary>
    private async Task<long> ExpectedBalanceAsync(Guid sessionId, CancellationToken ct)
    {
        // Everything this transaction wrote must be on disk before the ledger is read back.
        await db.SaveChangesAsync(ct);

        var movements = await db.CashMovements.AsNoTracking()
            .Where(m => m.CashSessionId == sessionId)
            .Select(m => m.AmountCents)
            .ToListAsync(ct);

        return movements.Aggregate(Money.Zero, (total, amount) => total.Plus(Money.OfCents(amount))).Cents;
    }

    /// <summary>
    /// What the session is expected to be worth, in the business's own terms. A drawer keeps cash
    /// only, so every charge that does not go through the drawer is spread over the categories of
    /// its method; a payment with no category takes the category the system seeded behind its
    /// method. Courtesy is summed separately, because no category can ask for it.
    /// </summary>
    private async Task<ExpectedConference> ExpectedConferenceAsync(CashSession session, long drawer, CancellationToken ct)
    {
        // Seeds the system categories first, so the SystemOf and systemOf lookups below find one
        // per method.
        await categories.EnsureSystemAsync(session.OrganizationId, session.RestaurantUnitId, ct);
        var unitCategories = await categories.ForUnitAsync(session.RestaurantUnitId, ct);
        var systemOf = unitCategories.Where(c => c.System).ToDictionary(c => c.Method, c => c.Id);

        // The cash category starts at the drawer total, which already includes the opening float
        // and every manual movement, not just cash sales.
        var expected = new Dictionary<Guid, Money> { [systemOf[PaymentMethod.Cash]] = Money.OfCents(drawer) };
        var courtesy = Money.Zero;

        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.CashSessionId == session.Id
                        && p.Status != PaymentStatus.Voided)
            .ToListAsync(ct);
        // Drawer-affecting payments are skipped because their money already reached the ledger as
        // movements; adding them again would count cash twice.
        foreach (var payment in payments.Where(p => !PaymentMethodRules.AffectsCashDrawer(p.Method)))
        {
            if (PaymentMethodRules.IsCourtesy(payment.Method))
            {
                courtesy = courtesy.Plus(Money.OfCents(payment.NetCents));
                continue;
            }

            // A payment with no category of its own falls on the seeded one of its method; if none
            // was seeded for that method this lookup throws.
            var category = payment.PaymentCategoryId ?? systemOf[payment.Method];
            expected[category] = expected.GetValueOrDefault(category, Money.Zero).Plus(Money.OfCents(payment.NetCents));
        }

        return new ExpectedConference(unitCategories, expected.ToDictionary(e => e.Key, e => e.Value.Cents), courtesy.Cents);
    }

    private void Publish(CashSession session, string eventType) => outbox.Record(
        session.OrganizationId,
        session.RestaurantUnitId,
        Aggregate,
        session.Id,
        eventType,
        new { SessionId = session.Id, Status = WireEnum.ToWire(session.Status) });

    public async Task<CashSessionResponse> ToResponseAsync(CashSession session, CancellationToken ct)
    {
        // While open the conference is the movements themselves and their per-category sums; at
        // close it is what was counted, against what was expected.
        var movements = await db.CashMovements.AsNoTracking()
            .Where(m => m.CashSessionId == session.Id)
            .OrderBy(m => m.CreatedAt)
            .ThenBy(m => m.Id)
            .ToListAsync(ct);

        // A closed session has its expected balance frozen at close; an open one sums the ledger
        // each time, so later rows do not change a closed report.
        var expected = session.ExpectedBalanceCents ?? movements.Aggregate(Money.Zero,
            (total, m) => total.Plus(Money.OfCents(m.AmountCents))).Cents;

        // FirstAsync throws if the register row is gone; every session is expected to point at an
        // existing register.
        var registerName = await db.CashRegisters.AsNoTracking()
            .Where(r => r.Id == session.CashRegisterId)
            .Select(r => r.Name)
            .FirstAsync(ct);

        long? totalDifferenceCents = null;
        IReadOnlyList<ConferenceLine> conference;
        if (session.Status == CashSessionStatus.Closed)
        {
            var affordance = await ExpectedConferenceAsync(session, expected, ct);

            var counts = await db.CashSessionCounts.AsNoTracking()
                .Where(c => c.CashSessionId == session.Id)
                .ToListAsync(ct);
            var order = affordance.Categories.Select((c, index) => (c.Id, index))
                .ToDictionary(x => x.Id, x => x.index);
            var lines = new List<ConferenceLine>();
            // Counts follow the unit's category order; a count whose category is missing or no
            // longer listed goes last, then by method.
            foreach (var row in counts.OrderBy(c => c.PaymentCategoryId is { } id ? order.GetValueOrDefault(id, int.MaxValue) : int.MaxValue)
                .ThenBy(c => c.Method))
            {
                var category = affordance.Categories.FirstOrDefault(c => c.Id == row.PaymentCategoryId);
                lines.Add(new ConferenceLine(WireEnum.ToWire(row.Method), row.ExpectedCents, row.CountedCents,
                    row.DifferenceCents, category?.Id, category?.Name, Countable: true));
            }
            totalDifferenceCents = counts
                .Aggregate(Money.Zero, (total, c) => total.Plus(Money.OfCents(c.DifferenceCents)))
                .Cents;
            conference = lines;
        }
        else
        {
            // Nothing is counted until the end, so the conference is the business's own accepted
            // methods at what each is expected to be worth, with no stored counts and no total.
            // Courtesy is informational: it appears only when there is some to report.
            var affordance = await ExpectedConferenceAsync(session, expected, ct);

            var lines = affordance.OpenLines().ToList();
            // Courtesy is listed only when above zero, so a turn without courtesy shows no empty
            // line.
            if (affordance.CourtesyCents > 0)
            {
                lines.Add(affordance.CourtesyLine());
            }
            conference = lines;
        }

        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.CashSessionId == session.Id && p.Status != PaymentStatus.Voided)
            .ToListAsync(ct);
        var sales = payments.Aggregate(Money.Zero, (total, p) => total.Plus(Money.OfCents(p.NetCents))).Cents;

        // Bills do not own a CashSessionId; a bill is in this session when it has money charged
        // inside it. A bill with none - an empty one parked and left - is not yet anywhere, so it
        // is counted by where it gets charged, not by which session happened to be open.
        var closedBills = await db.Bills.AsNoTracking()
            .Where(b => b.Status == BillStatus.Closed
                        && db.Payments.Any(p => p.BillId == b.Id && p.CashSessionId == session.Id))
            .CountAsync(ct);

        return new CashSessionResponse(
            session.Id,
            session.CashRegisterId,
            registerName,
            WireEnum.ToWire(session.Status),
            session.OpeningBalanceCents,
            expected,
            session.CountedBalanceCents,
            session.DifferenceCents,
            totalDifferenceCents,
            sales,
            closedBills,
            session.OpenedAt,
            session.ClosedAt,
            session.Notes,
            movements.Select(m => new CashMovementResponse(
                m.Id, WireEnum.ToWire(m.Kind), m.AmountCents, m.PaymentId, m.Reason, m.CreatedAt)).ToList(),
            conference);
    }
}
