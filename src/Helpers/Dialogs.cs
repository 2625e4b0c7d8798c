using System.Windows;

namespace Bribenia.Helpers;

/// <summary>Envoltorio del cuadro de mensaje, con el título del complemento por defecto.</summary>
public static class Dialogs
{
    private const string DefaultTitle = "Bribenia";

    public static MessageBoxResult Show(
        string message,
        string? title = null,
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None)
        => MessageBox.Show(message, string.IsNullOrEmpty(title) ? DefaultTitle : title, button, image);
}
