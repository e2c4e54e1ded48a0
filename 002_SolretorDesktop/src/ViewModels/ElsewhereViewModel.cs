using System;
using System.Linq;
using System.Threading.Tasks;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// The honest "your post is not here": the desktop is the cashier/management
/// station, and the cook's board is a web surface (`/producao`) served by this
/// very server. The address is composed from the same server address the login
/// used, so nobody has to hunt it down. No fake screen of production stands in
/// for the real one.
/// </summary>
public sealed class ElsewhereViewModel : ViewModelBase, IPageViewModel
{
    private UserContext _context;
    private Uri _serverAddress;

    public ElsewhereViewModel(UserContext context, Uri serverAddress)
    {
        _context = context;
        _serverAddress = serverAddress;
    }

    private bool GoesToTheBoard
    {
        // The kitchen wording and the address both hinge on this one permission check.
        get { return _context.Can("production.read"); }
    }

    public string Title
    {
        get { return "Seu posto"; }
    }

    public string RoleText
    {
        get
        {
            // Only the first role is named; a null or empty role list falls back to the "no role"
            // label.
            var role = _context.Me.Roles?.FirstOrDefault();
            return role is null ? "sem papel definido" : Labels.Role(role);
        }
    }

    public string Headline
    {
        get { return GoesToTheBoard ? "O quadro da cozinha fica no navegador" : "Este terminal não tem tela para o seu acesso"; }
    }

    public string Explanation
    {
        get
        {
            return GoesToTheBoard
                ? "Este caixa é a estação do caixa e da gerência. O quadro da cozinha roda no navegador, servido por este mesmo servidor — abra o endereço abaixo aqui ou num tablet do passe, e entre com o mesmo usuário e senha."
                : _context.Me.DisplayName + " entrou em " + _context.Unit.Name + ", mas não há permissão para o salão, o caixa nem a gestão. O gerente ajusta o papel em Gestão › Pessoas.";
        }
    }

    /// <summary>The board address; a dash when there is no address to show.</summary>
    public string AddressText
    {
        get { return HasAddress ? new Uri(_serverAddress, "producao").ToString() : "—"; }
    }

    public bool HasAddress
    {
        // The address shows only for staff with "production.read"; everyone else sees the dash
        // even when a server address is known.
        get { return _serverAddress is not null && GoesToTheBoard; }
    }

    /// <summary>
    /// Nothing to fetch; every value is computed from the login context.
    /// </summary>
    public Task LoadAsync() => Task.CompletedTask;
}
