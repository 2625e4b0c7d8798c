/*
 * Pairs a resolution status with an optional window, view model and window id.
 */
namespace Bribenia.Services;

internal readonly record struct McpContextResolveResult<TWindow, TVm>(
    McpContextResolution Status, TWindow? Window, TVm? Vm, string? WindowId)
    where TWindow : class where TVm : class;
