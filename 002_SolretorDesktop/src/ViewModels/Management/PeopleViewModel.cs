using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

// Register a person with a login, or grant an existing person access to this unit. Authorisation is membership-centric: a
// person exists once for the organisation and `Grant` grants their membership in this unit. Access is the gate — `NONE`
// keeps them registered but able to enter nowhere.
public sealed partial class PeopleViewModel : ViewModelBase, IPageViewModel
   {
      // The UI refuses a short password before the request leaves.
      public const int MinPasswordLength = 8;

      private readonly List<PersonRowViewModel> _all = new();
      private readonly ApiClient _api;
      private readonly UserContext _context;

      public PeopleViewModel(ApiClient api, UserContext context)
      {
         _api = api;
         _context = context;
         var roles = new List<RoleOption>
         {
            new("WAITER", "Garçom"),
            new("WAITER_CASHIER", "Garçom com recebimento"),
            new("CASHIER", "Caixa"),
            new("KITCHEN", "Cozinha"),
            new("MANAGER", "Gerente")
         };
         // UnitRoles is copied before OWNER can be added below, so it never contains OWNER, even
         // when the current user is an owner.
         UnitRoles = roles.ToArray();

         // OWNER is offered only to a caller who is an owner. For everyone else, Roles and
         // UnitRoles hold the same five roles.
         if (context.IsOwner) roles.Add(new RoleOption("OWNER", "Proprietário"));
         Roles = roles;
         SelectedRole = Roles[0];
         NewAccess = AccessOptions[0];
         AccessRole = UnitRoles[0];
         Filter = Filters[0];
         NewDisplayName = string.Empty;
         NewPhone = string.Empty;
         NewLogin = string.Empty;
         NewPassword = string.Empty;
         EditName = string.Empty;
         EditPhone = string.Empty;
         ResetPassword = string.Empty;
      }

      public ObservableCollection<PersonRowViewModel> Members { get; } = new();
      public IReadOnlyList<RoleOption> Roles { get; }
      // Every role but OWNER: owner is granted organisation-wide, so a per-unit grant can never choose it. Choosing it in
      // Roles only switches the register action to the organisation grant.
      public IReadOnlyList<RoleOption> UnitRoles { get; }

      public string Title => "Pessoas";

      [ObservableProperty]
      [NotifyPropertyChangedFor(nameof(IsOwnerRole))]
      private RoleOption selectedRole = null!;

      // How long the person holds that role in this unit. Required: FIXED does not expire, TODAY does at the end of today.
      [ObservableProperty]
      private AccessOption newAccess;

      [ObservableProperty]
      [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
      private string newDisplayName;

      [ObservableProperty]
      private string newPhone;

      [ObservableProperty]
      [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
      private string newLogin;

      [ObservableProperty]
      [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
      private string newPassword;

      public bool IsOwnerRole => SelectedRole.Code == "OWNER";

      // Client-side enablement only: the API revalidates every field (unknown role, malformed phone, short password).
      private bool CanRegister() => !string.IsNullOrWhiteSpace(NewDisplayName)
                                    && !string.IsNullOrWhiteSpace(NewLogin) && !string.IsNullOrEmpty(NewPassword);

      [RelayCommand(CanExecute = nameof(CanRegister))]
      private async Task RegisterAsync()
      {
         // CanRegister only checks that a password was typed. The length rule is enforced here,
         // and a short password keeps the form filled so it can be corrected.
         if (NewPassword.Length < MinPasswordLength)
         {
            ErrorMessage = $"A senha inicial precisa ter pelo menos {MinPasswordLength} caracteres.";
            return;
         }

         string? created = null;
         string? message = null;
         try
         {
            if (IsOwnerRole)
            {
               MembershipResponse? granted = null;
               // The owner grant carries no phone and no access choice, only name, login and
               // password. Its result is organisation-wide rather than tied to this unit.
               await RunAsync(async () => { granted = await _api.GrantAsync(new GrantRequest(null, NewDisplayName.Trim(), "OWNER", null, null, NewLogin.Trim(), NewPassword)); }, showBusy: true);
               created = granted?.DisplayName;
               message = granted is null ? null : granted.DisplayName + " agora é proprietário, em toda a organização (login: " + granted.Login + ").";
            }
            else
            {
               PersonResponse? person = null;
               await RunAsync(async () => { person = await _api.CreatePersonAsync(new PersonRequest(NewDisplayName.Trim(), NewLogin.Trim(), NewPassword, SelectedRole.Code, string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim(), NewAccess.Code)); }, showBusy: true);
               created = person?.DisplayName;
               message = person is null ? null : $"{person.DisplayName} cadastrado como {Labels.Role(person.RoleCode)} (login: {person.Login}). " + AccessSentence(person);
            }
         }
         finally
         {
            // The typed password is cleared whether the request succeeded, failed or threw, so it
            // never stays in the form.
            NewPassword = string.Empty;
         }

         // A null message means no person came back. Name, phone and login are then kept so the
         // manager can retry; only the password was cleared.
         if (message is null) return;
         InfoMessage = message;
         NewDisplayName = string.Empty;
         NewPhone = string.Empty;
         NewLogin = string.Empty;
         await RunAsync(ReloadAsync, clearInfo: false);
         // The reload has already restored the previous selection by id. This switches to the
         // newly created person, matched by display name, and with duplicate names the first one
         // wins. If no row matches, the restored selection stays.
         SelectedMember = Members.FirstOrDefault(m => m.DisplayName == created) ?? SelectedMember;
      }

      public static IReadOnlyList<FilterOption> Filters { get; } = new[]
      {
         new FilterOption(false, "Todos"),
         new FilterOption(true, "Com acesso")
      };

      [ObservableProperty]
      private FilterOption filter;

      partial void OnFilterChanged(FilterOption value) => ApplyFilter();

      /// <summary>
      /// Both counts use every person loaded, not only the filtered rows, so the summary does not
      /// change with the filter.
      /// </summary>
      public string SummaryText => $"{Plural(_all.Count, "pessoa", "pessoas")} · {_all.Count(p => p.HasAccess)} com acesso agora";

      public Task LoadAsync() => RunAsync(ReloadAsync);

      private async Task ReloadAsync()
      {
         var people = await _api.GetPeopleAsync();
         // The id is captured before the rows are rebuilt. New row objects replace the old ones,
         // so only the id can find the same person again.
         var selected = SelectedMember?.UserId;

         _all.Clear();
         // People with access first, then by name: the ones who can be at the unit are what the caller comes here for.
         _all.AddRange(people.OrderByDescending(p => p.Access != "NONE").ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(p => new PersonRowViewModel(p)));

         ApplyFilter();
         // This becomes null when the person is no longer returned or is hidden by the current
         // filter.
         SelectedMember = Members.FirstOrDefault(m => m.UserId == selected);
         OnPropertyChanged(nameof(SummaryText));
      }

      private void ApplyFilter()
      {
         // The selection survives a filter change only if that row is still visible, so an action
         // never targets a hidden person.
         var selected = SelectedMember;
         Members.Clear();
         foreach (var member in _all.Where(p => !Filter.OnlyWithAccess || p.HasAccess)) Members.Add(member);
         SelectedMember = selected is not null && Members.Contains(selected) ? selected : null;
      }

      [ObservableProperty]
      [NotifyPropertyChangedFor(nameof(HasSelectedMember))]
      [NotifyPropertyChangedFor(nameof(SelectedMemberTitle))]
      [NotifyPropertyChangedFor(nameof(CanManageSelected))]
      [NotifyPropertyChangedFor(nameof(SelectedAccessText))]
      [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
      [NotifyCanExecuteChangedFor(nameof(RequestRevokeSessionsCommand))]
      [NotifyCanExecuteChangedFor(nameof(RequestRemoveAccessCommand))]
      [NotifyCanExecuteChangedFor(nameof(GrantFixedCommand))]
      [NotifyCanExecuteChangedFor(nameof(GrantTodayCommand))]
      [NotifyCanExecuteChangedFor(nameof(SaveProfileCommand))]
      private PersonRowViewModel? selectedMember;

      // Selecting another member changes every action's target, so any dialog still open against the old member is closed.
      partial void OnSelectedMemberChanged(PersonRowViewModel? value)
      {
         ResetPassword = string.Empty;
         Confirmation = null;
         // Opens filled in with the member's current name and phone, so saving unchanged values is a no-op rather than a wipe.
         EditName = value?.DisplayName ?? string.Empty;
         EditPhone = value?.Phone ?? string.Empty;
         // The member's current role is preselected when it is a unit role. An owner or no
         // selection falls back to the first unit role, WAITER.
         AccessRole = UnitRoles.FirstOrDefault(r => r.Code == value?.Person.RoleCode) ?? UnitRoles[0];
      }

      public bool HasSelectedMember => SelectedMember != null;

      public string SelectedMemberTitle => SelectedMember is { } member ? member.DisplayName + " — " + member.RoleText : string.Empty;

      public bool CanManageSelected => SelectedMember is { OrganizationWide: false };

      public string SelectedAccessText => SelectedMember is { } member ? AccessSentence(member.Person) : string.Empty;

      public static IReadOnlyList<AccessOption> AccessOptions { get; } = new[]
      {
         new AccessOption("FIXED", "Fixo"),
         new AccessOption("TODAY", "Só hoje"),
         new AccessOption("NONE", "Sem acesso agora")
      };

      [ObservableProperty]
      private RoleOption accessRole = null!;

      // Pre-filled from the selected member: an empty phone means *remove* the phone.
      [ObservableProperty]
      [NotifyCanExecuteChangedFor(nameof(SaveProfileCommand))]
      private string editName;

      [ObservableProperty]
      private string editPhone;

      // An organisation-wide member (the owner) cannot be granted access or edited here.
      private bool CanManage() => CanManageSelected;

      [RelayCommand(CanExecute = nameof(CanManage))]
      private Task GrantFixedAsync() => GrantAsync("FIXED");

      [RelayCommand(CanExecute = nameof(CanManage))]
      private Task GrantTodayAsync() => GrantAsync("TODAY");

      // Every grant sends the chosen role: an existing member keeps whatever role they had, so offering a role choice is what
      // lets a waiter be made a manager. It also answers "until when?" explicitly, with FIXED or TODAY.
      private async Task GrantAsync(string access)
      {
         if (SelectedMember is not { } member) return;

         PersonResponse? granted = null;
         // The message and the reload happen only when the call succeeded and returned a person.
         // Otherwise the list is left as it was.
         if (await RunAsync(async () => { granted = await _api.GrantAccessAsync(member.UserId, new AccessRequest(AccessRole.Code, access)); }, showBusy: true) && granted is not null)
         {
            InfoMessage = $"{granted.DisplayName} liberado como {Labels.Role(granted.RoleCode)}. {AccessSentence(granted)}";
            await RunAsync(ReloadAsync, clearInfo: false);
         }
      }

      private bool CanSaveProfile() => CanManageSelected && !string.IsNullOrWhiteSpace(EditName);

      [RelayCommand(CanExecute = nameof(CanSaveProfile))]
      private async Task SaveProfileAsync()
      {
         if (SelectedMember is not { } member) return;

         PersonResponse? saved = null;
         // A blank or whitespace phone is sent as null, which is how the phone is removed. The
         // name is trimmed, and CanSaveProfile already refused a blank one.
         var request = new PersonUpdateRequest(EditName.Trim(), string.IsNullOrWhiteSpace(EditPhone) ? null : EditPhone.Trim());
         if (await RunAsync(async () => { saved = await _api.UpdatePersonAsync(member.UserId, request); }, showBusy: true) && saved is not null)
         {
            InfoMessage = "Dados de " + saved.DisplayName + " salvos.";
            await RunAsync(ReloadAsync, clearInfo: false);
         }
      }

      [ObservableProperty]
      [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
      private string resetPassword;

      /// <summary>
      /// Unlike profile edits, resetting a password is enabled for an organisation-wide member too.
      /// Only a selection and a non-empty entry are required.
      /// </summary>
      private bool CanResetPassword() => SelectedMember != null && !string.IsNullOrEmpty(ResetPassword);

      [RelayCommand(CanExecute = nameof(CanResetPassword))]
      private async Task ResetPasswordAsync()
      {
         if (SelectedMember is not { } member) return;
         // A member with no login signs in elsewhere, so no credential is sent. The typed password
         // is still discarded.
         if (member.Login is null)
         {
            ResetPassword = string.Empty;
            ErrorMessage = member.DisplayName + " entra por um provedor de identidade externo: a senha não é definida aqui.";
            return;
         }

         if (ResetPassword.Length < MinPasswordLength)
         {
            ErrorMessage = $"A nova senha precisa ter pelo menos {MinPasswordLength} caracteres.";
            return;
         }

         // The password is copied to a local before the request, because the finally block clears
         // the property while the request may still be using the value.
         var password = ResetPassword;
         bool saved;
         try
         {
            saved = await RunAsync(() => _api.SetCredentialAsync(member.UserId, new SetCredentialRequest(member.Login, password)), showBusy: true);
         }
         finally
         {
            // Clear the password after the request, whether it succeeded or failed.
            ResetPassword = string.Empty;
         }

         if (saved) InfoMessage = "Senha de " + member.DisplayName + " redefinida. Informe a nova senha pessoalmente.";
      }

      [ObservableProperty]
      [NotifyPropertyChangedFor(nameof(HasConfirmation))]
      private PendingConfirmation? confirmation;

      public bool HasConfirmation => Confirmation is not null;

      /// <summary>
      /// Ending sessions needs only a selection, so it also applies to an organisation-wide member,
      /// which removing access does not allow.
      /// </summary>
      private bool HasMember() => SelectedMember != null;

      // Setting the confirmation replaces any earlier one, so the dialog never stacks: asking for a second confirmation drops
      // a first one the manager never answered instead of waiting for input on two dialogs that no longer match.
      [RelayCommand(CanExecute = nameof(HasMember))]
      private void RequestRevokeSessions()
      {
         if (SelectedMember is not { } member) return;

         // The action captures the member when the dialog opens. Changing the selection clears
         // Confirmation, so the action cannot run against a member the manager is no longer
         // looking at.
         Confirmation = new PendingConfirmation(
            "Encerrar todas as sessões de " + member.DisplayName + "? A pessoa precisará entrar de novo em todos os terminais.",
            "Encerrar sessões",
            async () =>
            {
               RevokedSessionsResponse? revoked = null;
               // A count of 1 gets the singular sentence; any other count, including 0, gets the
               // plural.
               if (await RunAsync(async () => { revoked = await _api.RevokeUserSessionsAsync(member.UserId); }, showBusy: true) && revoked is not null)
                  InfoMessage = revoked.Revoked == 1 ? "1 sessão de " + member.DisplayName + " encerrada." : $"{revoked.Revoked} sessões de {member.DisplayName} encerradas.";
            });
      }

      [RelayCommand(CanExecute = nameof(CanManage))]
      private void RequestRemoveAccess()
      {
         if (SelectedMember is not { } member) return;

         Confirmation = new PendingConfirmation(
            "Remover o acesso de " + member.DisplayName + "? A pessoa continua cadastrada e sai de todos os terminais agora.",
            "Remover acesso",
            async () =>
            {
               PersonResponse? removed = null;
               if (await RunAsync(async () => { removed = await _api.RevokeAccessAsync(member.UserId); }, showBusy: true) && removed is not null)
               {
                  InfoMessage = "Acesso de " + removed.DisplayName + " removido. O cadastro continua para quando voltar.";
                  await RunAsync(ReloadAsync, clearInfo: false);
               }
            });
      }

      [RelayCommand]
      private async Task ConfirmAsync()
      {
         // The pending dialog is read into a local and cleared before its action runs. A second
         // press then finds null and returns, so the action runs once.
         var pending = Confirmation;
         if (pending is null) return;

         Confirmation = null;
         await pending.Action();
      }

      [RelayCommand]
      private void CancelConfirmation() => Confirmation = null;

      // The exact effect of a person's access, in one sentence, so a manager never has to reason it out.
      internal static string AccessSentence(PersonResponse person)
         => person.Access switch
         {
            "FIXED" => "Com acesso fixo, até alguém remover.",
            "TODAY" => "Com acesso só hoje, até " + Labels.Time(person.AccessEndsAt) + ".",
            _ => "Sem acesso agora: não entra em nenhum terminal."
         };

      /// <summary>
      /// Only a count of exactly 1 takes the singular, so 0 gives "0 pessoas".
      /// </summary>
      private static string Plural(int count, string one, string many)
         => $"{count} {(count == 1 ? one : many)}";
   }
