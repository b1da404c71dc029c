// Stand-in for Camera.MAUI's CameraView: a view that draws nothing; a test raises what the camera would see.
using Microsoft.Maui.Controls;

namespace Camera.MAUI
{
    public class CameraView : View
    {
    }
}
