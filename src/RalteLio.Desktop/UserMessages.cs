using System.Windows;

namespace RalteLio.Desktop;

/// <summary>Messages that need the user's attention outside the operation log.</summary>
internal static class UserMessages
{
    /// <summary>
    /// Blocks the caller until the user dismisses the dialog.
    /// </summary>
    public static void ShowError(string message) =>
        MessageBox.Show(message, "RalteLio", MessageBoxButton.OK, MessageBoxImage.Error);
}
