using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace BotPane.Services;

/// <summary>
/// Takes one still from the default camera.
/// </summary>
public static class CameraCapture
{
    /// <summary>
    /// Saves the photo as JPEG in directory and returns its path; throws when there is no camera.
    /// </summary>
    public static async Task<string> CaptureAsync(string directory)
    {
        var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        if (cameras.Count == 0)
        {
            throw new InvalidOperationException("No camera was found.");
        }

        Directory.CreateDirectory(directory);
        using var capture = new MediaCapture();
        await capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            VideoDeviceId = cameras[0].Id,
            StreamingCaptureMode = StreamingCaptureMode.Video
        });
        var folder = await StorageFolder.GetFolderFromPathAsync(directory);
        var file = await folder.CreateFileAsync($"photo-{DateTime.Now:yyyyMMdd-HHmmss}.jpg", CreationCollisionOption.GenerateUniqueName);
        await capture.CapturePhotoToStorageFileAsync(ImageEncodingProperties.CreateJpeg(), file);
        return file.Path;
    }
}
