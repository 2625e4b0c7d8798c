/*
 * Remembers, per WPF window, the last non-minimized state, so that a minimized window can be
 * brought back to Normal or Maximized and its normal-state bounds can be captured for saving.
 * WindowStateRestoreHelper lazily creates one WindowStateMemory per window in a weak table and
 * keeps it current from StateChanged until Closed removes the entry.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Bribenia.Helpers;

internal sealed class WindowStateMemory
{
    /// <summary>
    /// Starts as the enum default, Normal, so a window first seen while minimized restores to
    /// Normal.
    /// </summary>
    private WindowState _lastNonMinimized;

    internal WindowStateMemory(WindowState initialState)
    {
        Observe(initialState);
    }

    internal void Observe(WindowState state)
    {
        if (state is WindowState.Normal or WindowState.Maximized)
        {
            _lastNonMinimized = state;
        }
    }

    /// <summary>
    /// Gives the remembered state only when the current one is Minimized. For example, Maximized
    /// then Minimized gives back Maximized.
    /// </summary>
    internal WindowState RestoreState(WindowState currentState)
    {
        Observe(currentState);
        return currentState == WindowState.Minimized
            ? _lastNonMinimized
            : currentState;
    }

    internal Bribenia.Services.WindowBoundsData? CaptureBounds(
        WindowState currentState,
        Rect normalBounds,
        Rect restoreBounds)
    {
        Observe(currentState);
        // Outside Normal, the live position and size describe the maximized or minimized
        // placement, so the restore rectangle is used instead.
        Rect bounds = currentState == WindowState.Normal
            ? normalBounds
            : restoreBounds;
        // Returns null rather than reporting an empty or zero-sized rectangle.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }

        return new Bribenia.Services.WindowBoundsData
        {
            Left = bounds.X,
            Top = bounds.Y,
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = _lastNonMinimized == WindowState.Maximized,
        };
    }
}

/// <summary>
/// Recuerda el estado útil de cada ventana sin tomar ownership de Dispose.
/// Usa una tabla débil para que no sobreviva a la ventana.
/// </summary>
internal static class WindowStateRestoreHelper
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, WindowStateMemory> Memories = new();

    internal static void Track(Window window)
    {
        GetMemory(window);
    }

    private static WindowStateMemory GetMemory(Window window)
    {
        // Throws if called off the window's dispatcher thread.
        window.VerifyAccess();
        if (Memories.TryGetValue(window, out WindowStateMemory? memory))
        {
            memory.Observe(window.WindowState);
            return memory;
        }

        memory = new WindowStateMemory(window.WindowState);
        // Subscribing only when the entry is new keeps repeated calls from adding duplicate
        // handlers.
        Memories.Add(window, memory);
        window.StateChanged += OnStateChanged;
        window.Closed += OnClosed;
        return memory;
    }

    internal static void RestoreIfMinimized(Window window)
    {
        WindowStateMemory memory = GetMemory(window);
        if (window.WindowState == WindowState.Minimized)
        {
            // The assignment happens only while minimized, so a Normal or Maximized window is left
            // untouched.
            window.WindowState = memory.RestoreState(window.WindowState);
        }
    }

    internal static Bribenia.Services.WindowBoundsData? CaptureBounds(Window window)
    {
        WindowStateMemory memory = GetMemory(window);
        // Rect.Empty makes the memory fall back to RestoreBounds.
        Rect normalBounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : Rect.Empty;
        return memory.CaptureBounds(
            window.WindowState,
            normalBounds,
            window.RestoreBounds);
    }

    private static void OnStateChanged(object? sender, EventArgs e)
    {
        if (sender is Window window &&
            Memories.TryGetValue(window, out WindowStateMemory? memory))
        {
            memory.Observe(window.WindowState);
        }
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.StateChanged -= OnStateChanged;
        window.Closed -= OnClosed;
        // A later call on this window would create a fresh entry and subscribe again.
        Memories.Remove(window);
    }
}
