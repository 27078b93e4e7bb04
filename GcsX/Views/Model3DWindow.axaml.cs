/*
 * Opens a window that looks for a .glb model and gives its path to the 3D view, or shows a status
 * message when no path or view is found. The settings file is checked before the Downloads folder.
 */
using System;
using System.IO;
using Avalonia.Controls;
using GcsX.Controls;

namespace GcsX.Views;

public partial class Model3DWindow : Window
{
    public Model3DWindow()
    {
        InitializeComponent();

        var view = this.FindControl<Model3DView>("ModelView");
        var status = this.FindControl<TextBlock>("StatusText");

        var path = ResolveModelPath();
        // When the path is found but the view is missing, this else branch shows the not-found
        // message.
        if (path != null && view != null)
        {
            view.ModelPath = path;
        }
        else if (status != null)
        {
            status.Text = "모델 파일을 찾을 수 없습니다 (settings\\model.glb 또는 Downloads의 .glb)";
        }
    }

    private static string? ResolveModelPath()
    {
        try
        {
            var settingsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GcsX",
                "settings");
            var configured = Path.Combine(settingsDir, "model.glb");
            if (File.Exists(configured)) return configured;

            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            if (Directory.Exists(downloads))
            {
                var files = Directory.GetFiles(downloads, "*.glb");
                // With several .glb files, the one chosen depends on the directory listing order.
                if (files.Length > 0) return files[0];
            }
        }
        catch { }
        // Any exception above is swallowed, so a failed lookup returns null like a missing file.
        return null;
    }
}
