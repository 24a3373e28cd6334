/*
 * Plays the system exclamation sound, then shows a modal message box.
 */
using System.Media;
using System.Windows;

namespace UpdaterWPF;

public class Utils
{
    public static MessageBoxResult Alert(
        string message,
        string caption = "",
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None
    )
    {
        SystemSounds.Exclamation.Play();
        // Blocks until the user closes the box and returns the button pressed.
        return MessageBox.Show(message, caption, button, icon);
    }
}
