/*
 * Checks that request validation accepts only the exact wire constants, and how Money rounds,
 * splits and displays amounts.
 */
using System.ComponentModel.DataAnnotations;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Tests.Libraries;

public class ContractsAndMoneyTests
{
    /// <summary>
    /// Runs every DataAnnotations attribute on every property, not only Required ones, and collects
    /// no results.
    /// </summary>
    private static bool Valid(object request) =>
        Validator.TryValidateObject(request, new ValidationContext(request), [], validateAllProperties: true);

    [Fact]
    public void Wire_values_accept_only_the_exact_constants()
    {
        Assert.True(Valid(new RegisterPaymentRequest("CASH", 100)));
        Assert.False(Valid(new RegisterPaymentRequest("cash", 100)));
        Assert.True(Valid(new OpenSessionRequest(null, null, 2, null, null)));
    }

    [Fact]
    public void Money_rounds_half_away_from_zero_and_splits_back_to_the_whole()
    {
        // 5 × 1/2 = 2.5 rounds to 3, and −2.5 rounds to −3.
        Assert.Equal(3, Money.OfCents(5).Proportion(1, 2).Cents);
        Assert.Equal(-3, Money.OfCents(-5).Proportion(1, 2).Cents);
        Assert.Equal(1, Money.OfCents(5).ApplyRate(0.1m).Cents);
        // 100 / 3 leaves one cent over, and it goes to the first part.
        Assert.Equal([34, 33, 33], Money.OfCents(100).SplitEvenly(3));
        Assert.Equal("R$ 1.234,56", Money.OfCents(123456).Display());
    }
}
