using System;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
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
    protected async Task<bool> RunAsync(Func<Task> action, bool clearMessages = true)
    {
        // With clearMessages false the call is a background refresh and keeps the messages already
        // on screen.
        if (clearMessages)
        {
            ErrorMessage = null;
            InfoMessage = null;
        }

        IsBusy = true;

        try
        {
            await action();

            // A background refresh that succeeds clears only an error it set itself, never one
            // left by a user action.
            if (!clearMessages && ErrorMessage != null && ErrorMessage == _backgroundError)
            {
                ErrorMessage = null;
            }

            return true;
        }
        catch (ApiException ex)
        {
            ShowError(ex.Body.Message, clearMessages);
            OnApiError(ex);
        }
        catch (ServerUnreachableException ex)
        {
            ShowError(ex.Message, clearMessages);
        }
        catch (Exception ex)
        {
            AppLog.Error("Falha inesperada na tela", ex);
            ShowError($"Erro inesperado: {ex.Message}", clearMessages);
        }
        finally
        {
            IsBusy = false;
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
