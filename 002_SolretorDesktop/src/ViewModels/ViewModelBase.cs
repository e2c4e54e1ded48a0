using System;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfoMessage))]
    private string? _infoMessage;

    [ObservableProperty]
    private bool _isBusy;

    // Erro exibido por uma atualização em segundo plano: é limpo quando uma
    // atualização posterior em segundo plano tem sucesso.
    private string? _backgroundError;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool HasInfoMessage => !string.IsNullOrEmpty(InfoMessage);

    /// <summary>
    /// Returns false after showing the error; exceptions never propagate to the caller.
    /// </summary>
    /// <param name="clearMessages">False for a background refresh: the messages already on screen
    /// stay, and an error it shows is cleared by its next success.</param>
    /// <param name="clearErrorFirst">Clears the error before the call (the default).</param>
    /// <param name="clearInfo">False keeps the info message (the last action's confirmation) while
    /// the call runs; the error is still cleared.</param>
    /// <param name="showBusy">False runs without raising <see cref="IsBusy"/>: loads that must not
    /// grey out the screen.</param>
    /// <param name="suppressBusy">The same as <paramref name="showBusy"/> false.</param>
    /// <param name="silent">Runs without the busy indicator, like <paramref name="suppressBusy"/>; the
    /// error, if any, is still shown.</param>
    /// <param name="showError">False keeps a failure off the screen (background reloads); it is
    /// still reported as false.</param>
    /// <param name="reportError">The same as <paramref name="showError"/>.</param>
    /// <param name="reportFailure">The same as <paramref name="showError"/>.</param>
    /// <param name="success">On success, confirms with "Alterações salvas." unless the call itself
    /// set a message; a caller that writes its own message afterwards replaces it.</param>
    /// <param name="reportSuccess">The same as <paramref name="success"/>.</param>
    /// <param name="highlight">The same as <paramref name="success"/>: an editor's save is
    /// confirmed on screen.</param>
    protected async Task<bool> RunAsync(
        Func<Task> action,
        bool clearMessages = true,
        bool clearErrorFirst = true,
        bool clearInfo = true,
        bool showBusy = true,
        bool suppressBusy = false,
        bool silent = false,
        bool showError = true,
        bool reportError = true,
        bool reportFailure = true,
        bool success = false,
        bool reportSuccess = false,
        bool highlight = false)
    {
        // With clearMessages false the call is a background refresh and keeps the messages already
        // on screen.
        if (clearMessages)
        {
            if (clearErrorFirst)
            {
                ErrorMessage = null;
            }

            if (clearInfo)
            {
                InfoMessage = null;
            }
        }

        var busy = showBusy && !suppressBusy && !silent;
        var show = showError && reportError && reportFailure;
        if (busy)
        {
            IsBusy = true;
        }

        try
        {
            await action();

            // A background refresh that succeeds clears only an error it set itself, never one
            // left by a user action.
            if (!clearMessages && ErrorMessage != null && ErrorMessage == _backgroundError)
            {
                ErrorMessage = null;
            }

            if ((success || reportSuccess || highlight) && string.IsNullOrEmpty(InfoMessage) && !HasError)
            {
                InfoMessage = "Alterações salvas.";
            }

            return true;
        }
        catch (ApiException ex)
        {
            if (show)
            {
                ShowError(ex.Body.Message, clearMessages);
            }

            OnApiError(ex);
        }
        catch (ServerUnreachableException ex)
        {
            if (show)
            {
                ShowError(ex.Message, clearMessages);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Falha inesperada na tela", ex);
            if (show)
            {
                ShowError($"Erro inesperado: {ex.Message}", clearMessages);
            }
        }
        finally
        {
            if (busy)
            {
                IsBusy = false;
            }
        }

        return false;
    }

    /// <summary>
    /// Executa o envio de uma ação idempotente de forma confirmável: em sucesso
    /// finaliza a ação; falha de rede mantém a tentativa viva com a mesma chave
    /// e acrescenta o aviso de não confirmação.
    /// </summary>
    protected async Task<bool> RunIdempotentAsync<TRequest>(
        IdempotentAction<TRequest> action,
        TRequest request,
        Func<Guid, Task> send,
        string unconfirmedMessage)
    {
        ErrorMessage = null;
        InfoMessage = null;
        IsBusy = true;
        // The key comes from the action, so a retry after a network failure resends the same key
        // and the server can detect the duplicate.
        var key = action.KeyFor(request);

        try
        {
            await send(key);
            action.Complete();
            return true;
        }
        catch (ServerUnreachableException ex)
        {
            // The attempt stays open here: the request may have reached the server, so a later
            // retry reuses this key.
            ErrorMessage = $"{ex.Message} {unconfirmedMessage}";
        }
        catch (ApiException ex)
        {
            // O servidor respondeu; a tentativa está encerrada.
            action.Complete();
            ErrorMessage = ex.Body.Message;
            OnApiError(ex);
        }
        catch (Exception ex)
        {
            AppLog.Error("Falha inesperada em operação idempotente", ex);
            // Unknown failures also leave the attempt open, since the send may or may not have
            // been applied.
            ErrorMessage = $"Erro inesperado: {ex.Message} {unconfirmedMessage}";
        }
        finally
        {
            IsBusy = false;
        }

        return false;
    }

    private void ShowError(string message, bool replace)
    {
        // em segundo plano, só substitui um erro vazio ou que também veio do segundo plano
        if (replace || string.IsNullOrEmpty(ErrorMessage) || ErrorMessage == _backgroundError)
        {
            ErrorMessage = message;
            // Only background errors are remembered, so a foreground error is never cleared by a
            // later refresh.
            _backgroundError = replace ? null : message;
        }
    }

    protected virtual void OnApiError(ApiException ex)
    {
    }
}
