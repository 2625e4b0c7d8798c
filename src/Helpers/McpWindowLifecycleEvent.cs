/*
 * Names three window lifecycle events: opened, closed and data context changed.
 */
using System.Windows;
using System.Windows.Interop;
using Bribenia.Services;

namespace Bribenia.Helpers;

internal enum McpWindowLifecycleEvent
{
    Opened,
    Closed,
    DataContextChanged
}
