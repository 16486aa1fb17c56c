/*
 * Names the pointer gesture modes the editor view can be in.
 */
using System.Windows.Controls;

namespace POV;

public sealed partial class EditorView : UserControl
{
    enum Gesture
    {
        None,
        Move,
        Handle,
        Draw,
        ZoomBox,
        CropBox,
        Camera
    }
}
