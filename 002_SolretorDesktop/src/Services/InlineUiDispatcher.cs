/*
 * Implements the UI dispatcher with no queue or thread switch: each posted action runs on the
 * caller's thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Desktop.Controls;

namespace Solretor.Desktop.Services;

/// <summary>Runs the action synchronously.</summary>
public sealed class InlineUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Exceptions thrown by the action propagate straight to the caller of Post.
    /// </summary>
    public void Post(Action action) => action();
}
