/*
 * Defines small code/label option records, plus a row view model that turns one PersonResponse
 * into precomputed display text and access flags for binding. Every row property is get-only and
 * set once in the constructor, so a row never changes after it is built.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed record RoleOption(string Code, string Label);
public sealed record AccessOption(string Code, string Label);

public sealed record FilterOption(bool OnlyWithAccess, string Label);

/// <summary>
/// The record only stores the async Action alongside its question and button label; nothing here
/// invokes it.
/// </summary>
public sealed record PendingConfirmation(
    string Question,
    string ConfirmLabel,
    Func<Task> Action);

public sealed class PersonRowViewModel
{
    public PersonRowViewModel(PersonResponse person)
    {
        Person = person;
        UserId = person.UserId;
        DisplayName = person.DisplayName;
        Login = person.Login;
        Phone = person.Phone;
        OrganizationWide = person.OrganizationWide;
        RoleText = Labels.Role(person.RoleCode);
        // Only "NONE" clears HasAccess, while IsFixed and IsToday each match one exact code.
        HasAccess = person.Access != "NONE";
        IsFixed = person.Access == "FIXED";
        IsToday = person.Access == "TODAY";
        AccessText = person.Access switch
        {
            "FIXED" => "Fixo",
            "TODAY" => $"Hoje até {Labels.Time(person.AccessEndsAt)}",
            _ => "Sem acesso"
        };
        // Null or empty parts are dropped before joining, so no empty separators appear; e.g.
        // Login null, Phone "123", OrganizationWide true, LastLoginAt null gives "login externo ·
        // 123 · toda a organização".
        DetailsText = string.Join(" · ", new[]
        {
            person.Login is null ? "login externo" : $"login: {person.Login}",
            person.Phone,
            person.OrganizationWide ? "toda a organização" : null,
            person.LastLoginAt is null
                ? null
                : $"último acesso {Labels.DateTime(person.LastLoginAt)}"
        }.Where(p => !string.IsNullOrEmpty(p)));
    }

    public PersonResponse Person { get; }
    public Guid UserId { get; }
    public string DisplayName { get; }
    public string Login { get; }
    public string Phone { get; }
    public bool OrganizationWide { get; }
    public string RoleText { get; }
    public bool HasAccess { get; }
    public bool IsFixed { get; }
    public bool IsToday { get; }
    public string AccessText { get; }
    public string DetailsText { get; }
    /// <summary>
    /// Built from the constructor-time fields, so it matches the visible row text.
    /// </summary>
    public string AccessibleName =>
        $"{DisplayName}, {RoleText}, {AccessText}, {DetailsText}";
}

public sealed record StockActionOption(string Key, string Label);
