/*
 * Starts the same link share as Upload and Copy link.
 */
using System.Windows;

namespace POV;

public partial class ClipViewer
{
    void Post_Click(object sender, RoutedEventArgs e) => ShareAsync();
}
